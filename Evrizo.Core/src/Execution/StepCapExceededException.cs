namespace Evrizo.Core.Execution;

/// <summary>A run started more activations than <see cref="ExecutionOptions.StepCap"/> allows.</summary>
public sealed class StepCapExceededException : Exception
{
    public StepCapExceededException(int cap)
        : base("Step cap of " + cap + " activations exceeded.")
    {
    }
}
