using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace LimitsWidget {

// ---------------- автозапуск ----------------
// Новая версия ставит иконку в папку Startup. Без WScript.Shell запись LNK
// только оставалась зелёной в Диспетчере, а при входе Windows программу
// не запускала. Старый Run-ключ остаётся для обычных ПК и удаляется
// только после появления рабочего Startup-ярлыка. Windows сам не включает
// Run-ключ обратно: для него ведётся отдельная пометка StartupApproved.
sealed class StartupRegistration {
  /// <summary>
  /// Serves both as the Run-key value name and as the folder name under LocalApplicationData where
  /// the installed copy lives.
  /// </summary>
  const string Name = "LimitsWidget";
  readonly string startupDir;
  readonly string installDir;
  readonly string runKey;
  readonly string approvalKey;

  public string ShortcutPath { get { return Path.Combine(startupDir, "LimitsWidget.lnk"); } }
  public string InstalledExe { get { return Path.Combine(installDir, "LimitsWidget.exe"); } }

  /// <summary>
  /// All four locations are passed in; CurrentUser supplies the per-user Startup folder, the
  /// install folder and the two HKCU key paths.
  /// </summary>
  public StartupRegistration(string startupDirectory, string installDirectory,
      string legacyRunKey, string startupApprovalKey) {
    startupDir = startupDirectory; installDir = installDirectory;
    runKey = legacyRunKey; approvalKey = startupApprovalKey;
  }

  public static StartupRegistration CurrentUser() {
    return new StartupRegistration(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name),
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved");
  }

  /// <summary>
  /// Reads the binary approval record under approvalKey\group. A missing key or value returns
  /// false, so an item with no record counts as enabled. Only a first byte of 3 counts as disabled;
  /// any other first byte, such as 01, does not.
  /// </summary>
  bool DisabledByWindows(string group, string valueName) {
    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(approvalKey + @"\" + group)) {
      byte[] raw = key == null ? null : key.GetValue(valueName) as byte[];
      // Windows сохраняет Disabled-запись префиксом {00000003-...}; 01-...
      // означает, что элемент снова включён. У Startup и Run свои таблицы.
      return raw != null && raw.Length > 0 && raw[0] == 3;
    }
  }
  /// <summary>
  /// Returns null when the Run key is absent or the value is not a string.
  /// </summary>
  string LegacyCommand() {
    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey)) {
      return key == null ? null : key.GetValue(Name) as string;
    }
  }

  /// <summary>
  /// The shortcut counts only if Windows has not disabled it and its target resolves,
  /// case-insensitively, to the installed exe and that file exists. Otherwise the Run value is
  /// checked. Any exception makes the whole result false, including one raised while reading the
  /// shortcut, in which case the Run value is never consulted.
  /// </summary>
  public bool Enabled() {
    try {
      if (File.Exists(ShortcutPath) && !DisabledByWindows("StartupFolder", "LimitsWidget.lnk")) {
        string target = ShortcutTarget();
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(InstalledExe),
            StringComparison.OrdinalIgnoreCase) && File.Exists(target)) return true;
      }
      string command = LegacyCommand();
      if (string.IsNullOrWhiteSpace(command) || DisabledByWindows("Run", Name)) return false;
      // Strips whitespace and then surrounding quotes, and expands variables such as
      // %LOCALAPPDATA%, so a value like "\"C:\\x\\LimitsWidget.exe\"" is tested as
      // C:\x\LimitsWidget.exe.
      string path = Environment.ExpandEnvironmentVariables(command.Trim().Trim('"'));
      return File.Exists(path);
    } catch { return false; }
  }

  // COM IDispatch: без WScript.Shell нет нормального LNK, а ручная запись
  // структуры Link-файла хрупче этого вызова через рефлексию.
  static object Member(object obj, string name,
      System.Reflection.BindingFlags flags, params object[] args) {
    return obj.GetType().InvokeMember(name, flags, null, obj, args);
  }
  /// <summary>
  /// CreateShortcut on an existing path loads that .lnk, so reading TargetPath needs no Save. The
  /// finally block releases both COM objects even when activation or the property read throws.
  /// </summary>
  public string ShortcutTarget() {
    object shell = null, link = null;
    try {
      Type type = Type.GetTypeFromProgID("WScript.Shell", true);
      shell = Activator.CreateInstance(type);
      link = Member(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, ShortcutPath);
      return (string)Member(link, "TargetPath", System.Reflection.BindingFlags.GetProperty);
    } finally {
      if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
      if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }
  }

  /// <summary>
  /// Order matters. The exe is copied first, then the shortcut is written, and only then are the
  /// StartupFolder approval value and the Run value removed. A failure at any step throws before
  /// the Run entry is deleted, so the old autostart survives.
  /// </summary>
  public void Enable(string sourceExe) {
    if (!File.Exists(sourceExe)) throw new FileNotFoundException("Widget executable not found", sourceExe);
    Directory.CreateDirectory(installDir);
    // App.exe может мигом перезапуститься после показа окна завершения
    // обновления; на это время Windows кратко блокирует целевой файл.
    if (!string.Equals(Path.GetFullPath(sourceExe), Path.GetFullPath(InstalledExe),
        StringComparison.OrdinalIgnoreCase)) {
      // Only IOException is retried: attempts 0 to 18 each sleep 150 ms, and a failure on attempt
      // 19 rethrows, which gives about 2.85 s of waiting in total. Other exceptions, such as
      // access denied, propagate at once.
      for (int attempt = 0; ; attempt++) {
        try { File.Copy(sourceExe, InstalledExe, true); break; }
        catch (IOException) { if (attempt >= 19) throw; System.Threading.Thread.Sleep(150); }
      }
    }
    Directory.CreateDirectory(startupDir);
    object shell = null, link = null;
    // The shortcut is saved under a temporary name and then copied over the real one, so a failed
    // Save leaves the existing shortcut untouched. The finally block removes the temporary file in
    // either case.
    string temp = Path.Combine(startupDir, "LimitsWidget.pending.lnk");
    try {
      Type type = Type.GetTypeFromProgID("WScript.Shell", true);
      shell = Activator.CreateInstance(type);
      link = Member(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, temp);
      Member(link, "TargetPath", System.Reflection.BindingFlags.SetProperty, InstalledExe);
      Member(link, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty, installDir);
      Member(link, "Arguments", System.Reflection.BindingFlags.SetProperty, "--autostart");
      // The ",0" suffix selects the first icon resource inside the exe.
      Member(link, "IconLocation", System.Reflection.BindingFlags.SetProperty, InstalledExe + ",0");
      Member(link, "Description", System.Reflection.BindingFlags.SetProperty,
          "AI Limits – Claude and Codex");
      Member(link, "Save", System.Reflection.BindingFlags.InvokeMethod);
      File.Copy(temp, ShortcutPath, true);
    } finally {
      if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
      if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
      if (File.Exists(temp)) File.Delete(temp);
    }
    // Removing the approval value clears any Disabled mark left from an earlier shortcut, so
    // Enabled sees the new one as active. Passing false to DeleteValue makes a missing value a
    // no-op.
    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(approvalKey + @"\StartupFolder", true))
      if (key != null) key.DeleteValue("LimitsWidget.lnk", false);
    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey, true))
      if (key != null) key.DeleteValue(Name, false);
    Log.Write("autostart enabled: local executable and Startup shortcut");
  }

  /// <summary>
  /// Removes the shortcut and the Run value. The installed copy and any approval records stay in
  /// place.
  /// </summary>
  public void Disable() {
    if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey, true))
      if (key != null) key.DeleteValue(Name, false);
    Log.Write("autostart disabled");
  }

  /// <summary>
  /// Re-runs Enable only when autostart is already on in some form. Unlike Enabled, a non-empty,
  /// non-disabled Run value qualifies even if its path no longer exists. For example, an old Run
  /// entry pointing at a deleted download leads to a fresh installed copy, a new shortcut and
  /// removal of the Run entry.
  /// </summary>
  public void SyncExisting(string sourceExe) {
    if (Enabled() || (!string.IsNullOrWhiteSpace(LegacyCommand()) && !DisabledByWindows("Run", Name))) Enable(sourceExe);
  }
}

