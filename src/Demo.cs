/*
 * Builds a fixed sample of two provider states with invented usage figures and renders the popup
 * to a PNG at the requested dpi, then writes two tray-icon PNGs next to it. The "errors" flag
 * swaps in error and note texts first. The popup height is not known before layout, so the
 * renderer draws once on a throwaway bitmap to measure and again on a bitmap of that height.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace LimitsWidget
{
    // Рендер демо-картинки попапа для README: LimitsWidget.exe --render file.png [dpi] [en] [light] [errors]
    static class Demo
    {
        /// <summary>
        /// args[1] is the output path and args[0] is never read here.
        /// </summary>
        public static void Render(string[] args)
        {
            // The third argument is the dpi when it is a number, parsed with a dot separator
            // regardless of locale; else 96. The flags may appear anywhere.
            float dpi;
            if (args.Length <= 2 || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dpi)) dpi = 96f;
            bool light = Array.IndexOf(args, "light") >= 0;
            L10n.SetLanguage(Array.IndexOf(args, "en") >= 0, false);
            // Captured once so every reset time is an offset from the same instant, for example
            // the Claude session resets 134 minutes later.
            DateTime now = DateTime.Now;

            ProviderState claude = new ProviderState { Name = "Claude", Accent = ClaudeProvider.Accent, Plan = "Max 20x", UpdatedAt = now };
            claude.Windows.Add(new UsageWindow { Label = "Сессия (5 ч)", Percent = 37, ResetsAt = now.AddMinutes(134) });
            claude.Windows.Add(new UsageWindow { Label = "Неделя · все модели", Percent = 68, ResetsAt = now.AddDays(3).AddHours(5) });
            claude.Windows.Add(new UsageWindow { Label = "Неделя · Sonnet", Percent = 12, ResetsAt = now.AddDays(3).AddHours(5) });
            claude.Resets = new ResetInfo { Known = true, Count = 1, NearestExpiry = now.AddDays(12) };

            ProviderState codex = new ProviderState { Name = "Codex", Accent = CodexProvider.Accent, Plan = "Plus", UpdatedAt = now };
            codex.Windows.Add(new UsageWindow { Label = "Сессия (5 ч)", Percent = 91, ResetsAt = now.AddMinutes(41) });
            codex.Windows.Add(new UsageWindow { Label = "Неделя", Percent = 45, ResetsAt = now.AddDays(5) });
            codex.Resets = new ResetInfo { Known = true, Count = 0 };

            // Claude loses its windows, plan and reset info and shows only an error; Codex keeps
            // its windows but gains a note, and its reset info carries only a note, leaving Known
            // at its default.
            if (Array.IndexOf(args, "errors") >= 0)
            {
                claude.Windows.Clear();
                claude.Resets = null;
                claude.Plan = null;
                claude.Error = new UiText("Токен Claude истёк сегодня 06:12. Откройте Claude Code (любая команда) — он обновит токен, и виджет снова заработает.",
                                          "Claude token expired today at 06:12. Open Claude Code (any command) to renew the token and restore the widget.");
                codex.Note = new UiText("Из локального лога Codex от сегодня 07:31 (API недоступен)", "From local Codex log at today 07:31 (API unavailable)");
                codex.Resets = new ResetInfo { Note = new UiText("не удалось получить данные (403)", "could not retrieve data (403)") };
            }

            using (PopupRenderer r = new PopupRenderer())
            {
                r.T = light ? Theme.LightTheme() : Theme.DarkTheme();
                r.States.Add(claude);
                r.States.Add(codex);
                // Scales 360 logical pixels by dpi/96, so 144 dpi gives 360*144/96 = 540.
                int width = (int)(360 * dpi / 96f);
                int height;
                using (Bitmap probe = new Bitmap(10, 10))
                {
                    // The probe gets the same resolution as the final bitmap so the measured
                    // height matches the real drawing.
                    probe.SetResolution(dpi, dpi);
                    using (Graphics g = Graphics.FromImage(probe)) { height = r.Render(g, width, false); }
                }
                using (Bitmap bmp = new Bitmap(width, height))
                {
                    bmp.SetResolution(dpi, dpi);
                    // The returned height is ignored here because the bitmap was already sized
                    // from the measuring pass.
                    using (Graphics g = Graphics.FromImage(bmp)) { r.Render(g, width, true); }
                    bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            // Draws a 16 px and a 64 px icon from 37 and 91, the sample session percents. Removing
            // the extension turns demo.png into demo_icon16.png and demo_icon64.png.
            for (int s = 0; s < 2; s++)
            {
                using (Bitmap ico = TrayIconPainter.Draw(s == 0 ? 16 : 64, 37, 91, true))
                    ico.Save(Path.ChangeExtension(args[1], null) + (s == 0 ? "_icon16.png" : "_icon64.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
