/*
 * Shows a small thumbnail for the attachment bound as DataContext and, when clicked, opens a modal
 * window with a larger decode of the same bytes. Refresh runs when the control joins or leaves the
 * visual tree, and when DataContext changes while attached. It clears the old thumbnail, loads the
 * attachment (reading a SentImage on a worker thread), and shows the button only if the name maps
 * to an image MIME type and the bytes decode. Open reuses the attachment kept in displayed, so it
 * does nothing until a Refresh has succeeded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Evrizo.Shared.Ade;
using SkiaSharp;

namespace Evrizo.Ade;

/// <summary>A compact image thumbnail that opens the full image in a dialog window.</summary>
public sealed class AttachmentPreviewButton : Button
{
    private readonly Image image;
    private Bitmap? thumbnail;
    private bool attached;
    /// <summary>
    /// Every Refresh increments this, so a Refresh whose captured value no longer matches knows a
    /// newer one started during its await.
    /// </summary>
    private int version;
    /// <summary>
    /// Attachment behind the current thumbnail; it is null whenever the button is hidden, which
    /// makes Open return early.
    /// </summary>
    private DraftAttachment? displayed;

    public AttachmentPreviewButton()
    {
        image = new Image { Width = 44, Height = 32, Stretch = Stretch.Uniform };
        Classes.Add("quiet");
        Content = image;
        IsVisible = false;
        ToolTip.SetTip(this, AdeText.Get("OpenImage"));
        AttachedToVisualTree += (_, _) =>
        {
            attached = true;
            Refresh();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            attached = false;
            Refresh();
        };
        DataContextChanged += (_, _) =>
        {
            if (attached)
                Refresh();
        };
        Click += Open;
    }

    private async void Refresh()
    {
        // Example: two quick DataContext changes capture 1 and 2; when the first read finishes,
        // version is 2, so that call returns without touching the second call's result.
        int generation = ++version;
        displayed = null;
        image.Source = null;
        // The Image source is cleared before the old bitmap is disposed, so the Image never holds
        // a disposed bitmap.
        thumbnail?.Dispose();
        thumbnail = null;
        IsVisible = false;
        if (!attached)
            return;
        DraftAttachment? file = DataContext switch
        {
            SentImage sent => await Task.Run(sent.Read),
            DraftAttachment loaded => loaded,
            _ => null
        };
        if (generation != version || file is null || !AttachmentFormats.MimeFor(file.Name).StartsWith("image/", StringComparison.Ordinal))
            return;
        // 88 is twice the 44-pixel width of the Image.
        thumbnail = Decode(file, 88);
        if (thumbnail is null)
            return;
        displayed = file;
        image.Source = thumbnail;
        AutomationProperties.SetName(this, AdeText.Format("OpenNamedImage", file.Name));
        IsVisible = true;
    }

    /// <summary>
    /// Returns null unless the bytes are PNG or JPEG with at most 32,000,000 pixels, then scales
    /// the longer side down to longestSide without upscaling. Example: 4000x3000 with 88 decodes to
    /// width 88, while 60x100 decodes to height 88. The codec reads the first stream, so a second
    /// stream feeds the Avalonia decoder.
    /// </summary>
    private static Bitmap? Decode(DraftAttachment file, int longestSide)
    {
        using var input = new MemoryStream(file.Data, writable: false);
        using var codec = SKCodec.Create(input);
        if (codec?.EncodedFormat is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg))
            return null;
        SKImageInfo info = codec.Info;
        // The long cast keeps the product from overflowing; 50000x50000 is 2.5 billion, above
        // int.MaxValue.
        if ((long)info.Width * info.Height > 32000000L)
            return null;
        using var decodedInput = new MemoryStream(file.Data, writable: false);
        try
        {
            return info.Width >= info.Height
                ? Bitmap.DecodeToWidth(decodedInput, Math.Min(longestSide, info.Width), BitmapInterpolationMode.HighQuality)
                : Bitmap.DecodeToHeight(decodedInput, Math.Min(longestSide, info.Height), BitmapInterpolationMode.HighQuality);
        }
        catch (Exception error) when (error is ArgumentException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    private async void Open(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        if (displayed is not { } file || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        using Bitmap? full = Decode(file, 2560);
        if (full is null)
            return;
        // The dialog is capped at 960x720 and shrinks to fit the owner's client area.
        var dialog = new Window
        {
            Title = file.Name,
            Width = Math.Min(owner.ClientSize.Width, 960),
            Height = Math.Min(owner.ClientSize.Height, 720),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        // IsCancel lets the Escape key trigger this button.
        var close = new Button { Content = AdeText.Get("Close"), IsCancel = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        close.Click += (_, _) => dialog.Close();
        DockPanel.SetDock(close, Dock.Bottom);
        // The button is docked to the bottom, and the Image, as the last child, fills the rest.
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children = { close, new Image { Source = full, Stretch = Stretch.Uniform } }
        };
        await dialog.ShowDialog(owner);
    }
}