// ---------------- трей ----------------
class TrayApp : ApplicationContext {
  readonly StartupRegistration startup = StartupRegistration.CurrentUser();
  readonly NotifyIcon tray = new NotifyIcon();
  ToolStripMenuItem showItem, refreshItem, logItem, exitItem, autostartItem;
  readonly PopupForm popup = new PopupForm();
  readonly System.Windows.Forms.Timer tickTimer = new System.Windows.Forms.Timer();
  readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();
  /// <summary>
  /// Replaced wholesale by Apply and mirrored into popup.R.States at indexes 0 and 1, so both must
  /// be updated together.
  /// </summary>
  ProviderState claude, codex;
  /// <summary>
  /// Set on the UI thread by RefreshNow and cleared by Apply on the UI thread, or by the worker
  /// when posting the result fails.
  /// </summary>
  bool busy = false;
  /// <summary>
  /// Starts at MinValue so the first automatic refresh passes the 10 s gate.
  /// </summary>
  DateTime lastFetch = DateTime.MinValue;
  IntPtr iconHandle = IntPtr.Zero;
  /// <summary>
  /// Named event that a second launch sets to ask this instance to exit.
  /// </summary>
  System.Threading.EventWaitHandle quitSignal;
  /// <summary>
  /// Holds the last logged status line, so an unchanged result is not written again.
  /// </summary>
  string lastLogged = null;

