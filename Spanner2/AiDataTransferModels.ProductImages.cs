/*
 * Declares immutable positional request records, grouped in a static partial class, that carry
 * product IDs, image candidate URLs, and a planogram preset selection.
 */
#nullable disable warnings

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        public record DiagnoseProductImagesRequest(
            List<string> ProductIDs
        );

        public record ImageCandidateRequest(
            string Url,
            string PageUrl = null,
            string Site = null,
            string Note = null);

        /// <summary>
        /// Candidates, Pack and Face default to null, so a request can be built from ProductID
        /// alone.
        /// </summary>
        public record SuggestProductImagesRequest(
            string ProductID,
            List<ImageCandidateRequest> Candidates = null,
            string? Pack = null,
            string? Face = null);

        public record AddPresetFixtureRequest(
            string PlanogramID,
            string PresetName,
            string PresetType
        );
    }
}
