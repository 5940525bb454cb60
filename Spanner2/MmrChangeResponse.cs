using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// A link group edit that the server accepted, applied to the window's own copy: the link it
    /// changes and, for planogram edits, that planogram's entry (code in String2, description in
    /// String1).
    /// </summary>
    public class MmrChangeResponse
    {
        public MmrChangeRequest request;
        public VRPlanograms.MultiMixedLinkObj linkObj;
        public StringStringObj pln;

        public void ApplyChange()
        {
            if (request == null || linkObj == null) return;
            switch (request.cmd)
            {
                case "DeleteAll":
                    request.window?.MultiMixedLinks.Remove(linkObj);
                    break;
                case "Delete":
                    if (pln != null) linkObj.Planograms.Remove(pln);
                    break;
                case "Up":
                case "Down":
                    if (pln != null && request.index >= 0 && request.index < linkObj.Planograms.Count)
                    {
                        linkObj.Planograms.Move(linkObj.Planograms.IndexOf(pln), request.index);
                    }
                    break;
                case "Insert":
                    {
                        string description = request.window?.GLBs.FirstOrDefault(g => g.ID == request.code)?.Description ?? string.Empty;
                        int at = System.Math.Max(0, System.Math.Min(request.index, linkObj.Planograms.Count));
                        linkObj.Planograms.Insert(at, new StringStringObj(description, request.code));
                        break;
                    }
                default:
                    {
                        // Password and the link's text properties take the new value as it was sent.
                        var property = typeof(VRPlanograms.MultiMixedLinkObj).GetProperty(request.cmd);
                        if (property != null && property.CanWrite && property.PropertyType == typeof(string))
                        {
                            property.SetValue(linkObj, request.code);
                        }
                        break;
                    }
            }
        }
    }
}
