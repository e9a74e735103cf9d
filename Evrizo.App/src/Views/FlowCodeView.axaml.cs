/*
 * Shows a flow's serialized text in a highlighted editor, kept in two-way sync with
 * FlowCodeViewModel.Text. Each data context change drops the old wiring, picks a JSON or YAML
 * grammar from Format, and hooks up editor-to-model and model-to-editor updates. The shared
 * _syncing flag stops each update from echoing back. Detaching from the visual tree disposes the
 * subscriptions and the highlighter.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using ReactiveUI;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;
using Evrizo.App.ViewModels;

namespace Evrizo.App.Views;

public partial class FlowCodeView : UserControl
{
    private readonly RegistryOptions _grammars = new(ThemeName.DarkPlus);
    private TextMate.Installation? _textMate;
    private IDisposable? _binding;
    private bool _syncing;

    public FlowCodeView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        DetachedFromVisualTree += (_, _) => Teardown();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // This disposes before the type check, so the old view model stops syncing even when the
        // new context is not a FlowCodeViewModel.
        _binding?.Dispose();
        _binding = null;

        if (DataContext is not FlowCodeViewModel code) return;

        // The installation is per-editor, so it is created once and reused.
        _textMate ??= TextMate.InstallTextMate(Editor, _grammars);
        _textMate.SetGrammar(_grammars.GetScopeByLanguageId(
            _grammars.GetLanguageByExtension(
                code.Format == Core.Serialization.FlowFormat.Json ? ".json" : ".yaml").Id));

        Editor.Text = code.Text;

        void EditorTextChanged(object? _, EventArgs __)
        {
            if (_syncing) return;
            _syncing = true;
            try { code.Text = Editor.Text; }
            finally { _syncing = false; }
        }

        Editor.TextChanged += EditorTextChanged;

        _binding = new CompositeDisposable(
            Disposable.Create(() => Editor.TextChanged -= EditorTextChanged),
            code.WhenAnyValue(c => c.Text).Subscribe(text =>
            {
                // WhenAnyValue replays the current Text on subscribe, and it equals what was set
                // on the editor above, so this check skips that redundant rewrite.
                if (_syncing || Editor.Text == text) return;
                _syncing = true;
                try { Editor.Text = text; }
                finally { _syncing = false; }
            }));
    }

    private void Teardown()
    {
        _binding?.Dispose();
        _binding = null;
        // Nulling the field makes the next data context install a fresh highlighter.
        _textMate?.Dispose();
        _textMate = null;
    }
}
