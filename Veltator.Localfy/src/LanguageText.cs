/*
 * Display-text lookup for dialogs that name their strings by key. Localfy ships no language
 * tables, so every lookup shows the English fallback the caller passes.
 */
using Veltator.Localfy.Language;

namespace Veltator.Localfy.Language
{
    internal static class LanguageText
    {
        public static string Localized(string key, string fallback)
        {
            return fallback;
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
