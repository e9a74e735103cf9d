namespace Evrizo.Shared.Ade;

using System.Globalization;
using System.Text.Json.Serialization;

/// <summary>One selectable interface translation.</summary>
public sealed record AdeLanguage(string Code, string NativeName) {
  /// <summary>
  /// Also the fallback target; Resolve returns Supported[0], so this code must stay first in
  /// Supported.
  /// </summary>
  public const string DefaultCode = "en";

  /// <summary>Every interface translation shipped for ADE.</summary>
  public static IReadOnlyList<AdeLanguage> Supported { get; } = [
    new AdeLanguage("en", "English"),
    new AdeLanguage("ru", "Русский")
  ];

  /// <summary>English when the code is absent or unsupported.</summary>
  public static AdeLanguage Resolve(string? code) =>
    Supported.FirstOrDefault(language =>
        language.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
      ?? Supported[0];

  /// <summary>The culture used by CLDR plurals in this language.</summary>
  public CultureInfo Culture => CultureInfo.GetCultureInfo(Code);
}

/// <summary>Localized user-facing strings shared by AdeHost and the browser.</summary>
public static class AdeText {
  /// <summary>
  /// Looks up the embedded Evrizo.Shared.Ade.Strings resources in this assembly, falling back
  /// through parent cultures to the neutral set.
  /// </summary>
  private static readonly System.Resources.ResourceManager Resources = new(
    "Evrizo.Shared.Ade.Strings", typeof(AdeText).Assembly);

  /// <summary>Return a localized string for the current UI culture.</summary>
  public static string Get(string key) =>
    Resources.GetString(key, CultureInfo.CurrentUICulture)
      ?? throw new System.Resources.MissingManifestResourceException(
        "Missing ADE string: " + key);

  /// <summary>Format a localized string with culture-aware arguments.</summary>
  public static string Format(string key, params object[] args) =>
    string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
