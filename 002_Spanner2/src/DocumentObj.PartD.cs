using System.Collections.Generic;
using System.Linq;

namespace Spanner2 {
    // "Change a product everywhere" for the document (part D).
    public partial class DocumentObj {
        /// <summary>
        /// Puts another product in every position of a product, each position's change built by its
        /// planogram, all as one undo step.
        /// </summary>
        public void ChangePositionsProduct(ProductObj from, ProductObj to) {
            if (from == null || to == null || from == to) return;
            List<DoingObj> doings = from.Positions.ToList()
                .Where(psn => psn.Planogram != null)
                .Select(psn => psn.Planogram.ChangePositionProductDoing(psn, to)).ToList();
            if (doings.Count == 0) return;
            AddAndDo(new DoingObj(this) {
                doingAction = "Change Positions Product",
                targetObject = from,
                referenceObject1 = doings
            });
        }
    }
}
