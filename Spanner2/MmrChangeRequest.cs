namespace Spanner2
{
    /// <summary>
    /// One edit of a multi-planogram link group as it was sent to the server (/changemmr): the
    /// command (Insert, Delete, Up, Down, DeleteAll, Password, or the name of the link property
    /// that changed), the planogram code or new value, the link code and the index it applies at.
    /// </summary>
    public class MmrChangeRequest
    {
        public string cmd;
        public string code;
        public string link;
        public int index;
        public VRPlanograms window;

        public bool IsTargetLink(VRPlanograms.MultiMixedLinkObj linkObj) => linkObj != null && linkObj.LinkCode == (link ?? string.Empty);

        public bool IsTargetPlanogram(StringStringObj planogram) => planogram != null && planogram.String2 == code;
    }
}
