using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Matriochka
{
    /// <summary>Tiny language picker: one config entry (Auto = the game's own language mapped to its closest translation, English as the fallback), every translated string resolved through Pick() to the entry's translation of the current language, falling back to English for anything not translated.</summary>
    internal static class Lang
    {
        internal static readonly string[] Codes = { "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl", "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th" };
        internal static ConfigEntry<string> Cfg;
        private static string code = "en";
        private static float codeAt = -99f;
        private static float nextTick;

        // In-game display name used when the player is grabbed, per language.
        internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string>
        {
            { "en", "Matryoshka" }, { "fr", "Matriochka" }, { "de", "Matrjoschka" }, { "es", "Matrioska" }, { "es-419", "Matrioska" }, { "it", "Matrioska" },
            { "pt", "Matrioska" }, { "pt-BR", "Matrioska" }, { "ru", "Матрёшка" }, { "uk", "Матрьошка" }, { "pl", "Matrioszka" },
            { "tr", "Matruşka" }, { "ja", "マトリョーシカ" }, { "ko", "마트료시카" }, { "zh-Hans", "套娃" }, { "zh-Hant", "套娃" },
            { "ar", "ماتريوشكا" }, { "da", "Matrjosjka" }, { "fi", "Maatuska" }, { "sv", "Matrjosjka" }, { "th", "ตุ๊กตาแม่ลูกดก" }
        };
        internal const bool HasMessages = false;

        internal static void Bind(ConfigFile config)
        {
            var names = new List<string> { "Auto" };
            names.AddRange(Codes);
            Cfg = config.Bind("Language", "Language", "Auto", new ConfigDescription(
                "Language of this monster's in-game texts (its name when grabbed). Auto = the game's language (English if the game's language is not one of these).",
                new AcceptableValueList<string>(names.ToArray())));
        }

        // The resolved language: a config pick trumps, else the game's own selected locale, else English.
        internal static string Code
        {
            get
            {
                // Cached for one second, so a config or locale change shows up within about a
                // second; codeAt starting at -99 makes the first read resolve at once.
                if (Time.unscaledTime - codeAt < 1f) return code; // 1 Hz refresh
                codeAt = Time.unscaledTime;
                string c = Cfg != null ? Cfg.Value : "Auto";
                if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    c = "en";
                    // Any failure reading the game's locale leaves English.
                    try { var loc = LocalizationSettings.SelectedLocale; if (loc != null) c = loc.Identifier.Code; } catch (Exception) { }
                }
                code = Normalize(c);
                return code;
            }
        }

        // Chinese, Spanish and Portuguese variants are mapped to their shipped regional codes; anything else is cut to its 2-letter prefix, else English.
        internal static string Normalize(string c)
        {
            // Null becomes English; "ZH_TW" becomes "zh-tw" so the checks below compare lowercase
            // hyphenated codes.
            c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
            // "zh-TW", "zh-HK" and "zh-Hant-…" become "zh-Hant"; every other Chinese code becomes
            // "zh-Hans".
            if (c.StartsWith("zh")) return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo")) ? "zh-Hant" : "zh-Hans";
            // Only "es" and "es-es" stay "es"; "es-mx" or "es-ar" become "es-419".
            if (c.StartsWith("es")) return (c == "es" || c == "es-es") ? "es" : "es-419";
            if (c.StartsWith("pt")) return c == "pt-br" ? "pt-BR" : "pt";
            // Regional codes such as "fr-CA" reduce to "fr"; a prefix not in Codes gives "en".
            var prefix = c.Length >= 2 ? c.Substring(0, 2) : c;
            return Array.IndexOf(Codes, prefix) >= 0 ? prefix : "en";
        }

        // The current language's translation, falling back to the English entry for anything not translated (never the raw language code).
        internal static string Pick(Dictionary<string, string> t)
        {
            // Every table passed here must have an "en" entry; without it the fallback lookup
            // throws KeyNotFoundException.
            return t.TryGetValue(Code, out string v) && !string.IsNullOrEmpty(v) ? v : t["en"];
        }

        // The display name in the player's language.
        internal static string Name { get { return Pick(NameTable); } }

        // Keeps EnemyParent.enemyName of every live instance in the current language.
        internal static void Tick()
        {
            // Throttled to 4 Hz; with the 1 Hz Code cache a language change reaches the names
            // within about 1.25 seconds.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f; // poll only
            try
            {
                var n = Name;
                foreach (var a in MatAI.All)
                    if (a)
                    {
                        var parent = a.GetComponentInParent<EnemyParent>(true);
                        // Compared first so an unchanged name is not rewritten every tick.
                        if (parent && parent.enemyName != n) parent.enemyName = n; // spectate/grab HUD
                    }
            }
            catch (Exception) { } // a Unity object can die between the check and the write; retried next 4 Hz tick
        }
    }
}
