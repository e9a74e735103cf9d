/*
 * Interface over a single unnamed secret blob that can be read, replaced or cleared.
 */
namespace Evrizo.Secrets;

public interface ILibSecretNative
{
    bool Available { get; }
    string? Lookup();
    void Store(string blob);
    void Clear();
}
