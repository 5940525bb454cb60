using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Spanner2
{
    public static class AppEnvironment
    {
        // Constants returned by the Windows API
        private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        // Import the native Windows function
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, nint packageFullName);

        /// <summary>
        /// Null until the first read; after that the cached answer is returned and the native call
        /// is never repeated.
        /// </summary>
        private static bool? _isMsix = null;

        /// <summary>
        /// Determines if the application is currently running as a packaged MSIX app.
        /// </summary>
        public static bool IsRunningAsMsix
        {
            get
            {
                if (_isMsix.HasValue)
                    return _isMsix.Value;

                int length = 0;
                // A zero length with no buffer only asks for the status. Any result other than
                // 15700 counts as packaged, including the buffer-too-small error a packaged
                // process gets here.
                int result = GetCurrentPackageFullName(ref length, IntPtr.Zero);

                // If result is ERROR_NO_PACKAGE (15700), we are running natively (Win32)
                _isMsix = result != APPMODEL_ERROR_NO_PACKAGE;
                return _isMsix.Value;
            }
        }

        /// <summary>
        /// Resolves the correct path for the MCP bridge executable 
        /// dynamically depending on packaging context.
        /// </summary>
        public static string GetMcpBridgeExecutablePath()
        {
            // The two branches point at different file names: the alias under WindowsApps, or
            // Spanner.McpBridge.exe beside the app.
            if (IsRunningAsMsix)
            {
                // The un-versioned Microsoft Store App Execution Alias
                // C:\Users\<User>\AppData\Local\Microsoft\WindowsApps\spanner-mcp.exe
                string appExecAlias = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "WindowsApps", "spanner-mcp.exe");

                return appExecAlias;
            }

            // Running via Source/Standard folder route.
            // Use the directly placed file in the application root.
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spanner.McpBridge.exe");

            return localPath;
        }
    }
}
