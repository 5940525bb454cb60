namespace Spanner2
{
    public partial class DocumentObj
    {
        /// <summary>
        /// Counts edits of the substitution data, so that substitution measures worked out before
        /// an edit are seen to be stale (RangeSignature compares it).
        /// </summary>
        public long substitutionDataVersion;

        /// <summary>Set while a refresh of the substitutes highlight waits on the dispatcher.</summary>
        public bool substitutionHighlightQueued;
    }
}
