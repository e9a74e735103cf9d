using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;

namespace Evrizo.App.Services;

/// <summary>
/// File-backed <see cref="IFlowFileService"/>.
/// No BOM is written, so project files are byte-stable across saves. The temp file
/// (<see cref="WriteNewAsync"/>) is a sibling of the target, so the final move is a
/// same-volume rename that never overwrites an existing file.
/// </summary>
public sealed class FlowFileService : IFlowFileService
{
	private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

	private readonly GraphSerializer _serializer;

	public FlowFileService(GraphSerializer serializer)
	{
		_serializer = serializer;
	}

	public async Task<FlowDocument> LoadAsync(string path, INodeDefinitionProvider registry)
	{
		string json = await File.ReadAllTextAsync(path, Utf8NoBom);
		return _serializer.Deserialize(json, registry);
	}

	public async Task SaveAsync(string path, FlowDocument document)
	{
		string json = _serializer.Serialize(document);
		await File.WriteAllTextAsync(path, json, Utf8NoBom);
	}

	public bool Exists(string path) => File.Exists(path);

	public async Task WriteNewAsync(string path, FlowDocument document)
	{
		byte[] bytes = Utf8NoBom.GetBytes(_serializer.Serialize(document));

		// A random suffix keeps simultaneous writes to one target from sharing a temp name.
		string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
		try
		{
			await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				await stream.WriteAsync(bytes);
			// With overwrite false the move throws if the target already exists; the catch below
			// then removes the temp file.
			File.Move(temp, path, overwrite: false);
		}
		catch
		{
			// Cleanup errors are swallowed so the original exception, not a delete failure,
			// reaches the caller.
			if (File.Exists(temp))
				try { File.Delete(temp); } catch { }
			throw;
		}
	}
}
