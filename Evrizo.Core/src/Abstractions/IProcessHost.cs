namespace Evrizo.Core.Abstractions;

/// <summary>Starts long-lived programs whose whole process tree can later be ended.</summary>
public interface IProcessHost
{
    /// <summary>
    /// Starts the program suspended; it runs once <see cref="IProcessHandle.Resume"/> is called,
    /// after its scope has been registered. Throws <see cref="ProcessStartException"/>.
    /// </summary>
    IProcessHandle StartSuspended(ProcessRequest request);
}
