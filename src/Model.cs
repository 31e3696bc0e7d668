using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace LimitsWidget {

// ---------------- данные ----------------
class ProviderState {
  public string Name, Plan, Extra;
  public Color Accent;
  public DateTime? UpdatedAt;
  public List<UsageWindow> Windows = new List<UsageWindow>();
  public ResetInfo Resets;
  public UiText Error, Note;

  // -1, если окон нет.
  public double MaxPercent() {
    double max = -1;
    foreach (UsageWindow w in Windows) max = Math.Max(max, w.Percent);
    return max;
  }
}

class UsageWindow {
  public string Label;
  public double Percent;
  public DateTime? ResetsAt;
}

class ResetInfo {
  public bool Known;
  public int Count;
  public DateTime? NearestExpiry;
  public UiText Note;
}

// ---------------- язык ----------------
// Текст на обоих языках; аргументы форматируются в момент вывода, поэтому
// вложенный UiText тоже следует переключению языка.
sealed class UiText {
  readonly string ru, en;
  readonly object[] args;
  public UiText(string ru, string en, params object[] args) { this.ru = ru; this.en = en; this.args = args; }
  public override string ToString() { return string.Format(L10n.Get(ru, en), args); }
}

static class L10n {
  const string Key = @"Software\LimitsWidget";
  public static bool English;

  public static void Load() {
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
      string saved = key == null ? null : key.GetValue("Language") as string;
      English = saved != null ? saved == "en" : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ru";
    }
  }

  public static void SetLanguage(bool english, bool save) {
    English = english;
    if (save) using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("Language", english ? "en" : "ru");
  }

  public static string Get(string ru, string en) { return English ? en : ru; }
}

static class Fmt {
  // Откладывает форматирование времени до вывода текста.
  sealed class Later {
    public DateTime At;
    public override string ToString() { return When(At); }
  }

  public static string When(DateTime t) {
    string time = t.ToString("HH:mm");
    switch ((t.Date - DateTime.Today).Days) {
      case 0: return L10n.Get("сегодня ", "today ") + time;
      case -1: return L10n.Get("вчера ", "yesterday ") + time;
      case 1: return L10n.Get("завтра ", "tomorrow ") + time;
      default: return Day(t) + " " + time;
    }
  }

  public static UiText WhenText(DateTime t) { return new UiText("{0}", "{0}", new Later { At = t }); }

  public static string Day(DateTime t) { return t.ToString("dd.MM.yyyy"); }

  public static string Resets(int n) {
    if (L10n.English) return n + (n == 1 ? " reset" : " resets");
    int last = n % 10, tens = n % 100 / 10;
    if (tens == 1 || last == 0 || last >= 5) return n + " сбросов";
    return n + (last == 1 ? " сброс" : " сброса");
  }

  public static string ResetLine(DateTime? at) {
    if (!at.HasValue) return L10n.Get("время сброса неизвестно", "reset time unknown");
    // Оставшиеся минуты округляются вверх: за 30 с до сброса пишем «1 мин», а не «0 мин».
    TimeSpan left = TimeSpan.FromMinutes(Math.Ceiling((at.Value - DateTime.Now).TotalMinutes));
    if (left <= TimeSpan.Zero) return L10n.Get("сброс уже прошёл (", "reset already passed (") + When(at.Value) + ")";
    string span = left.Days > 0
        ? string.Format(L10n.Get("{0} д {1} ч", "{0} d {1} h"), left.Days, left.Hours)
        : string.Format(L10n.Get("{0} ч {1} мин", "{0} h {1} min"), left.Hours, left.Minutes);
    return L10n.Get("сброс через ", "resets in ") + span + " (" + When(at.Value) + ")";
  }
}

// ---------------- лог ----------------
static class Log {
  public static readonly string Dir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LimitsWidget");
  static readonly object sync = new object();

  public static void Write(string line) {
    try {
      lock (sync) {
        Directory.CreateDirectory(Dir);
        File.AppendAllText(Path.Combine(Dir, "widget.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
      }
    } catch {}
  }
}
}
