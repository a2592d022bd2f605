// Stand-in for Unity's Localization package: the game's selected locale, set by the host.
namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier;
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
