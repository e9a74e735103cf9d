namespace Evrizo.Core.Serialization;

/// <summary>
/// Tells the JSON form of a flow from the YAML form without parsing it: JSON text is an object,
/// so its first character after whitespace (and a byte-order mark) is '{'. Everything else,
/// including empty text, is taken as YAML.
/// </summary>
public static class FlowFormatDetector
{
    public static FlowFormat Detect(string text)
    {
        foreach (char c in text)
        {
            if (c == '\ufeff' || char.IsWhiteSpace(c))
            {
                continue;
            }

            return c == '{' ? FlowFormat.Json : FlowFormat.Yaml;
        }

        return FlowFormat.Yaml;
    }
}