  public TrayApp() {
    claude = new ProviderState { Name = "Claude", Accent = ClaudeProvider.Accent };
    codex = new ProviderState { Name = "Codex", Accent = CodexProvider.Accent };
    popup.R.States.Add(claude);
    popup.R.States.Add(codex);
    popup.RefreshClicked += delegate { RefreshNow(true); };
    popup.LanguageChanged += delegate { UpdateMenuLanguage(); UpdateTray(); };
    // Дескриптор окна создаём заранее: иначе первый BeginInvoke из
    // потока запроса уходит в невидимое окно message pump и сразу
    // бросает исключение из фонового потока.
    IntPtr forceHandle = popup.Handle;
    var menu = new ContextMenuStrip();
    showItem = new ToolStripMenuItem("", null, delegate { ShowPopup(); });
    refreshItem = new ToolStripMenuItem("", null, delegate { RefreshNow(true); });
    menu.Items.Add(showItem);
    menu.Items.Add(refreshItem);
    menu.Items.Add(new ToolStripSeparator());
    // This Russian caption is replaced by UpdateMenuLanguage a few lines below.
    autostartItem = new ToolStripMenuItem("Запускать вместе с Windows", null, delegate { ToggleAutostart(); });
    autostartItem.Checked = AutostartEnabled();
    // The checkmark is re-read each time the menu opens, because the shortcut or registry can
    // change outside this process.
    menu.Opening += delegate { autostartItem.Checked = AutostartEnabled(); };
    menu.Items.Add(autostartItem);
    logItem = new ToolStripMenuItem("", null, delegate {
      try { Directory.CreateDirectory(Log.Dir); Process.Start(Log.Dir); } catch {}
    });
    menu.Items.Add(logItem);
    menu.Items.Add(new ToolStripSeparator());
    exitItem = new ToolStripMenuItem("", null, delegate { ExitThreadCore(); });
    menu.Items.Add(exitItem);
    tray.ContextMenuStrip = menu;
    UpdateMenuLanguage();
    tray.MouseClick += delegate(object sender, MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) return;
      if (popup.Visible) { popup.Hide(); return; }
      // A left click within 300 ms of popup.LastHidden is ignored, which keeps a click that
      // closely follows the hide from reopening the popup.
      if ((DateTime.Now - popup.LastHidden).TotalMilliseconds < 300) return;
      ShowPopup();
    };
    UpdateTray();
    tray.Visible = true;
    try {
      // The event is auto-reset and waited on once, with no timeout. The pool-thread callback hops
      // to the UI thread through popup.BeginInvoke before exiting. If the event cannot be created,
      // this instance simply cannot be asked to quit.
      quitSignal = new System.Threading.EventWaitHandle(
          false, System.Threading.EventResetMode.AutoReset, Program.QuitEventName);
      System.Threading.ThreadPool.RegisterWaitForSingleObject(quitSignal,
          delegate {
            try { popup.BeginInvoke(new MethodInvoker(delegate { ExitThreadCore(); })); }
            catch {}
          }, null, -1, true);
    } catch {}
    // Every 30 s the popup and tray icon are repainted without refetching, so relative times stay
    // current.
    tickTimer.Interval = 30000;
    tickTimer.Tick += delegate {
      if (popup.Visible) popup.Invalidate();
      UpdateTray();
    };
    tickTimer.Start();
    // Every 5 minutes an automatic refresh runs, and it is still subject to the 10 s gate.
    refreshTimer.Interval = 300000;
    refreshTimer.Tick += delegate { RefreshNow(false); };
    refreshTimer.Start();
    RefreshNow(true);
  }

  /// <summary>
  /// Opening the popup requests an automatic refresh, so reopening within 10 s of the last result
  /// does not fetch again.
  /// </summary>
  void ShowPopup() { popup.ShowNearTray(); RefreshNow(false); }

  void UpdateMenuLanguage() {
    showItem.Text = L10n.Get("Показать", "Show");
    refreshItem.Text = L10n.Get("Обновить сейчас", "Refresh now");
    autostartItem.Text = L10n.Get("Запускать вместе с Windows", "Start with Windows");
    logItem.Text = L10n.Get("Открыть папку с логом", "Open log folder");
    exitItem.Text = L10n.Get("Выход", "Exit");
  }

  void RefreshNow(bool manual) {
    // Refreshes never overlap. The 10 s gap is counted from the last applied result and applies
    // only to automatic refreshes; a manual one skips it.
    if (busy) return;
    if (!manual && (DateTime.Now - lastFetch).TotalSeconds < 10) return;
    busy = true;
    popup.R.Refreshing = true;
    if (popup.Visible) popup.Invalidate();
    // Both providers are fetched one after the other on a single pool thread, and one combined
    // result is posted back to the UI thread.
    System.Threading.ThreadPool.QueueUserWorkItem(delegate {
      ProviderState c = SafeFetch("Claude", ClaudeProvider.Accent, ClaudeProvider.Fetch);
      ProviderState x = SafeFetch("Codex", CodexProvider.Accent, CodexProvider.Fetch);
      try { popup.BeginInvoke(new MethodInvoker(delegate { Apply(c, x); })); }
      catch { busy = false; }
    });
  }

  /// <summary>
  /// Turns any exception from a fetch into a state that has only a name, an accent and an error,
  /// with no usage windows, and logs the full exception.
  /// </summary>
  static ProviderState SafeFetch(string name, Color accent, Func<ProviderState> f) {
    try { return f(); }
    catch (Exception ex) {
      Log.Write(name + ": " + ex);
      return new ProviderState {
        Name = name, Accent = accent,
        Error = new UiText("Ошибка: {0}", "Error: {0}", ex.Message)
      };
    }
  }

  // Неудачный запрос не затирает уже известные лимиты:
  // показываем старые данные с пометкой, что обновление не удалось.
  ProviderState Merge(ProviderState prev, ProviderState next) {
    // The previous state is kept only when the new one has no windows, carries an error and the
    // previous one has windows. For example, if the last good data is from time T and the fetch
    // fails with "timeout", the result is the old state with the error "timeout Showing data from
    // T". In every other case, including partial results, the new state replaces the old.
    if (next.Windows.Count == 0 && prev != null && prev.Windows.Count > 0 && next.Error != null) {
      prev.Error = prev.UpdatedAt.HasValue
          ? new UiText(
              "{0} Показаны данные от {1}.", "{0} Showing data from {1}.",
              next.Error, Fmt.WhenText(prev.UpdatedAt.Value))
          : next.Error;
      // Reset info is taken from the failed fetch only when its count is known.
      if (next.Resets != null && next.Resets.Known) prev.Resets = next.Resets;
      return prev;
    }
    return next;
  }

  void Apply(ProviderState c, ProviderState x) {
    string line = Describe(c) + " | " + Describe(x);
    if (line != lastLogged) { Log.Write(line); lastLogged = line; }
    // Reset counts are captured before merging, so NotifyResets can compare old and new. A value
    // of -1 marks an unknown count.
    int cb = claude.Resets != null && claude.Resets.Known ? claude.Resets.Count : -1;
    int xb = codex.Resets != null && codex.Resets.Known ? codex.Resets.Count : -1;
    claude = Merge(claude, c);
    codex = Merge(codex, x);
    popup.R.States[0] = claude;
    popup.R.States[1] = codex;
    popup.R.Refreshing = false;
    busy = false;
    lastFetch = DateTime.Now;
    NotifyResets("Claude", cb, claude.Resets);
    NotifyResets("Codex", xb, codex.Resets);
    UpdateTray();
    if (popup.Visible) { popup.Relayout(); popup.Invalidate(); }
  }

  /// <summary>
  /// Produces the log line only, so its wording is fixed and does not follow L10n.
  /// </summary>
  static string Describe(ProviderState st) {
    if (st.Error != null) return st.Name + ": ОШИБКА " + st.Error;
    var parts = new System.Collections.Generic.List<string>();
    foreach (UsageWindow w in st.Windows) parts.Add(w.Label + " " + Math.Round(w.Percent) + "%");
    string rs = st.Resets == null ? "?" : (st.Resets.Known ? st.Resets.Count.ToString() : "?");
    return st.Name + ": " + string.Join(", ", parts.ToArray()) + ", сбросов " + rs
        + (st.Note != null ? " (" + st.Note + ")" : "");
  }

  void NotifyResets(string name, int before, ResetInfo now) {
    // A balloon appears only when the count was known before and has grown. For example, going
    // from 0 to 1 shows one, while going from unknown (-1) to 1 shows none, so the first fetch
    // after startup never triggers a balloon.
    if (before < 0 || now == null || !now.Known || now.Count <= before) return;
    tray.ShowBalloonTip(6000, name + L10n.Get(": появился сброс лимита", ": a limit reset is available"),
        L10n.Get("Доступно: ", "Available: ") + Fmt.Resets(now.Count)
        + (now.NearestExpiry.HasValue
            ? L10n.Get(". Сгорает ", ". Expires ") + Fmt.Day(now.NearestExpiry.Value) + "."
            : "."),
        ToolTipIcon.Info);
  }

  void UpdateTray() {
    int size = SystemInformation.SmallIconSize.Width;
    if (size < 16) size = 16;
    // The icon is marked when either provider reports a positive reset count, whether or not that
    // count is flagged as known.
    bool hot = (claude.Resets != null && claude.Resets.Count > 0)
            || (codex.Resets != null && codex.Resets.Count > 0);
    using (Bitmap bmp = TrayIconPainter.Draw(size, claude.MaxPercent(), codex.MaxPercent(), hot)) {
      Icon old = tray.Icon;
      tray.Icon = TrayIconPainter.ToIcon(bmp, ref iconHandle);
      // The previous icon is disposed only after the new one is assigned.
      if (old != null) old.Dispose();
    }
    string text = "Claude " + Short(claude) + "\nCodex " + Short(codex);
    // NotifyIcon.Text in .NET Framework rejects strings longer than 63 characters, so the tooltip
    // is truncated.
    if (text.Length > 63) text = text.Substring(0, 63);
    tray.Text = text;
  }

  static string Short(ProviderState st) {
    // Shows at most two windows. A label starting with "Сессия" gets the 5h tag and every other
    // label gets the week tag. For example, session 40% and week 12% give "5h 40%, wk 12%".
    if (st.Windows.Count == 0) return st.Error != null ? L10n.Get("— ошибка", "— error") : "— …";
    var parts = new System.Collections.Generic.List<string>();
    foreach (UsageWindow w in st.Windows) {
      if (parts.Count >= 2) break;
      parts.Add((w.Label.StartsWith("Сессия") ? L10n.Get("5ч ", "5h ") : L10n.Get("нед ", "wk ")) + Math.Round(w.Percent) + "%");
    }
    string s = string.Join(", ", parts.ToArray());
    if (st.Resets != null && st.Resets.Count > 0) s += L10n.Get(", сбросов ", ", resets ") + st.Resets.Count;
    return s;
  }

  bool AutostartEnabled() { return startup.Enabled(); }

  void ToggleAutostart() {
    try {
      if (AutostartEnabled()) startup.Disable();
      else startup.Enable(Application.ExecutablePath);
    } catch (Exception ex) {
      Log.Write("autostart: " + ex.Message);
      MessageBox.Show(L10n.Get("Не удалось изменить автозапуск: ", "Could not change startup: ") + ex.Message,
          L10n.Get("Лимиты ИИ", "AI limits"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    // The checkmark is re-read after the attempt, so it reflects the real state even when Enable
    // or Disable threw.
    autostartItem.Checked = AutostartEnabled();
  }

  /// <summary>
  /// Reached from the Exit item and from the quit event. Timers are stopped before the tray and
  /// popup are disposed, and the base call ends Application.Run.
  /// </summary>
  protected override void ExitThreadCore() {
    refreshTimer.Stop(); refreshTimer.Dispose();
    tickTimer.Stop(); tickTimer.Dispose();
    tray.Visible = false; tray.Dispose();
    popup.Dispose();
    base.ExitThreadCore();
  }
}

// ---------------- вход и проверка ----------------
static class Program {
  /// <summary>
  /// The Local\ prefix scopes the name to the current session.
  /// </summary>
  public const string QuitEventName = @"Local\LimitsWidget.Quit";

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool SetProcessDPIAware();

  [STAThread]
  static void Main(string[] args) {
    // Render mode returns before languages are loaded or any other setup runs.
    if (args.Length >= 2 && args[0] == "--render") { Demo.Render(args); return; }
    L10n.Load();
    try { System.Net.ServicePointManager.SecurityProtocol =
        System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; }
    catch {}
    // Check mode runs before the mutex is taken, so it works alongside a running tray instance.
    if (args.Length >= 1 && args[0] == "--check") { Check.Run(args.Length > 1 ? args[1] : null); return; }
    try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch {}
    bool owner;
    // If another instance holds the mutex, its quit event is set and this launch waits up to 5 s
    // to take the mutex, so a new launch replaces the running one.
    using (var mutex = new System.Threading.Mutex(true, @"Local\LimitsWidget.SingleInstance", out owner)) {
    if (!owner) {
      try {
        System.Threading.EventWaitHandle quit;
        if (System.Threading.EventWaitHandle.TryOpenExisting(QuitEventName, out quit)) {
          using (quit) quit.Set();
        }
        owner = mutex.WaitOne(5000);
      } catch (System.Threading.AbandonedMutexException) {
        // Предыдущий экземпляр завершился аварийно: Windows уже передала мьютекс
        // новому процессу, несмотря на исключение ожидания.
        owner = true;
      } catch {}
    }
    if (!owner) {
      MessageBox.Show(L10n.Get(
          "Виджет лимитов уже запущен — ищите иконку в трее (возможно, под стрелкой ^).",
          "Limits Widget is already running — look for its tray icon (possibly under the ^ arrow)."),
          L10n.Get("Лимиты ИИ", "AI limits"));
      return;
    }
    string cur = Application.ExecutablePath;
    // Отложенное обновление: программу запустили из временного .new.exe
    // (рядом обычный exe занят — он работает). Копируем себя поверх,
    // стартуем настоящий exe и уходим.
    if (cur.EndsWith(".new.exe", StringComparison.OrdinalIgnoreCase)) {
      // For example, C:\x\LimitsWidget.new.exe becomes C:\x\LimitsWidget.exe. The copy gets 20
      // tries, 300 ms apart, and the target is started even when every try fails.
      string target = cur.Substring(0, cur.Length - ".new.exe".Length) + ".exe";
      for (int i = 0; i < 20; i++) {
        try { File.Copy(cur, target, true); break; }
        catch { System.Threading.Thread.Sleep(300); }
      }
      // The mutex is released before the real exe starts, so that exe can acquire it.
      try { mutex.ReleaseMutex(); } catch {}
      Process.Start(target);
      return;
    }
    // Обычный запуск: если рядом лежит застрявший .new.exe, удалим его.
    string pending = cur.Substring(0, cur.Length - ".exe".Length) + ".new.exe";
    if (File.Exists(pending))
      System.Threading.ThreadPool.QueueUserWorkItem(delegate {
        for (int i = 0; i < 20; i++) { try { File.Delete(pending); break; }
          catch { System.Threading.Thread.Sleep(500); } }
      });
    bool autostart = Array.IndexOf(args, "--autostart") >= 0;
    // Launches from the Startup shortcut pass --autostart and skip migration, so only manual
    // starts refresh the installed copy and shortcut. A failed migration is only logged.
    if (!autostart) try { StartupRegistration.CurrentUser().SyncExisting(cur); }
    catch (Exception ex) { Log.Write("autostart migration: " + ex.Message); }
    Log.Write(autostart ? "starting from Windows Startup" : "starting manually");
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // UI-thread exceptions are logged and the application keeps running.
    Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) {
      Log.Write("UI: " + e.Exception);
    };
    Application.Run(new TrayApp());
    } // using (mutex)
  }
}

/// <summary>
/// Fetches both providers once and writes a plain-text report. Without an output path, the report
/// goes to check.txt in the log folder and is opened in Notepad. With a path, the file is only
/// written. Encoding.UTF8 makes WriteAllText emit a byte-order mark.
/// </summary>
static class Check {
  public static void Run(string outPath) {
    var sb = new System.Text.StringBuilder();
    sb.AppendLine("Limits Widget — проверка " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
    sb.AppendLine();
    foreach (ProviderState st in new[] {
      Fetch("Claude", ClaudeProvider.Fetch),
      Fetch("Codex", CodexProvider.Fetch) }) {
      sb.AppendLine("== " + st.Name + (st.Plan != null ? " (" + st.Plan + ")" : ""));
      foreach (UsageWindow w in st.Windows)
        sb.AppendLine("  " + w.Label + ": " + Math.Round(w.Percent, 1) + "%  — " + Fmt.ResetLine(w.ResetsAt));
      if (st.Resets == null) sb.AppendLine("  Сбросы: нет данных");
      else sb.AppendLine("  Сбросы: " + (st.Resets.Known ? st.Resets.Count.ToString() : "неизвестно")
          + (st.Resets.NearestExpiry.HasValue ? ", ближайший сгорает " + Fmt.When(st.Resets.NearestExpiry.Value) : "")
          + (st.Resets.Note != null ? " (" + st.Resets.Note + ")" : ""));
      if (st.Extra != null) sb.AppendLine("  " + st.Extra);
      if (st.Note != null) sb.AppendLine("  Примечание: " + st.Note);
      if (st.Error != null) sb.AppendLine("  ОШИБКА: " + st.Error);
      sb.AppendLine();
    }
    if (outPath == null) {
      Directory.CreateDirectory(Log.Dir);
      outPath = Path.Combine(Log.Dir, "check.txt");
      File.WriteAllText(outPath, sb.ToString(), System.Text.Encoding.UTF8);
      try { Process.Start("notepad.exe", "\"" + outPath + "\""); } catch {}
    } else File.WriteAllText(outPath, sb.ToString(), System.Text.Encoding.UTF8);
  }
  /// <summary>
  /// Unlike SafeFetch, this sets no accent, does not log, and keeps the full exception text, stack
  /// included, as the error.
  /// </summary>
  static ProviderState Fetch(string name, Func<ProviderState> f) {
    try { return f(); } catch (Exception ex) { return new ProviderState { Name = name, Error = new UiText("{0}", "{0}", ex.ToString()) }; }
  }
}
}
