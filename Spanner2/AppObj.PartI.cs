using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Spanner2 {
    // Members the settings editor and licence views call on the app (part I).
    public partial class AppObj {
        /// <summary>
        /// Decodes an activation code against an installation code (the manage licences window).
        /// Part of the licence stand-in: the key scheme isn't part of this code, so no code decodes
        /// and this gives null, as LKC(string) does.
        /// </summary>
        public int[] LKC(string activationCode, string installationCode) => null;
    }
}
