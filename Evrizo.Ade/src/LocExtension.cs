/*
 * Supplies XAML with the text AdeText.Get returns for the constructor's key.
 */
using Avalonia.Markup.Xaml;

using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public sealed class LocExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
        => AdeText.Get(key);
}
