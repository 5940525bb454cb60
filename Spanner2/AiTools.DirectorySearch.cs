using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace Spanner2
{
    public static partial class AiTools
    {
	// Lists the files and subfolders in a directory.
	public static string SearchDirectory(JsonElement arguments)
        {
	    // Argument parsing, path checks and listing sit in one try, so any failure comes back as a
	    // message to the agent rather than an exception.
	    try
            {
		var options = new JsonSerializerOptions {
			PropertyNameCaseInsensitive = true };
		var input = JsonSerializer.Deserialize<AiDataTransferModels.
			SearchDirectoryRequest>(arguments, options);

		string folder = SpannerFunctions.FilePathSubstitutions(input?.
				Folder?.Trim());
		// A trailing * lists all subfolders too, a trailing ? one level
		// of them; Subfolders: true goes all the way.
		int depth = input?.Subfolders == true || folder.EndsWith('*') ?
				int.MaxValue :
				folder.EndsWith('?') ? 1 : 0;
		// The * or ? is stripped before the trailing separator, so "C:\Images\*" becomes
		// "C:\Images" with unlimited depth.
		folder = Path.TrimEndingDirectorySeparator(folder.TrimEnd('*', '?'));
		if (folder.Length == 0 || !Path.IsPathFullyQualified(folder))
			return "Give a full folder path, e.g. C:\\Images or " +
					"\\\\server\\share\\Images.";
		if (input.Pattern?.IndexOfAny(['\\', '/', ':']) >= 0)
			return "Pattern is for file names only, e.g. '5000112*'; " +
					"put the folder in Folder.";

		string permissionRefusal = AiPermissionRefusal(
				IsNetworkFolder(folder, out string networkWhy) ?
				AiPermission.SearchNetworkDirectories : AiPermission.SearchLocalDirectories,
				networkWhy);
		if (permissionRefusal != null)
			return permissionRefusal;

		string pattern = string.IsNullOrWhiteSpace(input.Pattern) ?
				"*" : input.Pattern.Trim();
		// Count up to 101 only, so a huge folder doesn't hold the agent
		// loop up.
		var (matches, folders, timedOut) = ListFolderWithTimeout(
				folder, pattern, depth, 100,
				FileAttributes.Hidden | FileAttributes.System);
		// These durations must match the waits in ListFolderWithTimeout.
		if (timedOut) return $"Timed out after {(depth > 0 ? 15 : 5)}s listing " +
				$"{folder}: it may be on a slow or unavailable network drive, " +
				"or OneDrive may be busy.";
		if (matches == null) return "Folder not found or not reachable: " + folder;

		// ListFolderWithTimeout stops one past the limit, so 101 matches means there were more
		// than 100.
		bool over = matches.Count > 100;
		var lines = new List<string> {
			$"{folder}{(depth > 0 ? " and subfolders" : string.Empty)}: " +
			$"{(over ? $"over {100}" : matches.Count.ToString())} " +
			$"{(matches.Count == 1 ? "file" : "files")}" +
			$"{(pattern == "*" ? string.Empty : " matching '" + pattern + "'")}" +
			$"{(over ? $", first {100} shown; narrow with Pattern" : string.Empty)}"
		};
		if (matches.Count > 0)
		{
			lines.Add("Name\tKB\tModified");
			// Names are relative to the folder, so files found in subfolders show their subpath.
			// Sizes are rounded up to whole KB: 1 byte shows as 1 and 0 bytes as 0.
			lines.AddRange(matches.Take(100).Select(f =>
				$"{Path.GetRelativePath(folder, f.FullName)}\t" +
				$"{Math.Ceiling(f.Length / 1024.0)}\t" +
				$"{f.LastWriteTime:yyyy-MM-dd HH:mm}"));
		}
		if (folders.Count > 0)
			lines.Add("Subfolders: " + string.Join(", ",
				folders.Take(20)) + (folders.Count > 20 ? ", ..." : string.Empty));
		return string.Join("\n", lines);
            }
	    catch (AggregateException e)
            {
		return "Couldn't list the folder: " + e.InnerException?.Message;
            }
	    catch (Exception e)
            {
		return e.Message;
            }
	}

	// Whether searching a folder counts as searching a network folder: a UNC
	// path, a network drive or one of unknown type, a link to a network
	// folder, a synced SharePoint library (the user's own OneDrive or My Site
	// library doesn't count), or a folder synced by another cloud provider.
	// why says which, where it isn't plain; anything that fails counts.
	private static bool IsNetworkFolder(string folder, out string why, int links = 0)
	{
		why = null;
		// UNC paths in either slash style count as network without any file system access.
		if (folder.StartsWith(@"\\") || folder.StartsWith("//"))
			return true;

		try
		{
			folder = Path.GetFullPath(folder);
			DriveType drive = new DriveInfo(Path.GetPathRoot(folder)).DriveType;
			// A network drive counts, and so does one whose type is unknown.
			if (drive == DriveType.Unknown || drive == DriveType.Network)
				return true;

			// A linked folder, a symlink or junction, counts as whatever it
			// points to; past 8 links deep it counts as a network folder.
			string linked = LinkedPath(folder);
			if (linked != null)
			{
				// A link counts as local only when its target is local. At 8 levels deep the
				// target isn't followed further, which stops link cycles. When the target is a
				// network folder, the reason given here replaces the one from the inner call.
				if (links < 8 && !IsNetworkFolder(linked, out why, links + 1))
					return false;
				why = "searching a folder linked to " + linked +
						", which counts as a network folder";
				return true;
			}

			// The longest OneDrive mount point that covers this folder, and
			// its library type.
			string mountType = null;
			int mountLength = 0;
			using (var orgs = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
					@"Software\SyncEngines\Providers\OneDrive"))
				foreach (string org in orgs?.GetSubKeyNames() ?? [])
					using (var libraries = orgs.OpenSubKey(org))
					{
						string mount = Path.TrimEndingDirectorySeparator(
								libraries?.GetValue("MountPoint") as string ??
								string.Empty);
						// The longest matching mount wins, and a tie keeps the first one read. For
						// example, C:\Sync (7 chars) loses to C:\Sync\Lib (11 chars).
						if (mount.Length <= mountLength)
							continue;
						// Matching on mount + "\" keeps C:\Sync from claiming C:\SyncOther.
						if (!folder.Equals(mount,
								StringComparison.OrdinalIgnoreCase) &&
								!folder.StartsWith(mount + @"\",
								StringComparison.OrdinalIgnoreCase))
							continue;
						mountLength = mount.Length;
						mountType = libraries.GetValue("LibraryType") as string ??
								string.Empty;
					}
			// The user's own OneDrive or My Site library doesn't count.
			if (mountType != null)
			{
				if (mountType.Equals("mysite", StringComparison.OrdinalIgnoreCase) ||
						mountType.Equals("personal", StringComparison.OrdinalIgnoreCase))
				{
					why = null;
					return false;
				}
				why = "searching a synced SharePoint library, which counts " +
						"as a network folder";
				return true;
			}
			string provider = SyncProvider(folder);
			if (provider != null)
			{
				why = "searching a folder synced by " + provider +
						", which counts as a network folder";
				return true;
			}
			return false;
		}
		catch
		{
			// If the check fails, the folder counts as network, so the stricter permission
			// applies.
			why = null;
			return true;
		}
	}

	// The path a folder really is when it or a folder above it is a link (a
	// reparse point), with relative targets and \??\ prefixes resolved; null
	// when none is.
	private static string LinkedPath(string folder)
	{
		// This walks up to the root, and the nearest folder that is a link wins. A level that
		// throws is skipped.
		for (string dir = folder; dir != null; dir = Path.GetDirectoryName(dir))
		{
			try
			{
				var info = new DirectoryInfo(dir);
				if (!info.Exists || !info.Attributes.HasFlag(FileAttributes.ReparsePoint))
					continue;
				string target = info.LinkTarget;
				if (target == null)
					continue;
				// "\??\UNC\" is 8 characters, so \??\UNC\server\share becomes \\server\share.
				if (target.StartsWith(@"\??\UNC\"))
					target = @"\\" + target.Substring(8);
				else if (target.StartsWith(@"\??\"))
					target = target.Substring(4);
				// A relative target is resolved against the link's parent folder.
				target = Path.GetFullPath(target,
						Path.GetDirectoryName(dir) ?? dir);
				// The part of the folder being searched that hangs off the link.
				string below = Path.GetRelativePath(dir, folder);
				// For example, if C:\A links to D:\B, then C:\A\x\y resolves to D:\B\x\y.
				return below == "." ? target : Path.Combine(target, below);
			}
			catch
			{ }
		}
		return null;
	}

	// The name of the cloud sync provider whose sync root holds the folder
	// (or its nearest existing parent), read as a NUL-terminated string at
	// byte 28 of the sync root info; null when there's none or it can't be
	// read.
	private static string SyncProvider(string folder)
	{
		// A folder that doesn't exist yet is judged by its nearest existing parent.
		while (folder != null && !Directory.Exists(folder))
			folder = Path.GetDirectoryName(folder);
		if (folder == null)
			return null;
		try
		{
			var info = new byte[8192];
			int hr = CfGetSyncRootInfoByPath(folder, 1, info,
					(uint)info.Length, out _);
			if (hr == unchecked((int)0x800700EA))	// more data: it is a sync root
				return "a cloud sync app";
			if (hr != 0)
				return null;
			// 512 bytes from offset 28 is 256 UTF-16 characters, well inside the 8192-byte buffer.
			string name = Encoding.Unicode.GetString(
					info, 28, 512).Split('\0')[0].Trim();
			return name.Length > 0 ? name : "a cloud sync app";
		}
		catch
		{
			return null;
		}
	}

	// Enumerates a folder on a worker thread, so an unreachable network drive
	// doesn't hang the agent loop. It gives up after 5s, or 15s when listing
	// subfolders too. Without depth it also returns up to 21 subfolder names.
	private static (List<FileInfo> matches, List<string> folders, bool timedOut) ListFolderWithTimeout(
			string folder, string pattern, int depth, int maxFiles, FileAttributes skip)
	{
		// Cancellation is only checked between files. After a timeout the worker runs on until its
		// next file, and it is never awaited.
		var cancel = new CancellationTokenSource();
		var options = new EnumerationOptions {
			RecurseSubdirectories = depth > 0,
			MaxRecursionDepth = depth,
			IgnoreInaccessible = true,
			AttributesToSkip = skip
		};
		var work = Task.Run(() =>
		{
			var dir = new DirectoryInfo(folder);
			if (!dir.Exists)
				return (null as List<FileInfo>, null as List<string>);
			var matches = new List<FileInfo>();
			foreach (var file in dir.EnumerateFiles(pattern, options))
			{
				if (cancel.IsCancellationRequested)
					break;
				// Stop one past maxFiles, so the overflow case can say so.
				if (matches.Count > maxFiles)
					break;
				matches.Add(file);
			}

			// Subfolders are listed only when not recursing. Taking 21 lets the caller show 20 and
			// add "...".
			var subfolders = depth <= 0 ?
					dir.EnumerateDirectories("*", new EnumerationOptions
					{
						IgnoreInaccessible = true,
						AttributesToSkip = skip
					}).Take(21).Select(d => d.Name).ToList() : new List<string>();
			return (matches, subfolders);
		});

		// If the worker throws, Wait or Result raise an AggregateException, which the callers
		// catch.
		if (!work.Wait(TimeSpan.FromSeconds(depth > 0 ? 15 : 5)))
		{
			cancel.Cancel();
			return (null, null, true);
		}
		return (work.Result.Item1, work.Result.Item2, false);
	}

	[RequiresSettingsRead]
	// Why the image search does or doesn't find the given products' image
	// files: for each product and each image search method, the code it
	// searches by, the files in the method's folder named like it and the
	// face each gives, then the faces found and those loaded now.
	public static string DiagnoseProductImages(JsonElement arguments)
	{
		try
		{
			var doc = AiDataTransferModels.SpannerApp.SelectedDocument;
			if (doc == null)
				return "No open documents";

			var options = new JsonSerializerOptions {
				PropertyNameCaseInsensitive = true };
			var input = JsonSerializer.Deserialize<AiDataTransferModels.
					DiagnoseProductImagesRequest>(arguments, options);
			// Blank IDs are dropped, duplicates are removed ignoring case, and at most 20 are
			// checked.
			var ids = (input?.ProductIDs ?? new List<string>()).
					Where(id => !string.IsNullOrWhiteSpace(id)).
					Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
			if (ids.Count == 0)
				return "No ProductIDs supplied";

			var methods = AiDataTransferModels.SpannerApp.ImageSearchMethods?.ToList() ??
					new List<ImageSearchMethodObj>();
			var lines = new List<string> {
				$"{methods.Count} image search " +
				$"{(methods.Count == 1 ? "method" : "methods")}, tried in order; " +
				"an earlier method's file wins for the same face." +
				(Properties.Settings.Default.AutoImageLoad > 0 ? string.Empty :
				" The 'auto image load' setting is off, so the " +
				"document image search finds files but doesn't load them.")
			};

			// Each method's folder and its files, listed once so each
			// product below is only matched against them.
			var listed = new List<(ImageSearchMethodObj method, string folder,
					List<FileInfo> files, string problem)>();
			// Refusals go in a set, so each distinct message is reported once, at the end.
			var deniedMaximum = new HashSet<string>();
			foreach (var method in methods)
			{
				string folder = method.ParsedFolder ?? string.Empty;
				// A trailing * or ? lists subfolders too, as in
				// SearchDirectory.
				int depth = folder.EndsWith('*') ? int.MaxValue :
						folder.EndsWith('?') ? 1 : 0;
				folder = Path.TrimEndingDirectorySeparator(folder.TrimEnd('*', '?'));
				string problem = null;
				List<FileInfo> files = null;
				if (folder.Length == 0 || !Path.IsPathFullyQualified(folder))
					problem = "the folder isn't a full path";
				else
				{
					string permissionRefusal = AiPermissionRefusal(
							IsNetworkFolder(folder, out string networkWhy) ?
							AiPermission.SearchNetworkDirectories : AiPermission.SearchLocalDirectories,
							networkWhy);
					if (permissionRefusal != null)
					{
						deniedMaximum.Add(permissionRefusal);
						problem = "folder not checked (directory search permission is off)";
					}
					else
					{
						try
						{
							var (listedFiles, _, listTimeout) = ListFolderWithTimeout(folder,
									"*", depth, 200000,
									FileAttributes.None);
							if (listTimeout)
								problem = $"listing the folder timed out after " +
										$"{(depth > 0 ? 15 : 5)}s";
							else if (listedFiles == null)
								problem = "folder not found or not reachable";
							else
								files = listedFiles;
						}
						catch (AggregateException e)
						{
							problem = "couldn't list the folder: " + e.InnerException?.Message;
						}
					}
				}
				listed.Add((method, folder, files, problem));
			}

			foreach (var id in ids)
			{
				// The ID match ignores case, so the product's own ID is what gets printed.
				var product = doc.Products.FirstOrDefault(pr =>
						string.Equals(pr.ID, id, StringComparison.OrdinalIgnoreCase));
				if (product == null)
				{
					lines.Add(id + ": not in the selected document");
					continue;
				}

				lines.Add($"{product.ID} '{product.Name}' UPC {product.UPC}" +
						(product.Positions.Count == 0 ? " (not on a " +
						"planogram, so loading images for positions only skips it)" : string.Empty) + ":");
				if (product.ImageOverride.Length > 0)
					lines.Add(" Image override: " + product.ImageOverride);

				// Which method found each face, the image search's rule that
				// an earlier method's file wins for a face already loaded.
				var found = new Dictionary<string, int>();
				// Methods must be searched in index order: found records the first method to give
				// each face, and later methods are judged against it.
				string search(int index)
				{
					var (method, folder, files, problem) = listed[index];
					string code = product.ImageMatchCode(method) ?? string.Empty;
					string label = $" {index + 1}. {method.FileKey} '{code}' in " +
							$"{method.ParsedFolder} ({method.Orientation})";
					if (code.Length == 0)
						return label + ": the product has no value, so this method " +
								"can't find an image";
					if (problem != null)
						return label + ": " + problem;

					// For a UPC method on the product's own UPC, a 13-digit
					// code with five leading zeros is also tried without
					// them, and an 8-digit one with five zeros added.
					var codes = new List<string> { code.ToLower() };
					if (method.FileKey == "UPC" && code == product.UPC)
					{
						// For example, "0000012345678" is also tried as "12345678", and "12345678"
						// also as "0000012345678".
						if (code.Length == 13 && code.StartsWith("00000"))
							codes.Add(code.Substring(5).ToLower());
						else if (code.Length == 8)
							codes.Add("00000" + code.ToLower());
					}
					// This is a prefix match, so "123" also picks up "1234.jpg".
					// ProcessImageFilePath decides whether the file really names this code.
					var matching = files.Where(f => codes.Any(c =>
							f.Name.StartsWith(c, StringComparison.OrdinalIgnoreCase))).ToList();
					if (matching.Count == 0)
						return label + ": no files named like it";
					var parts = new List<string> { label + ":" };
					foreach (var file in matching.Take(20))
					{
						var (fileName, _, side, imageName) = doc.ProcessImageFilePath(file.FullName, method);
						string fileLine = "   " + Path.GetRelativePath(folder, file.FullName) + ": ";
						if (!codes.Contains(fileName))
							fileLine += "not used, its name reads as '" + fileName + "'";
						else if (side is < 1 or > 6)
							fileLine += "not used, read as side " + side;
						else
						{
							// The face key is the image name followed by the side number.
							string key = imageName + side;
							fileLine += FaceName(key);
							if (found.TryGetValue(key, out int first))
								fileLine += first == index ?
										" (another file here gives this face too)" :
										$" (method {first + 1} already found this face)";
							else
								found[key] = index;
							if (!IsImageFileName(file.Name))
								fileLine += " (not an image file type, so it may not load)";
						}
						parts.Add(fileLine);
					}
					if (matching.Count > 20)
						parts.Add($"   ...and {matching.Count - 20} more");
					return string.Join("\n", parts);
				}

				for (int index = 0; index < listed.Count; index++)
					lines.Add(search(index));

				List<string> loaded;
				try
				{
					// Reading the loaded images can throw; that is reported as none loaded rather
					// than failing the whole diagnosis.
					loaded = product.Images?.Keys.ToList() ?? new List<string>();
				}
				catch
				{
					loaded = new List<string>();
				}
				// Found collects faces across all methods for this product, while Loaded reflects
				// what the product holds now.
				lines.Add($" Found: {(found.Count == 0 ? "none" : string.Join(", ", found.Keys.Select(FaceName)))}. " +
						$"Loaded now: {(loaded.Count == 0 ? "none" : string.Join(", ", loaded.Select(FaceName)))}.");
			}

			foreach (string problem in deniedMaximum)
				lines.Add(problem);
			return string.Join("\n", lines);
		}
		catch (Exception e)
		{
			return e.Message;
		}
	}
    }
}
