using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public static class DesktopEntry
{
    // True when this process claimed the instance; otherwise the project is forwarded to the running
    // instance and false is returned.
	public static bool ShouldStart(IDesktopInstance instance, string project)
	{
		// A process that wins the claim keeps the project and forwards nothing.
		if (instance.Claim())
			return true;

		instance.Forward(project);
		return false;
	}
}
