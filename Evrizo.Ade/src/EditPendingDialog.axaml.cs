using Avalonia.Controls;
using Avalonia.Interactivity;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

// Lets the student revise a message that's still waiting in the queue.
// Cancel is the common outcome, costing one click and no window juggling.
internal sealed partial class EditPendingDialog : Window
{
    public EditPendingDialog(PendingMessage message, Func<string, Task<CommandReply>> save)
    {
        this.save = save;
        InitializeComponent();
        DataContext = message;
        Editor.Text = message.Text;
        // A message left with no attachments has to say something to be
        // worth saving.
        void UpdateSaveButton() =>
            SaveButton.IsEnabled = message.Attachments.Length > 0 || !string.IsNullOrWhiteSpace(Editor.Text);
        Editor.TextChanged += (_, _) => UpdateSaveButton();
        UpdateSaveButton();
        Opened += (_, _) =>
        {
            Editor.Focus();
            // Caret goes to the end so typing continues the existing text.
            Editor.CaretIndex = message.Text.Length;
        };
    }

    private readonly Func<string, Task<CommandReply>> save;

    private void Cancel(object sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// Disabling the whole window blocks a second Save, Cancel and edits while the save is awaited,
    /// so the text sent is the text still shown.
    /// </summary>
    private async void Save(object sender, RoutedEventArgs args)
    {
        IsEnabled = false;
        // A null editor text is sent as empty rather than null.
        var reply = await save(Editor.Text ?? "");
        if (reply.Error is null)
        {
            Close();
            return;
        }
        // On error the dialog stays open with the typed text kept, and is re-enabled so the
        // student can retry or cancel.
        ErrorText.Text = reply.Error;
        ErrorText.IsVisible = true;
        IsEnabled = true;
    }
}
