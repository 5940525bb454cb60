/*
 * Provides static file helpers: one turns any string into a usable file name, one sends a file to
 * the recycle bin, and one replaces a file's contents through a temporary file in the same folder.
 * The two I/O helpers catch exceptions from their file operations instead of passing them to the
 * caller. Each catch writes a plain-text report (time, entry-assembly version, OS, runtime,
 * message, stack trace) to a log under the local application data folder. The log's name depends
 * on the method and the exception type. The helpers share only the invalid-character array, and no
 * call order is required between them.
 */
using Microsoft.VisualBasic.FileIO;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;

namespace Spanner2
{
    public static class FileHelpers
    {
        // 1. Pre-compute invalid chars ONCE (Static Array)
        private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Returns the input unchanged when it has no invalid character, otherwise a copy of the
        /// same length with each invalid character swapped for replacementChar. For example, on
        /// Windows "a:b?.txt" becomes "a_b_.txt". replacementChar is appended as given, so it must
        /// itself be a valid file-name character for the result to be usable.
        /// </summary>
        public static string GetSafeFilename(string targetFilename, char replacementChar = '_')
        {
            // Null, empty or all-whitespace input gets a fixed placeholder name instead of an
            // empty one. A name that only has inner or edge spaces around real characters passes
            // through this check.
            if (string.IsNullOrWhiteSpace(targetFilename))
                return "Unknown_ID";

            // 2. Fast Check (O(n))
            // If the string has no bad characters, return it immediately. No allocation, no conversion.
            if (targetFilename.IndexOfAny(InvalidChars) == -1)
                return targetFilename;

            // 3. Slow Path: Only allocated if cleaning is actually needed
            // Pre-allocate capacity to prevent resizing overhead
            var stringBuilder = new StringBuilder(targetFilename.Length);

            // Walks every character once, keeping the original order so only the invalid positions
            // change.
            foreach (char v in targetFilename)
            {
                // Array.IndexOf is faster than LINQ .Contains
                if (Array.IndexOf(InvalidChars, v) >= 0)
                {
                    // The continue stops the invalid character from being appended after its
                    // replacement.
                    stringBuilder.Append(replacementChar);
                    continue;
                }

                stringBuilder.Append(v);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns false without attempting anything when the path is not an existing file; a
        /// directory path also gives false here. It returns true once the shell-backed delete
        /// returns without throwing. With UICancelOption.DoNothing, a user cancelling a shown error
        /// dialog does not raise an exception, so true is also returned in that case.
        /// </summary>
        public static bool DeleteToRecycleBin(string filePath)
        {
            if (!File.Exists(filePath)) return false;

            try
            {
                // Microsoft.VisualBasic.FileIO is a high-level .NET wrapper 
                // that calls the native Windows Shell API correctly.
                FileSystem.DeleteFile(
                    filePath,
                    UIOption.OnlyErrorDialogs,
                    RecycleOption.SendToRecycleBin,
                    UICancelOption.DoNothing);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision,
                };

                // The header block ends with an empty entry, which becomes a blank line separating
                // the environment details from the exception details.
                List<string> lines = new()
                {
                    "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString(),
                    "Spanner v" + string.Join(".", version.Select(vn => vn.ToString())),
                    "OSVersion: " + Environment.OSVersion.VersionString,
                    "FrameworkDescription: " + RuntimeInformation.FrameworkDescription,
                    string.Empty
                };

                // The message and stack-trace sections are added only when non-empty, so a report
                // can end right after the header.
                if (!string.IsNullOrEmpty(e.Message))
                {
                    lines.Add("exception.Message:");
                    lines.Add(e.Message);
                    lines.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    lines.Add("exception.StackTrace");
                    lines.Add(e.StackTrace);
                }

                // WriteAllText overwrites the file, so only the latest failure of this kind is
                // kept. The Spanner folder must already exist, because this call does not create
                // directories and any exception it raises leaves the catch block. The method
                // reports false to the caller.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\DeleteToRecycleBinUnauthorizedAccessException.log", string.Join("\r\n", lines));
                return false;
            }
            catch (IOException e)
            {
                // Same report as the block above, written to a separate log for I/O failures such
                // as a locked file. The catch order matters: UnauthorizedAccessException and
                // IOException must come before the general Exception catch.
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision,
                };

                List<string> lines = new()
                {
                    "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString(),
                    "Spanner v" + string.Join(".", version.Select(vn => vn.ToString())),
                    "OSVersion: " + Environment.OSVersion.VersionString,
                    "FrameworkDescription: " + RuntimeInformation.FrameworkDescription,
                    string.Empty
                };

                if (!string.IsNullOrEmpty(e.Message))
                {
                    lines.Add("exception.Message:");
                    lines.Add(e.Message);
                    lines.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    lines.Add("exception.StackTrace");
                    lines.Add(e.StackTrace);
                }

                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\DeleteToRecycleBinIOException.log", string.Join("\r\n", lines));
                return false;
            }
            catch (Exception e)
            {
                // Catches every other exception with the same report, so any delete failure ends
                // in a false return once the log is written.
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision,
                };

                List<string> lines = new()
                {
                    "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString(),
                    "Spanner v" + string.Join(".", version.Select(vn => vn.ToString())),
                    "OSVersion: " + Environment.OSVersion.VersionString,
                    "FrameworkDescription: " + RuntimeInformation.FrameworkDescription,
                    string.Empty
                };

                if (!string.IsNullOrEmpty(e.Message))
                {
                    lines.Add("exception.Message:");
                    lines.Add(e.Message);
                    lines.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    lines.Add("exception.StackTrace");
                    lines.Add(e.StackTrace);
                }

                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\DeleteToRecycleBinException.log", string.Join("\r\n", lines));
                return false;
            }
        }

