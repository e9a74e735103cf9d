using System.Globalization;
using System.Resources;
using Evrizo.Shared.Ade;
using Xunit;

namespace Evrizo.Tests.SharedAde;

public class AdeTextTests
{
    /// <summary>
    /// CurrentUICulture is restored in finally, so a failing read leaves no other test in the wrong
    /// language.
    /// </summary>
    private static T InLanguage<T>(string? code, Func<AdeLanguage, T> read)
    {
        var previous = CultureInfo.CurrentUICulture;
        var language = AdeLanguage.Resolve(code);
        CultureInfo.CurrentUICulture = language.Culture;
        try { return read(language); }
        finally { CultureInfo.CurrentUICulture = previous; }
    }

    [Fact]
    public void SupportedLanguageGivesItsText()
    {
        // "EN" in upper case must still resolve to English.
        Assert.Equal("Reply received", InLanguage("EN", _ => RoundStatus.Label("end_turn")));
        Assert.Equal("30 days", InLanguage("en", _ => AdeText.Format("RetentionDays", 30)));
        Assert.False(string.IsNullOrEmpty(InLanguage("ru", _ => AdeText.Get("Session"))));
    }

    [Theory]
    [InlineData("xx")]
    [InlineData(null)]
    public void UnknownLanguageFallsBackToEnglish(string? code)
    {
        // Both an unknown code and null resolve to the default language. An unknown reason still
        // yields a label.
        var (language, text) = InLanguage(code, l => (l, RoundStatus.Label("no_such_reason")));
        Assert.Equal(AdeLanguage.DefaultCode, language.Code);
        Assert.Equal("Unknown status", text);
    }

    [Fact]
    public void UnknownKeyIsRefused() =>
        Assert.Throws<MissingManifestResourceException>(() => AdeText.Get("NoSuchKey"));
}
