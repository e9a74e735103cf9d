/*
 * Stage turns a build directory into an immutable copy under versions, named by a content hash,
 * and then removes older versions. Stage holds bundle.lock while it either reuses a directory that
 * is already a version or calls Prepare. Prepare skips copying when the cached manifest matches
 * the current inventory. Otherwise it copies every file into a hidden staging directory while
 * hashing it, and rejects the result if the build changed meanwhile. Prune runs last under
 * connect.lock and keeps any version still in use.
 */
using System.IO;
using System.Security.Cryptography;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Stages a live build directory as a content-hashed version under ADE's root.</summary>
static class Bundle
{
	/// <summary>
	/// Name is relative to the build directory, and Modified holds LastWriteTimeUtc ticks, so any
	/// size or timestamp change breaks equality with the cache.
	/// </summary>
	sealed record SourceFile(string Name, long Size, long Modified);

	sealed record Manifest(string Source, string Version, SourceFile[] Files);

	public static string Stage(string directory, AdePaths paths, CancellationToken ct = default)
	{
		// A trailing separator would make GetDirectoryName return the directory itself and would
		// break the comparisons with versions and with manifest.Source.
		directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
		string versions = Path.Combine(paths.Root, "versions");
		// The lock covers both Prepare and Prune, so two concurrent Stage calls cannot build or
		// prune versions at the same time.
		using var _ = LocalEndpoint.Own(Path.Combine(paths.Root, "bundle.lock"));
		Directory.CreateDirectory(versions);
		if (File.GetAttributes(versions).HasFlag(FileAttributes.ReparsePoint))
			throw new IOException(AdeText.Get("InvalidVersionsDirectory"));

		// For example, root/versions/0A1B… with 24 hex characters is already staged and is
		// returned without copying.
		string staged = AdePaths.PathComparer.Equals(Path.GetDirectoryName(directory), versions) && IsVersion(Path.GetFileName(directory))
			? directory : Prepare(directory, versions, paths.Root, ct);

		Prune(paths, staged);
		return staged;
	}

	static string Prepare(string directory, string versions, string root, CancellationToken ct)
	{
		string cache = Path.Combine(root, "bundle-cache.json");
		var files = Inventory(directory, root);

		// A cache hit needs the same source and an identical sorted inventory, and the version
		// directory must still exist and not be a link.
		var manifest = AtomicJsonFile.TryRead<Manifest>(cache);
		if (manifest is { Version: { Length: 24 } version, Files: not null } && IsVersion(manifest.Version) &&
			AdePaths.PathComparer.Equals(directory, manifest.Source) && files.SequenceEqual(manifest.Files))
		{
			string candidate = Path.Combine(versions, version);
			if (Directory.Exists(candidate) && !File.GetAttributes(candidate).HasFlag(FileAttributes.ReparsePoint))
				return candidate;
		}

		long available = new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace;
		{
			// The whole tree's size is compared with free space before copying starts, so a build
			// that cannot fit fails before anything is written.
			if (files.Sum(file => file.Size) >= available)
				throw new IOException(AdeText.Get("NotEnoughDiskSpaceToCopy"));
		}

		// The dot-prefixed name is never 24 hex characters, so IsVersion rejects it and Prune
		// leaves a staging directory alone.
		string staging = Directory.CreateDirectory(Path.Combine(versions, ".stage-" + Guid.NewGuid().ToString("N"))).FullName;
		try
		{
			using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			byte[] buffer = new byte[128 * 1024];

			foreach (var file in files)
			{
				ct.ThrowIfCancellationRequested();
				string sourcePath = Path.Combine(directory, file.Name), copy = Path.Combine(staging, file.Name);
				Directory.CreateDirectory(Path.GetDirectoryName(copy)!);

				// The NUL-terminated name is hashed before each file's own digest, so renaming a
				// file changes the version even if its bytes stay the same.
				hash.AppendData(System.Text.Encoding.UTF8.GetBytes(file.Name + "\0"));

				// Copy and hash in the one read pass this file gets.
				hash.AppendData(Copy(sourcePath, copy, buffer, ct));

				if (!OperatingSystem.IsWindows())
					File.SetUnixFileMode(copy, File.GetUnixFileMode(sourcePath));
			}

			// Any difference between the inventory and the copy would make the cache name point at a
			// tree whose content no longer matches it.
			if (!Inventory(directory, root).SequenceEqual(files))
				throw new IOException(AdeText.Get("TheBuildChangedDuringPreparation"));

			// The first 12 bytes of the digest give 24 hex characters. If that version already
			// exists, the finally block discards the identical staging copy.
			string versionName = Convert.ToHexString(hash.GetHashAndReset())[..24];
			string destination = Path.Combine(versions, versionName);
			if (!Directory.Exists(destination))
				Directory.Move(staging, destination);

			AtomicJsonFile.Write(cache, new Manifest(directory, versionName, files));
			return destination;
		}
		finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
	}


