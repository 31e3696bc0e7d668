using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// L10n is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LimitsWidget {

// The built LimitsWidget.exe and the stand-in server as child processes, with their own HOME
// (a copy of stubs/profile) and server data (a copy of stubs/server).
sealed class Stand : IDisposable {
  static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
  static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
  public readonly string Home = Temp(), Data = Temp();
  readonly int port;
  readonly Process server;

  public Stand(int tokenHours) {
    Copy(Path.Combine(Stubs, "profile"), Home);
    Copy(Path.Combine(Stubs, "server"), Data);
    string credentials = Path.Combine(Home, ".claude", ".credentials.json");
    File.WriteAllText(credentials, Regex.Replace(File.ReadAllText(credentials), @"""expiresAt"": \d+",
        "\"expiresAt\": " + (long)(DateTime.UtcNow.AddHours(tokenHours) - Api.Epoch).TotalMilliseconds));
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    server = Start("UsageServer.exe", port + " \"" + Data + "\"");
    server.StandardOutput.ReadLine();
  }

  public static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName; }

  static void Copy(string from, string to) {
    foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
      string target = to + f.Substring(from.Length);
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      File.Copy(f, target);
    }
  }

  public Process Start(string exe, string args) {
    var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args) {
      UseShellExecute = false, RedirectStandardOutput = true };
    start.EnvironmentVariables["HOME"] = Home;
    start.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
    start.EnvironmentVariables["LIMITSWIDGET_CLAUDE_API"] = "http://127.0.0.1:" + port;
    start.EnvironmentVariables["LIMITSWIDGET_CODEX_API"] = "http://127.0.0.1:" + port + "/backend-api";
    return Process.Start(start);
  }

  public string Check() {
    string report = Path.Combine(Home, "report.txt");
    using (Process p = Start("LimitsWidget.exe", "--check \"" + report + "\"")) Assert.True(p.WaitForExit(60000));
    return File.ReadAllText(report);
  }

  // The paths the server was asked for.
  public string Requests() { server.Kill(); return server.StandardOutput.ReadToEnd(); }

  public void Dispose() { if (!server.HasExited) server.Kill(); server.Dispose(); }
}

public class JobTests {
  [Fact]
  public void RenderWritesPopupAndIconsAtTheirSizes() {
    string dir = Stand.Temp();
    using (var stand = new Stand(4)) {
      foreach (string args in new[] { "hi.png 144 en light errors", "plain.png", "flags.png en light" })
        using (Process p = stand.Start("LimitsWidget.exe", "--render " + Path.Combine(dir, args))) Assert.True(p.WaitForExit(60000));
    }
    foreach (var size in new[] { Tuple.Create("hi.png", 540), Tuple.Create("plain.png", 360), Tuple.Create("flags.png", 360),
        Tuple.Create("hi_icon16.png", 16), Tuple.Create("plain_icon64.png", 64) })
      using (var png = new Bitmap(Path.Combine(dir, size.Item1))) {
        Assert.Equal(size.Item2, png.Width);
        Assert.True(png.Height >= size.Item2 / 2, size.Item1);
      }
  }

  [Fact]
  public void CheckReportsBothProvidersFromTheServer() {
    using (var stand = new Stand(4)) {
      string report = stand.Check();
      Assert.Contains("== Claude (Max 20x)\r\n  Сессия (5 ч): 37%  — сброс через 2 ч 14 мин (", report.Replace(Environment.NewLine, "\r\n"));
      Assert.Contains("  Неделя · все модели: 68%  — сброс через 3 д 5 ч", report);
      Assert.Contains("  Неделя · Sonnet: 12%", report);
      Assert.DoesNotContain("Opus", report);
      Assert.Contains("  Сбросы: 1, ближайший сгорает ", report);
      Assert.Contains("  Доп. расход: 420 из 2000", report);
      Assert.Contains("== Codex (Plus)", report);
      Assert.Contains("  Сессия (5 ч): 91%  — сброс через 0 ч 41 мин", report);
      Assert.Contains("  Неделя: 45%", report);
      Assert.Contains("  Сбросы: 1, ближайший сгорает ", report.Substring(report.IndexOf("== Codex")));
    }
  }

  [Fact]
  public void CheckShowsExpiredTokenSessionLogAndResetsNote() {
    using (var stand = new Stand(-1)) {
      File.Delete(Path.Combine(stand.Data, "codex.usage.json"));
      File.Delete(Path.Combine(stand.Data, "codex.resets.json"));
      string report = stand.Check();
      Assert.Contains("== Claude (Max 20x)", report);
      Assert.Contains("  ОШИБКА: Токен Claude истёк ", report);
      Assert.DoesNotContain("/api/oauth/usage", stand.Requests());
      // The last token_count line that has rate limits; the one after it has none.
      Assert.Contains("  Сессия (5 ч): 64%  — ", report);
      Assert.Contains("  Неделя: 40%  — ", report);
      Assert.Contains("  Сбросы: неизвестно (не удалось получить данные (403))", report);
      Assert.Contains("  Примечание: Из локального лога Codex от ", report);
    }
  }

  [Fact]
  public void CheckShowsWrongTokenAndLabelsCodexWindowsByLength() {
    using (var stand = new Stand(4)) {
      File.WriteAllText(Path.Combine(stand.Data, "claude.token"), "another");
      File.WriteAllText(Path.Combine(stand.Data, "codex.usage.json"), "{\"plan_type\": \"pro\", \"rate_limit\": {"
          + "\"primary_window\": {\"used_percent\": 5, \"limit_window_seconds\": 604800, \"reset_at\": 60},"
          + "\"secondary_window\": {\"used_percent\": 7, \"limit_window_seconds\": 3600, \"reset_at\": 30}}}");
      string report = stand.Check();
      Assert.Contains("(401)", report.Substring(0, report.IndexOf("== Codex")));
      Assert.Contains("== Codex (Pro)\r\n  Неделя: 5%  — сброс через 1 ч 0 мин", report.Replace(Environment.NewLine, "\r\n"));
      Assert.Contains("  Сессия (1 ч): 7%", report);
    }
  }

  [Fact]
  public void TrayLogsBothProvidersFromTheServer() {
    using (var stand = new Stand(4)) {
      Process tray = stand.Start("LimitsWidget.exe", "");
      string log = Path.Combine(stand.Home, ".local", "share", "LimitsWidget", "widget.log"), text = "";
      for (int i = 0; i < 150 && !text.Contains("Claude: "); i++) {
        Thread.Sleep(200);
        if (File.Exists(log)) text = File.ReadAllText(log);
      }
      tray.Kill();
      Assert.Contains("Claude: Сессия (5 ч) 37%, Неделя · все модели 68%, Неделя · Sonnet 12%, сбросов 1 | "
          + "Codex: Сессия (5 ч) 91%, Неделя 45%, сбросов 1", text);
    }
  }
}

public class RuleTests {
  [Fact]
  public void FmtPluralsAndResetLineBranches() {
    L10n.SetLanguage(false, false);
    Assert.Equal(new[] { "1 сброс", "2 сброса", "5 сбросов", "11 сбросов", "12 сбросов", "21 сброс", "0 сбросов" },
        new[] { 1, 2, 5, 11, 12, 21, 0 }.Select(Fmt.Resets));
    Assert.Equal("время сброса неизвестно", Fmt.ResetLine(null));
    Assert.Equal("сброс уже прошёл (вчера 23:00)", Fmt.ResetLine(DateTime.Today.AddHours(-1)));
    Assert.StartsWith("сброс через 2 ч 14 мин (", Fmt.ResetLine(DateTime.Now.AddMinutes(134)));
    Assert.StartsWith("сброс через 3 д 5 ч (", Fmt.ResetLine(DateTime.Now.AddDays(3).AddHours(5)));
    L10n.SetLanguage(true, false);
    Assert.Equal("1 reset", Fmt.Resets(1));
    Assert.Equal("2 resets", Fmt.Resets(2));
  }

  [Fact]
  public void NestedUiTextFollowsLanguageSwitch() {
    var text = new UiText("{0} Показаны данные от {1}.", "{0} Showing data from {1}.",
        new UiText("Ошибка: {0}", "Error: {0}", "timeout"), Fmt.WhenText(DateTime.Today.AddDays(1).AddHours(6)));
    L10n.SetLanguage(false, false);
    Assert.Equal("Ошибка: timeout Показаны данные от завтра 06:00.", text.ToString());
    L10n.SetLanguage(true, false);
    Assert.Equal("Error: timeout Showing data from tomorrow 06:00.", text.ToString());
  }

  static void Click(Control control, Rectangle r) {
    typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control,
        new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
  }

  [Fact]
  public void PopupButtonsRefreshAndSwitchLanguage() {
    L10n.SetLanguage(false, false);
    using (var popup = new PopupForm()) {
      int refreshed = 0, switched = 0;
      popup.RefreshClicked += delegate { refreshed++; };
      popup.LanguageChanged += delegate { switched++; };
      popup.R.States.Add(new ProviderState { Name = "Claude" });
      popup.ShowNearTray();
      Click(popup, popup.R.RefreshButton);
      Assert.Equal(1, refreshed);
      Assert.Equal(0, switched);
      Click(popup, popup.R.LanguageButton);
      Assert.Equal(1, switched);
      Assert.True(L10n.English);
      // The choice is saved.
      L10n.English = false;
      L10n.Load();
      Assert.True(L10n.English);
    }
  }

  [Fact]
  public void StartupRegistrationRules() {
    const string key = @"Software\LimitsWidget.Tests";
    Registry.CurrentUser.DeleteSubKeyTree(key, false);
    string dir = Stand.Temp(), exe = Path.Combine(dir, "LimitsWidget.exe");
    File.WriteAllText(exe, "");
    var startup = new StartupRegistration(Path.Combine(dir, "Startup"), Path.Combine(dir, "Install"),
        key + @"\Run", key + @"\Approved");
    using (RegistryKey run = Registry.CurrentUser.CreateSubKey(key + @"\Run"))
    using (RegistryKey approved = Registry.CurrentUser.CreateSubKey(key + @"\Approved\Run")) {
      run.SetValue("LimitsWidget", "\"" + exe + "\"");
      Assert.True(startup.Enabled());
      approved.SetValue("LimitsWidget", new byte[] { 3, 0, 0 });
      Assert.False(startup.Enabled());
      approved.SetValue("LimitsWidget", new byte[] { 2, 3, 3 });
      Assert.True(startup.Enabled());
      // No WScript.Shell here: Enable fails at the shortcut and the Run value stays.
      Assert.ThrowsAny<Exception>(() => startup.Enable(exe));
      Assert.Equal("\"" + exe + "\"", run.GetValue("LimitsWidget"));
      File.WriteAllText(startup.ShortcutPath, "");
      startup.Disable();
      Assert.False(File.Exists(startup.ShortcutPath));
      Assert.Null(run.GetValue("LimitsWidget"));
    }
  }
}
}
