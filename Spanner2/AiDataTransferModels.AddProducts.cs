/*
 * Declares immutable record types for requests and payloads: shelf space shares per fitting, a
 * named command with two string parameters, a lookup of library products by ID, and a request to
 * add new products. NewProduct uses a hand-written constructor and deconstructor, so only ID and
 * Name are required while its properties stay init-only.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        public record ShelFaceUp(string FittingID, List<PositionSpace> PositionsSpace);
        public record PositionSpace(string PositionID, double LinearSpaceShare);

        public record AutomationCommand(string CommandName, string Parameter1, string Parameter2);

        /// <summary>
        /// Both library parameters default to null, so a caller may pass only the ID list.
        /// </summary>
        public record GetProductLibrarySpecificProductsRequest(List<string> IDs, ProductLibraryInterface LibraryDefinition=null,string ProductLibraryName=null);
        /// <summary>
        /// Unverified is true unless the caller passes false.
        /// </summary>
        public record AddProductsRequest(List<NewProduct> Products, bool Unverified=true);
        public record NewProduct
        {
            public string ID { get; init; }
            public string Name { get; init; }
            public string UPC { get; init; }
            public double? Height { get; init; }
            public double? Width { get; init; }
            public double? Depth { get; init; }

            public Dictionary<string, object> Classifications { get; init; }
            public Dictionary<string, object> Properties { get; init; }

            /// <summary>
            /// Only ID and Name are required; an omitted dimension or dictionary stays null rather
            /// than becoming zero or empty.
            /// </summary>
            public NewProduct(
                string ID,
                string Name,
                string UPC = null,
                double? Height = null,
                double? Width = null,
                double? Depth = null,
                Dictionary<string, object> Classifications = null,
                Dictionary<string, object> Properties = null)
            {
                this.ID = ID;
                this.Name = Name;
                this.UPC = UPC;
                this.Height = Height;
                this.Width = Width;
                this.Depth = Depth;
                this.Classifications = Classifications;
                this.Properties = Properties;
            }

            /// <summary>
            /// Returns all eight values in constructor order, so var (id, name, upc, h, w, d, cls,
            /// props) = product works; the dictionaries come back as references, not copies.
            /// </summary>
            public void Deconstruct(
                out string ID,
                out string Name,
                out string UPC,
                out double? Height,
                out double? Width,
                out double? Depth,
                out Dictionary<string, object> Classifications,
                out Dictionary<string, object> Properties)
            {
                ID = this.ID;
                Name = this.Name;
                UPC = this.UPC;
                Height = this.Height;
                Width = this.Width;
                Depth = this.Depth;
                Classifications = this.Classifications;
                Properties = this.Properties;
            }
        }
    }
}
