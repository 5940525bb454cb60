namespace Spanner2 {
    public partial class AppObj {
        /// <summary>
        /// Decodes an activation code against an installation code (the manage licences window).
        /// Part of the licence stand-in: the key scheme isn't part of this code, so no code decodes
        /// and this gives null, as LKC(string) does.
        /// </summary>
        public int[] LKC(string activationCode, string installationCode) => null;
    }
}
