using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        /// <summary>
        /// Request model for getting sales data for a Target. Example query: What is Dog Dry PPP in a retailer for the latest 52 weeks.
        /// </summary>
        public partial record SalesDataRequest
        {
            /// <summary>
            /// Lets a request be split positionally, as in var (measure, outlet, weeks, range,
            /// filters) = request. The order of the out parameters is the order callers unpack, so
            /// reordering them silently swaps same-typed string values at every call site without a
            /// compile error. Keep this order aligned with any positional constructor declared for
            /// the record.
            /// </summary>
            public void Deconstruct(out string Measure, out string OutletOrChannel, out int WeeksDuration, out string PreviousOrLatest, out List<SalesDataFilter> Filters)
            {
                // The out parameters share their names with the members, so the "this." prefix is
                // what reads the member. Without it each line would assign the parameter to itself
                // and leave the caller with unassigned values, which the compiler rejects for out
                // parameters.
                Measure = this.Measure;
                OutletOrChannel = this.OutletOrChannel;
                // Passed through unchanged; the count is not checked here, so zero or negative
                // durations reach the caller as they are.
                WeeksDuration = this.WeeksDuration;
                // Copied as the raw string, with no normalisation of case or wording between
                // "previous" and "latest" style values.
                PreviousOrLatest = this.PreviousOrLatest;
                // Only the list reference is handed out, so the caller sees the same list instance
                // as the request. Adding or removing filters through the deconstructed variable
                // changes the request's own filter list too. A null list comes through as null
                // rather than as an empty list.
                Filters = this.Filters;
            }
        }

        /// <summary>
        /// Filter for sales data. Example query: feed percent share for all rows with a given Brand and sales above 100.
        /// </summary>
        public record ClassificationFilter(
            string ClassificationName,   // required
            List<string> ClassificationValues
        );

        /// <summary>
        /// Filter for sales data. Example query: what is feed percentage share in a retailer for sales over 100,000 units.
        /// </summary>
        public record SalesDataFilter(
            string Operator,             // required, '=' '>' '<' '>=' '<=' '!='
            double Value                 // sales data filter value
        );

        #region Edit

        // Example query: add and product in front of "Seasoning Mix" with ColumnWidth 1 and Color red. Set Type to Value and Measure to PPP. Next into a new subdivision Turkey and set SubdivisionWidth = 30.
        // Example query: add products for innovation items for 3 weeks. Define number of units of innovation items sold in W48 in the base row heading
        // Example query: add Brand and filter to include only Brand A, Brand B and Brand C. Use Value and percent share as type. Highlight the worst performing Brand in red.
        //              - add a subdivision inside another subdivision
        //              - add a subdivision inside a subdivision that's inside another
        //              - add a subdivision after another
        //              - insert a new subdivision between two others

        /// <summary>
        /// Represents a wrapper for edits to be passed to the C# app via <see cref="AiOperations.ApplyEditsAndReturnPayload"/> operation function.
        /// </summary>
        public record EditPayload(
            List<EditRequest> Edits,
            string returnResults = null  // an instuction to the C# app regarding the return payload from ApplyEditsAndReturnPayload. Supported values: "sales-data"
        );

        /// <summary>
        /// Represents modifications that are to be made via the C# app AiOperations.ApplyEditsAndReturnPayload operation function.
        /// 
        /// C# app tree structure for fittings is: <br />
        /// • each Fitting can contain 1 or more Positions and/or Subdivisions. <br />
        /// • each Subdivision can contain 1 or more Positions and/or Subdivisions(so a very specific sub-sub-sub-sub grouping is possible) <br />
        /// • each Position is represented by a row in the UI display. <br />
        /// </summary>
        public record EditRequest(
            string Action,               // Required: "Add", "Insert", "Move", "Update", "Delete", "Retab"
            string EntityType,           // Required: "Position", "Subdivision", "InteractiveFormat", "PositionFormat", "Value"
            string ItemID,               // Required: for "Update", "Delete": ItemID   |   for "Insert": ItemID of the Position to insert before, or the Subdivision to insert inside   |   for "Retab": ItemID of the PositionParent to retab

            // NewIndex
            // for "Add": the new item will always be added as last item in its parent
            // for "Update": updates the index of the item, this has an effect on the UI display when the item gets moved up or down within it's current parent
            // for "Insert": pass Value -1 to insert the item as the last element in the first SubdivisionParent collection inside the Fitting,
            //               pass Value -2 to insert the item as the last element in the second SubdivisionParent collection inside the Fitting etc. To see what SubdivisionParents exist call 'ListAllFittings'
            // for "Retab": defines the hierarchy depth of the moved item(s), any value greater than 0.
            int? NewIndex = null,        // for "Add", "Insert" index of the new item in the collection, for "Move" index of the moved item in the destination collection, for "Update" new index of the to-be-updated item

            // ParentID
            // for "Move": The collection to move the item to:
            //             Use the itemID of a 'Fitting' to move an item (Position or Subdivision) up to the highest level, fitting/root level
            //             Use the itemID of a 'SubdivisionParent' to move an item down into a Subdivision  inside the Fitting
            //             Use the itemID of a Subdivision to move an item into that Subdivision
            // for "Add": The collection where to add the new item:
            //             Use the itemID of a 'SubdivisionParent' to add new item to the Fitting as last element in the collection
            //             Use the itemID of a 'Subdivision' to add new item inside of that Subdivision
            string ParentID = null,      // For "Move" and "Add": required
            string ProductID = null,     // For "Position": required, only 1 Position per product per Fitting is allowed
            Dictionary<string, object> Properties = null // Dictionary of properties to set, e.g. DisplayName, Value for Insert or Update
        );

        #endregion

        #region Delete

        // Example queries:
        //      For Subdivision format: DisplayName, Value, CellStyle(NormalBold etc.)
        //      For position and subdivision Value: Measure and Duration: "I want to see the postion sales numbers(Feed$, LComp$ etc) for the last 26 weeks")
        //      For Format display Index
        //              - pass 0 to show the DisplayName format(s) inside headers
        //              - pass value less than 0 to show base rows
        //              - pass value greater than 0 to show the Index?nth? PositionFormat in base CCP row headers

        #endregion

        /// <summary>
        /// Request model for getting fitting data.
        /// </summary>
        public record GetFixtureData(
            List<string> idCodes = null,
            bool includeDescendants = false,
            List<string> includeProductClassifications = null,  // this is the 'Sort By' a.k.a OrderedByClassifications in the UI
            string Detail = "Full"
        );

        /// <summary>
        /// Request model for getting logical tree data.
        /// </summary>
        public record GetLogicalTree(
            List<string> idCodes = null,
            List<string> includeProductClassifications = null
        );

        /// <summary>
        /// Represents a classification with associated ID-value pairs.
        /// </summary>
        public record CodeClassification(
            string ClassificationName,
            List<IDValuePair> IDValuePairs = null,
            string Formula = null
        );

        #region TESTS

        /// <summary>
        /// Payload for reordering fitting positions.
        /// returnResults defaults to "tree" when the caller omits it; positionOrders holds one entry
        /// per fitting, each listing position IDs in their wanted order.
        /// </summary>
        public partial record ReorderPositions(
            List<FittingPositionOrder> positionOrders,
            string returnResults = "tree"  // an instuction to the C# app regarding the return payload from ReorderPositions. Supported values: "sales-data"
        );

        #endregion

    }
}