        /// <summary>
        /// Writes all lines to a temporary file and then performs an atomic replacement of the target.
        /// </summary>
        public static void WriteAllLinesAtomic(string destinationPath, IEnumerable<string> contents)
        {
            // Returns silently, writing nothing, when the destination has no directory part or
            // that directory does not exist. For example, a bare "data.txt" gives an empty
            // directory, so the caller gets no sign that the write was skipped.
            string directory = Path.GetDirectoryName(destinationPath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            // The temporary file sits in the destination's own folder so that Replace and Move
            // stay on one volume. The leading dot and the 32-hex-digit GUID give it a unique name
            // next to the target.
            string tempPath = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");

            try
            {
                // 1. Write data to the temporary location
                File.WriteAllLines(tempPath, contents);

                // 2. Perform the atomic swap
                if (File.Exists(destinationPath))
                {
                    // Swaps the temporary file in for the existing one, and a null backup path
                    // means no backup copy is kept. ignoreMetadataErrors lets the swap go ahead
                    // when attributes or access rules cannot be merged. After success the
                    // temporary file no longer exists.
                    File.Replace(tempPath, destinationPath, null, ignoreMetadataErrors: true);
                }
                else
                {
                    // With no existing target, a move is used, since Replace needs an existing
                    // destination. overwrite: true covers a file appearing between the Exists
                    // check and this call.
                    File.Move(tempPath, destinationPath, overwrite: true);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // Failures are logged, not rethrown, and the method returns void, so the caller
                // cannot tell a failed write from a successful one. Each exception type writes its
                // own log file name.
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision,
                };

                List<string> lines = new()
                {
                    "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString(),
                    "Spanner v" + string.Join(".", version.Select(vn => vn.ToString())),
                    "OSVersion: " + Environment.OSVersion.VersionString,
                    "FrameworkDescription: " + RuntimeInformation.FrameworkDescription,
                    string.Empty
                };

                if (!string.IsNullOrEmpty(e.Message))
                {
                    lines.Add("exception.Message:");
                    lines.Add(e.Message);
                    lines.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    lines.Add("exception.StackTrace");
                    lines.Add(e.StackTrace);
                }

                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\AtomicReplaceUnauthorizedAccessException.log", string.Join("\r\n", lines));
            }
            catch (IOException e)
            {
                // I/O failures, for example a target locked by another process during the swap,
                // are logged here.
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision,
                };

                List<string> lines = new()
                {
                    "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString(),
                    "Spanner v" + string.Join(".", version.Select(vn => vn.ToString())),
                    "OSVersion: " + Environment.OSVersion.VersionString,
                    "FrameworkDescription: " + RuntimeInformation.FrameworkDescription,
                    string.Empty
                };

                if (!string.IsNullOrEmpty(e.Message))
                {
                    lines.Add("exception.Message:");
                    lines.Add(e.Message);
                    lines.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    lines.Add("exception.StackTrace");
                    lines.Add(e.StackTrace);
                }

                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\AtomicReplaceIOException.log", string.Join("\r\n", lines));
            }
            catch (Exception e)
            {
                // Any remaining exception type ends here with the same report format.
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision,
                };

                List<string> lines = new()
                {
                    "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString(),
                    "Spanner v" + string.Join(".", version.Select(vn => vn.ToString())),
                    "OSVersion: " + Environment.OSVersion.VersionString,
                    "FrameworkDescription: " + RuntimeInformation.FrameworkDescription,
                    string.Empty
                };

                if (!string.IsNullOrEmpty(e.Message))
                {
                    lines.Add("exception.Message:");
                    lines.Add(e.Message);
                    lines.Add(string.Empty);
                }

                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    lines.Add("exception.StackTrace");
                    lines.Add(e.StackTrace);
                }

                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\AtomicReplaceException.log", string.Join("\r\n", lines));
            }
            finally
            {
                // 3. Cleanup: Ensure the small temporary file is removed if something went wrong
                if (File.Exists(tempPath))
                {
                    // The finally block also runs after success, but then the temporary file is
                    // already gone, so a leftover exists only after a failure. Delete errors are
                    // swallowed so that cleanup cannot throw from the finally block after the
                    // failure has been logged.
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }
    }
}
