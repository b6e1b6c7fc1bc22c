/*
 * Looks up translations of interface text for the game's selected language and supplies an OS font
 * for Chinese text. Rows are loaded once from an embedded tab-separated table keyed by the English
 * string. French text is passed in by callers, other languages come from the table, and anything
 * missing falls back to English.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using GUI = UnityEngine.GUI;
using GUIStyle = UnityEngine.GUIStyle;

namespace Ellavex.SagaCompanions;

internal static class Words {
    private static readonly Dictionary<string, string[]> Rows = Read();
    private static int languageFrame = -1;
    private static GameLanguage current, loadedLanguage;
    private static Font? font;
    /// <summary>
    /// The language is read from Localization at most once per frame; without a Localization
    /// instance it counts as English.
    /// </summary>
    internal static GameLanguage Current {
        get {
            if (languageFrame != Time.frameCount) {
                languageFrame = Time.frameCount;
                current = Language(Localization.instance?.GetSelectedLanguage() ?? "English");
            }
            return current;
        }
    }
    /// <summary>
    /// Any name not listed, including English itself, maps to English.
    /// </summary>
    internal static GameLanguage Language(string name) => name switch {
        "French" => GameLanguage.French,
        "Chinese" => GameLanguage.Chinese,
        "Chinese_Trad" => GameLanguage.TraditionalChinese,
        "Russian" => GameLanguage.Russian,
        _ => GameLanguage.English,
    };
    /// <summary>
    /// Each non-empty line needs exactly four tab-separated fields, the first being the English
    /// key; a wrong count throws FormatException and a repeated key throws from Add, both during
    /// static setup.
    /// </summary>
    private static Dictionary<string, string[]> Read() {
        Dictionary<string, string[]> values = new(StringComparer.Ordinal);
        using Stream stream = typeof(Words).Assembly.GetManifestResourceStream("Saga.Translations")!;
        using StreamReader reader = new(stream);
        for (string? row = reader.ReadLine(); row != null; row = reader.ReadLine()) {
            if (row.Length == 0) continue;
            string[] split = row.Split('\t');
            if (split.Length != 4) throw new FormatException("Invalid translation for " + split[0]);
            values.Add(split[0], split);
        }
        return values;
    }
    internal static string Translate(GameLanguage language, string fr, string en) {
        if (language == GameLanguage.French) return fr;
        // The column is the enum value minus one, so the enum order must match the table's
        // columns; English or a missing key returns en unchanged.
        return language != GameLanguage.English && Rows.TryGetValue(en, out string[]? row) ? row[(int)language - 1] : en;
    }
    internal static Font? InterfaceFont() {
        GameLanguage language = Current;
        // Other languages get null so the default font stays; the font is cached per language and
        // the old one destroyed when switching between the two Chinese variants.
        if (language is not GameLanguage.Chinese and not GameLanguage.TraditionalChinese) return null;
        if (language == loadedLanguage) return font;
        if (font) UnityEngine.Object.Destroy(font);
        loadedLanguage = language;
        font = Font.CreateDynamicFontFromOSFont(language == GameLanguage.Chinese
            ? ["Microsoft YaHei", "DengXian", "PingFang SC", "Noto Sans CJK SC", "WenQuanYi Zen Hei"]
            : ["Microsoft JhengHei", "Microsoft YaHei", "PingFang TC", "Noto Sans CJK TC", "WenQuanYi Zen Hei"], 16);
        return font;
    }
}
