using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace LimitsWidget {

// ---------------- общее для провайдеров ----------------
static class Api {
  public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  public static string Home { get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } }

  // Адрес сервиса читается при каждом запросе: переменная окружения, иначе настоящий адрес.
  public static string Setting(string name, string fallback) {
    return Environment.GetEnvironmentVariable(name) ?? fallback;
  }

  public static object Parse(string json) { return new JavaScriptSerializer().DeserializeObject(json); }

  public static object ReadFile(params string[] path) {
    return Parse(File.ReadAllText(Path.Combine(Home, Path.Combine(path))));
  }

  // Значение по цепочке ключей; null, если какого-то звена нет.
  public static object Get(object json, params string[] keys) {
    foreach (string key in keys) {
      var d = json as Dictionary<string, object>;
      if (d == null || !d.TryGetValue(key, out json)) return null;
    }
    return json;
  }

  public static string Download(string url, params string[] headers) {
    using (var wc = new WebClient()) {
      wc.Encoding = Encoding.UTF8;
      for (int i = 0; i < headers.Length; i += 2) wc.Headers[headers[i]] = headers[i + 1];
      return wc.DownloadString(url);
    }
  }

  public static DateTime? Iso(object value) {
    if (value == null) return null;
    return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
  }

  public static DateTime? UnixSeconds(object value) {
    if (value == null) return null;
    return Epoch.AddSeconds(Convert.ToDouble(value)).ToLocalTime();
  }

  public static string Title(object plan) {
    string s = plan as string;
    return string.IsNullOrEmpty(s) ? null : char.ToUpper(s[0]) + s.Substring(1);
  }
}

// ---------------- Claude ----------------
static class ClaudeProvider {
  public static readonly Color Accent = Color.FromArgb(217, 119, 87);
  static readonly string[] Windows = {
    "five_hour", "Сессия (5 ч)", "seven_day", "Неделя · все модели",
    "seven_day_opus", "Неделя · Opus", "seven_day_sonnet", "Неделя · Sonnet" };

  public static ProviderState Fetch() {
    object auth = Api.Get(Api.ReadFile(".claude", ".credentials.json"), "claudeAiOauth");
    var st = new ProviderState { Name = "Claude", Accent = Accent };
    // "max" + "default_claude_max_20x" → "Max 20x"
    Match tier = Regex.Match(Api.Get(auth, "rateLimitTier") as string ?? "", @"\d+x$");
    st.Plan = Api.Title(Api.Get(auth, "subscriptionType"));
    if (st.Plan != null && tier.Success) st.Plan += " " + tier.Value;
    DateTime expires = Api.Epoch.AddMilliseconds(Convert.ToDouble(Api.Get(auth, "expiresAt"))).ToLocalTime();
    if (expires <= DateTime.Now) {
      st.Error = new UiText(
          "Токен Claude истёк {0}. Откройте Claude Code (любая команда) — он обновит токен, и виджет снова заработает.",
          "Claude token expired {0}. Open Claude Code (any command) to renew the token and restore the widget.",
          Fmt.WhenText(expires));
      return st;
    }
    object usage = Api.Parse(Api.Download(
        Api.Setting("LIMITSWIDGET_CLAUDE_API", "https://api.anthropic.com") + "/api/oauth/usage?cedar_ember=1",
        "Authorization", "Bearer " + Api.Get(auth, "accessToken"), "anthropic-beta", "oauth-2025-04-20"));
    for (int i = 0; i < Windows.Length; i += 2) {
      object w = Api.Get(usage, Windows[i]);
      if (w != null) st.Windows.Add(new UsageWindow { Label = Windows[i + 1],
          Percent = Convert.ToDouble(Api.Get(w, "utilization")), ResetsAt = Api.Iso(Api.Get(w, "resets_at")) });
    }
    // Сохранённые сбросы лимита: сумма по всем грантам, ближайший срок среди непустых.
    object ember = Api.Get(usage, "cedar_ember");
    if (ember != null) {
      st.Resets = new ResetInfo { Known = true };
      foreach (object grant in Api.Get(ember, "grants") as object[] ?? new object[0]) {
        int left = Convert.ToInt32(Api.Get(grant, "resets_left"));
        DateTime? ends = Api.Iso(Api.Get(grant, "ends_at"));
        st.Resets.Count += left;
        if (left > 0 && ends < (st.Resets.NearestExpiry ?? DateTime.MaxValue)) st.Resets.NearestExpiry = ends;
      }
    }
    object extra = Api.Get(usage, "extra_usage");
    if (true.Equals(Api.Get(extra, "is_enabled")))
      st.Extra = "Доп. расход: " + Api.Get(extra, "used_credits") + " из " + Api.Get(extra, "monthly_limit");
    st.UpdatedAt = DateTime.Now;
    return st;
  }
}

