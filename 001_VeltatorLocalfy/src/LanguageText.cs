/*
 * Display-text lookup for dialogs that name their strings by key. Localfy ships no language
 * tables, so the table starts empty and every lookup shows the English fallback the caller
 * passes; a key with a non-empty entry would show that entry instead.
 */
using System;
using System.Collections.Generic;
using Veltator.Localfy.Language;

namespace Veltator.Localfy.Language
{
    internal static class LanguageText
    {
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>(StringComparer.Ordinal);

        public static string Localized(string key, string fallback)
        {
            string text;
            return key != null && Strings.TryGetValue(key, out text) && !string.IsNullOrEmpty(text) ? text : fallback;
        }
    }
}

namespace Veltator.Localfy
{
    internal sealed partial class MainForm
    {
        private static string Localized(string key, string fallback)
        {
            return LanguageText.Localized(key, fallback);
        }
    }
}
