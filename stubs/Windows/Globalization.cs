// Stand-in for Windows' own runtime (WinRT): Windows.Globalization.Language, a BCP-47 tag.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;
        public string LanguageTag { get; }
    }
}
