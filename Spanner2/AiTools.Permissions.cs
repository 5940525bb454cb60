using System;

#nullable disable warnings

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Represents a discrete permission that can be granted to the AI assistant.
        /// </summary>
        public enum AiPermission
        {
            /// <summary>
            /// Allows the AI to read settings.
            /// </summary>
            ReadSettings,

            /// <summary>
            /// Allows the AI to write or update settings.
            /// </summary>
            WriteSettings,

            /// <summary>
            /// Allows the AI to delete settings.
            /// </summary>
            DeleteSettings,

            /// <summary>
            /// Allows the AI to read files accessible on the local machine.
            /// </summary>
            ReadFiles,

            /// <summary>
            /// Allows the AI to create, modify, or overwrite files accessible on the local machine.
            /// </summary>
            WriteFiles,

            /// <summary>
            /// Allows the AI to delete files or folders accessible on the local machine.
            /// </summary>
            DeleteFiles,

            /// <summary>
            /// Allows the AI to search local subdirectories for files.
            /// </summary>
            SearchLocalDirectories,

            /// <summary>
            /// Allows the AI to search network-drive or UNC directories for files.
            /// </summary>
            SearchNetworkDirectories,

            /// <summary>
            /// Allows the AI to perform web searches.
            /// </summary>
            WebSearch
        }

        /// <summary>
        /// Callback shape for the Win32 EnumThreadWindows call, invoked once per top-level window
        /// of the thread. Return true to continue listing and false to stop early. The parameters
        /// are nint so handles keep their native width in both 32-bit and 64-bit processes. lParam
        /// carries back whatever value the caller passed in. Any delegate instance handed to native
        /// code must stay referenced until the call returns.
        /// </summary>
        private delegate bool EnumThreadWindowsProc(nint hWnd, nint lParam);
    }
}
