/*
 * Shows a project file as read-only text in an AvaloniaEdit editor, with TextMate highlighting
 * when the extension maps to a known language. The view model reads strict UTF-8, rejects oversize
 * or NUL-containing files and logs failures. The view reloads on attach, and on data-context
 * change while attached. Each load owns a cancellation source, so a later load or a detach stops
 * an earlier one from writing its result.
 */
using System.Text;
using Avalonia.Controls;
using Serilog;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Focused read-only text preview for a project file.</summary>
public sealed class TextFileTabViewModel : TabViewModel
{
	private ILogger log;

	public TextFileTabViewModel(TabKey key, ILogger log) : base(key, Path.GetFileName(key.Id)) => this.log = log;

	/// <summary>
	/// Only InvalidDataException, raised by the checks below, logs its message; other errors log
	/// just their type name.
	/// </summary>
	internal void ReportOpenFailure(Exception error) =>
		log.Error("ADE file preview failed for {FilePath} ({ErrorType}, HRESULT {HResult:X8}): {Reason}", Key.Id, error.GetType().FullName, error.HResult, error is InvalidDataException ? error.Message : error.GetType().Name);

	/// <summary>
	/// 4 &lt;&lt; 20 is 4,194,304 bytes, checked against the stream length before any decoding.
	/// </summary>
	internal const int MaxBytes = 4 << 20;
	public override string Tip => Key.Id;
	internal async Task<string> ReadAsync(CancellationToken cancellation)
	{
		using var stream = File.OpenRead(Key.Id);
		if (stream.Length > MaxBytes) throw new InvalidDataException(AdeText.Get("FileExceeds4MiB"));
		// The throwing UTF-8 decoder turns invalid byte sequences into a DecoderFallbackException
		// instead of replacement characters, while BOM detection stays on.
		using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
		var text = await reader.ReadToEndAsync(cancellation);
		if (text.Contains('\0')) throw new InvalidDataException(AdeText.Get("TheSelectedFileIsNotA"));
		return text;
	}
}

public sealed class TextFileView : UserControl
{
	private static readonly RegistryOptions Grammars = new(ThemeName.DarkPlus);
	private readonly TextEditor editor = new() { IsReadOnly = true, ShowLineNumbers = true };
	private TextMate.Installation? highlighting;
	private CancellationTokenSource? reading;
	private bool attached;

	public TextFileView()
	{
		AttachedToVisualTree += (_, _) =>
		{
			attached = true;
			Display();
		};
		DetachedFromVisualTree += (_, _) =>
		{
			attached = false;
			Reset();
		};
		// Reload when the tab changes, but only while attached.
		DataContextChanged += (_, _) =>
		{
			if (attached) Display();
		};
	}

	private void Reset()
	{
		reading?.Cancel();
		reading = null;
		highlighting?.Dispose();
		highlighting = null;
		editor.Text = "";
	}

	private async void Display()
	{
		Reset();
		Content = editor;
		if (DataContext is not TextFileTabViewModel tab) return;
		// Kept in reading so Reset can cancel it; the finally clears the field only if no newer
		// load has replaced it.
		using var request = reading = new CancellationTokenSource();
		try
		{
			var text = await tab.ReadAsync(request.Token);
			// A Reset during the read cancels this token, so a stale file never overwrites the
			// editor.
			if (request.IsCancellationRequested) return;
			editor.Text = text;
			var extension = Path.GetExtension(tab.Key.Id).ToLowerInvariant();
			if (Grammars.GetLanguageByExtension(extension) is { } language)
			{
				highlighting = editor.InstallTextMate(Grammars);
				highlighting.SetGrammar(Grammars.GetScopeByLanguageId(language.Id));
			}
		}
		catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or DecoderFallbackException)
		{
			if (request.IsCancellationRequested) return;
			tab.ReportOpenFailure(error);
			Content = new TextBlock { Text = AdeText.Format("CouldNotOpenFile", error.Message) };
		}
		finally { if (reading == request) reading = null; }
	}
}
