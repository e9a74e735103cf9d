/*
 * Drives a preparation screen around a caller-supplied prepare delegate. Run shows the loading
 * status and awaits the delegate. On failure it logs the exception type, shows the localized
 * failure text followed by the error message, and sets Failed. Retry reruns the same Run, which
 * resets both properties first. Finished fires after every attempt, whether it succeeded or
 * failed.
 */
using ReactiveUI;
using Serilog;

namespace Evrizo.Ade;

public sealed class PreparationViewModel : ReactiveObject
{
    private static string LoadingStatus => Shared.Ade.AdeText.Get("LoadingWorkspace");

    public string Status
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = LoadingStatus;

    public bool Failed
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    private readonly ILogger log;
    private readonly Func<Task> prepare;

    public PreparationViewModel(ILogger log, Task<bool> motionAllowed, Func<Task> prepare)
    {
        this.log = log;
        this.prepare = prepare;
        MotionAllowed = motionAllowed;
        Retry = ReactiveCommand.CreateFromTask(Run);
    }

    public event Action? Finished;

    public Task<bool> MotionAllowed { get; }
    public ReactiveCommand<Unit, Unit> Retry { get; }

    public async Task Run()
    {
        Failed = false;
        Status = LoadingStatus;
        try
        {
            await prepare().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            // Only the exception type goes to the log; the message appears in Status but is not
            // logged.
            log.Error("ADE desktop preparation failed ({ErrorType})", error.GetType().FullName!);
            Status = Shared.Ade.AdeText.Get("PrepareBuildFailed") + error.Message;
            Failed = true;
        }
        finally
        {
            Finished?.Invoke();
        }
    }
}