// ---------------- Codex ----------------
static class CodexProvider {
  public static readonly Color Accent = Color.FromArgb(16, 163, 127);

  public static ProviderState Fetch() {
    object tokens = Api.Get(Api.ReadFile(".codex", "auth.json"), "tokens");
    string api = Api.Setting("LIMITSWIDGET_CODEX_API", "https://chatgpt.com/backend-api");
    string[] headers = { "Authorization", "Bearer " + Api.Get(tokens, "access_token"),
        "ChatGPT-Account-Id", (string)Api.Get(tokens, "account_id") };
    var st = new ProviderState { Name = "Codex", Accent = Accent };
    try {
      object usage = Api.Parse(Api.Download(api + "/wham/usage", headers));
      st.Plan = Api.Title(Api.Get(usage, "plan_type"));
      foreach (string slot in new[] { "primary_window", "secondary_window" })
        AddWindow(st, Api.Get(usage, "rate_limit", slot), "limit_window_seconds", 60, "reset_at");
      st.UpdatedAt = DateTime.Now;
    } catch {
      if (!FromSessionLog(st)) throw;
    }
    try {
      object credits = Api.Parse(Api.Download(api + "/wham/rate-limit-reset-credits", headers));
      st.Resets = new ResetInfo { Known = true, Count = Convert.ToInt32(Api.Get(credits, "available_count")) };
      foreach (object c in Api.Get(credits, "credits") as object[] ?? new object[0]) {
        DateTime? expires = Api.Iso(Api.Get(c, "expires_at"));
        if ("available".Equals(Api.Get(c, "status")) && expires < (st.Resets.NearestExpiry ?? DateTime.MaxValue))
          st.Resets.NearestExpiry = expires;
      }
    } catch (Exception ex) {
      var web = ex as WebException;
      var response = web == null ? null : web.Response as HttpWebResponse;
      st.Resets = new ResetInfo { Note = new UiText("не удалось получить данные ({0})", "could not retrieve data ({0})",
          response != null ? ((int)response.StatusCode).ToString() : ex.Message) };
    }
    return st;
  }

  // Подпись — по длине окна, а не по его месту: меньше суток — сессия, иначе неделя.
  static void AddWindow(ProviderState st, object w, string lengthKey, double perMinute, string resetKey) {
    if (w == null) return;
    double minutes = Convert.ToDouble(Api.Get(w, lengthKey)) / perMinute;
    st.Windows.Add(new UsageWindow {
      Label = minutes < 24 * 60 ? "Сессия (" + Math.Round(minutes / 60) + " ч)" : "Неделя",
      Percent = Convert.ToDouble(Api.Get(w, "used_percent")),
      ResetsAt = Api.UnixSeconds(Api.Get(w, resetKey)) });
  }

  // API недоступен: последние лимиты из самого свежего лога сессии Codex.
  static bool FromSessionLog(ProviderState st) {
    string dir = Path.Combine(Api.Home, ".codex", "sessions");
    if (!Directory.Exists(dir)) return false;
    string newest = Directory.GetFiles(dir, "rollout-*.jsonl", SearchOption.AllDirectories)
        .OrderBy(f => File.GetLastWriteTimeUtc(f)).LastOrDefault();
    if (newest == null) return false;
    foreach (string line in File.ReadAllLines(newest).Reverse()) {
      if (!line.Contains("token_count")) continue;
      object entry = Api.Parse(line), limits = Api.Get(entry, "payload", "rate_limits");
      if (!"token_count".Equals(Api.Get(entry, "payload", "type")) || limits == null) continue;
      AddWindow(st, Api.Get(limits, "primary"), "window_minutes", 1, "resets_at");
      AddWindow(st, Api.Get(limits, "secondary"), "window_minutes", 1, "resets_at");
      st.UpdatedAt = Api.Iso(Api.Get(entry, "timestamp"));
      st.Note = new UiText("Из локального лога Codex от {0} (API недоступен)", "From local Codex log at {0} (API unavailable)",
          Fmt.WhenText(st.UpdatedAt.Value));
      return true;
    }
    return false;
  }
}
}
