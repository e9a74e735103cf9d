namespace Evrizo.Ade;

/// <summary>The login registration that starts the desktop in the background.</summary>
public interface IAutostart
{
    void Set(bool enabled);
}