	// Skips the state directory, reparse points and .pdb files.
	static SourceFile[] Inventory(string directory, string state)
	{
		var files = new List<SourceFile>();
		void Visit(DirectoryInfo folder)
		{
			foreach (var entry in folder.EnumerateFileSystemInfos())
			{
				if (entry is DirectoryInfo sub)
				{
					// Skipping the state directory keeps ADE's own root out of the inventory when
					// it lies inside the build directory.
					if (!AdePaths.PathComparer.Equals(sub.FullName, state) && !sub.Attributes.HasFlag(FileAttributes.ReparsePoint))
						Visit(sub);
				}
				else if (entry is FileInfo file && !file.Extension.Equals(".pdb", StringComparison.OrdinalIgnoreCase))
					files.Add(new(Path.GetRelativePath(directory, file.FullName), file.Length, file.LastWriteTimeUtc.Ticks));
			}
		}

		Visit(new DirectoryInfo(directory));

		// Ordinal name order fixes the hashing order and makes SequenceEqual comparisons
		// independent of enumeration order.
		return SortedSnapshot.By(files, file => file.Name, StringComparer.Ordinal);
	}

	static byte[] Copy(string source, string copy, byte[] buffer, CancellationToken ct)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		using var source_stream = File.OpenRead(source);
		using var copy_stream = File.Create(copy);

		int n;
		while ((n = source_stream.Read(buffer)) > 0)
		{
			ct.ThrowIfCancellationRequested();
			copy_stream.Write(buffer, 0, n);
			hash.AppendData(buffer, 0, n);
		}

		// This is the per-file SHA-256 digest, which Prepare folds into the version hash.
		return hash.GetHashAndReset();
	}

	static bool IsVersion(string name)
		=> name.Length == 24 && name.All(Uri.IsHexDigit);

	internal static void Prune(AdePaths paths, string? current)
	{
		try
		{
			using var _ = LocalEndpoint.Own(Path.Combine(paths.Root, "connect.lock"));
			var live = HostInstance.Find(paths.Root);
			if (live is null)
			{
				// A Host that is still starting keeps every version.
				if (StartingLease.IsLive(Path.Combine(paths.Root, "starting.json"), new SystemProcessLiveness(), TimeProvider.System))
					return;
				// No Host is accepting control; briefly taking its endpoint confirms none holds it.
				using var __ = LocalEndpoint.Own(Path.Combine(paths.Root, "host.lock"));
			}

			// A version is kept if its name appears anywhere in the registration text, compared
			// case-insensitively.
			string registration = Autostart.Registration(paths);
			var versions = new DirectoryInfo(Path.Combine(paths.Root, "versions"));
			foreach (var old in versions.EnumerateDirectories())
				if (IsVersion(old.Name) && !old.Attributes.HasFlag(FileAttributes.ReparsePoint) && !AdePaths.PathComparer.Equals(old.FullName, current))
				{
					// Keep the running Host's directory and any directory an autostart registration still names.
					if (AdePaths.PathComparer.Equals(old.FullName, Path.GetDirectoryName(Path.GetDirectoryName(live?.Executable))) ||
						registration.Contains(old.Name, StringComparison.OrdinalIgnoreCase))
						continue;

					// A failed delete is ignored; the directory is simply retried on a later
					// prune.
					try { old.Delete(true); }
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
				}
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}
}
