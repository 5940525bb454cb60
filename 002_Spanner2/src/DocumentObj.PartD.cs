using System.Collections.Generic;
using System.Linq;

namespace Spanner2 {
    // "Change a product everywhere" for the document (part D).
    public partial class DocumentObj {
    }
}
