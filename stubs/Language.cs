// Stand-in for the Windows Runtime's Windows.Globalization.Language, for the tests on Linux:
// only the constructor that src/MicrosoftOCR.cs calls.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        internal string LanguageTag { get; }
    }
}
