using System;
using System.Reactive.Subjects;
using Evrizo.Core.Serialization;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>
/// The code-mode text buffer: the flow file (JSON/YAML) as it is in the buffer. Holds no
/// graph — applying the text parses it into the graph. Format and comments are normalized by the canonical
/// projection on apply.
/// </summary>
public sealed class FlowCodeViewModel : ReactiveObject, IDisposable
{
    private readonly Subject<System.Reactive.Unit> _edited = new();
    private string _text = "";
    private string _baseline = "";
    /// <summary>
    /// Set only inside Load, so replacing the whole buffer does not pulse Edited.
    /// </summary>
    private bool _loading;
    private bool _isReadOnly;
    private string? _error;

    public FlowCodeViewModel(FlowFormat format) => Format = format;

    /// <summary>The format being edited — fixed per open file.</summary>
    public FlowFormat Format { get; }

    /// <summary>Pulses after a real edit (not after a load).</summary>
    public IObservable<System.Reactive.Unit> Edited => _edited;

    public string Text
    {
        get => _text;
        set
        {
            // IsModified is derived from Text, so it is re-raised on every set. Outside Load,
            // Edited pulses on every set, even when the value is unchanged.
            this.RaiseAndSetIfChanged(ref _text, value);
            this.RaisePropertyChanged(nameof(IsModified));
            if (!_loading)
            {
                _edited.OnNext(System.Reactive.Unit.Default);
            }
        }
    }

    /// <summary>Projected text as of the last load/apply — the buffer's notion of "unchanged".</summary>
    public string Baseline
    {
        get => _baseline;
        private set
        {
            this.RaiseAndSetIfChanged(ref _baseline, value);
            // IsModified is also derived from Baseline.
            this.RaisePropertyChanged(nameof(IsModified));
        }
    }

    /// <summary>True when the buffer holds content the document has not applied.</summary>
    public bool IsModified => !string.Equals(Text, Baseline, StringComparison.Ordinal);

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            this.RaiseAndSetIfChanged(ref _isReadOnly, value);
            // StatusText reads IsReadOnly, so it must be re-raised here.
            this.RaisePropertyChanged(nameof(StatusText));
        }
    }

    public string? Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            // HasError is derived from Error.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    public string FormatLabel => Format == FlowFormat.Json ? "JSON" : "YAML";

    public string StatusText =>
        IsReadOnly
            ? $"{FormatLabel} · read-only while the flow is running"
            : $"{FormatLabel} · canonical (formatting and comments are normalized on apply)";

    /// <summary>Replace the whole buffer (entering code mode, reload from disk) — not an edit.</summary>
    public void Load(string text)
    {
        _loading = true;
        // The finally resets the flag even if a subscriber throws. A flag left set would stop
        // every later edit from pulsing Edited.
        try
        {
            Text = text;
            Baseline = text;
            Error = null;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>The buffer was parsed into the graph — it now represents the document.</summary>
    public void MarkApplied()
    {
        // After this, Text equals Baseline, so IsModified is false until the next edit.
        Baseline = Text;
        Error = null;
    }

    public void SetError(string error) => Error = error;

    public void Dispose() => _edited.Dispose();
}
