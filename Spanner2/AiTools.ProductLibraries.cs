/*
 * Gives an LLM tools to set product properties, measure spare width on a fitting, build product
 * library interfaces and undo its own changes. SetNewProductProperty normalises a property name,
 * checks it against NewProductProperties, and converts and checks the value by the property's CLR
 * type before setting it through reflection. CreateProductLibraryInterface deserialises a request
 * and checks permissions. It then converts the library definition, may save it to settings, and
 * runs one import or export command on the selected document, tagging any new undo with the call's
 * ID. UndoLast uses that tag to undo the whole run of a call's changes from index 0 of the
 * document's Undos, the newest end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Media;
using static Spanner2.AiDataTransferModels;
using static Spanner2.ProductLibraryInterfaceObj;

/// <summary>
/// The Spanner app tools available to LLMs
/// </summary>
namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Sets a named product property
        /// length-like ones are values in mm, other ones as-is
        /// </summary>
        static string SetNewProductProperty(ProductObj product, string name, object value)
        {
            // Spaces are stripped and the American spellings are mapped, so "Border Color" becomes
            // "BorderColor" and then "BorderColour".
            string key = name.Replace(" ", string.Empty);
            if (key.Equals("Color", StringComparison.OrdinalIgnoreCase))
                key = "Colour";
            else if (key.Equals("BorderColor", StringComparison.OrdinalIgnoreCase))
                key = "BorderColour";
            // The match is case-insensitive, and pn keeps the list's own casing, which matters
            // because GetProperty below matches names case-sensitively.
            string pn = NewProductProperties.FirstOrDefault(s => s.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (pn is null)
                return "unknown property " + name;
            PropertyInfo pi = typeof(ProductObj).GetProperty(pn);
            // The invariant culture makes a double such as 1.5 give "1.5" rather than "1,5". A
            // null value gives an empty string, which then fails every numeric parse.
            string str = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            double d;
            bool isnum;
            // A double passed in is used as it is. Anything else, including numbers that arrive as
            // strings, is parsed with the invariant culture, so "12.5" parses but "12,5" does not.
            if (value is double d0)
            {
                d = d0;
                isnum = true;
            }
            else
                isnum = double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            // The property's type decides the units and checks. Each error path returns before
            // SetValue, so the product is left unchanged.
            switch (pi.PropertyType.Name)
            {
                // Int64 properties hold microns: 12.5 mm becomes 12500. Convert.ToInt64 rounds
                // half to even, so 0.0005 mm gives 0.5 and then 0.
                case nameof(Int64):                                        // lengths in mm to microns
                    if (!isnum || d < 0) return name + " must be a length in mm, 0 or more";
                    pi.SetValue(product, Convert.ToInt64(d * 1000));
                    break;
                case nameof(Int32):
                    if (!isnum || d < 0) return name + " must be a whole number, 0 or more";
                    // Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4. A
                    // value beyond Int32 throws OverflowException.
                    pi.SetValue(product, Convert.ToInt32(d));
                    break;
                case nameof(Double):
                    if (!isnum) return name + " must be a number";
                    pi.SetValue(product, d);
                    break;
                case nameof(Boolean):
                    // bool.TryParse ignores case, so "TRUE" and "false" both parse. Any other text
                    // is an error.
                    if (value is bool b || bool.TryParse(str, out b))
                        pi.SetValue(product, b);
                    else return name + " must be true or false";
                    break;
                case nameof(String):
                    if (pn == "Colour" || pn == "BorderColour")
                    {
                        try
                        {
                            // Names and hex forms are accepted, and the value is stored in Color's
                            // "#AARRGGBB" form, so "Red" is saved as "#FFFF0000". Any conversion
                            // failure is caught and reported as not a colour.
                            str = ((Color)ColorConverter.ConvertFromString(str)).ToString();
                        }
                        catch
                        {
                            return name + " '" + str + "' is not a colour";
                        }
                    }
                    else if (pn == "DefaultMerchandisingStyle" && !new string[] { "Unit", "Tray", "Case", "Other" }.Any(s => s.Equals(str, StringComparison.OrdinalIgnoreCase)))
                        return name + " must be Unit, Tray, Case or Other";
                    pi.SetValue(product, str);
                    break;
                // Any other property type, such as an enum, is reported as an unknown property.
                default:
                    return "unknown property " + name;
            }
            // Null means success. Any other return is an error message meant for the model.
            return null;
        }

        /// <summary>
        /// Returns the value of a JsonELement or the element itself if not a JsonELement
        /// </summary>
        static object AiValue(object value) { return value is JsonElement je ? ExtractJsonElement(je) : value; }

        /// <summary>
        /// Microns to mm
        /// </summary>
        static string Mm(long microns) { return (microns / 1000d).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Unused width on a fitting
        /// </summary>
        static long ShelfSpareSpace(FittingObj shelf)
        {
            // This total only sets the number of gaps between facings.
            int totalFacings = shelf.Positions.Sum(p => p.LinearFacings);
            // Each position takes its facings times the larger of the fitting's minimum facing
            // width and its own facing width, plus any side-cap facings. For example, 3 facings 80
            // wide with a minimum of 100 take 300.
            long occupied = shelf.Positions.Sum(p => p.LinearFacings * Math.Max(shelf.MinimumFacingWidth, p.FacingWidth(0))
                + (p.SideCapLinearFacings > 0 ? p.SideCapLinearFacings * p.SideCapFacingWidth() : 0L));
            // Separations go only between facings, so n facings need n-1 gaps. Math.Max keeps zero
            // facings from giving -1.
            long separations = shelf.MinimumSeparation > 0 ? Math.Max(0, totalFacings - 1) * shelf.MinimumSeparation : 0L;
            long pos = 0L;
            // Points of sale are only counted when the fitting has a planogram that holds some.
            if (shelf.Planogram != null && shelf.Planogram.PointsOfSale.Count > 0)
            {
                PhysicalObj space = shelf.MerchandisableShelfSpaceObject();
                PhysicalObj front = shelf.FrontOfShelfObject();
                front.encapsulate = new EncapsulateObj(front);
                // EncapsulatesClash gives candidates, which are narrowed to real clashes with the
                // merchandisable space. Of those, obstructing points of sale that also clash with
                // the front of the shelf each subtract the X extent of their encapsulate.
                pos = shelf.Planogram.EncapsulatesClash(space).Where(o => shelf.Planogram.PhysicalObjectsClash(space, o))
                    .OfType<PointOfSaleObj>()
                    .Where(ps => ps.Obstructs && shelf.Planogram.PhysicalObjectsClash(front, ps))
                    .Sum(ps => ps.encapsulate.X2 - ps.encapsulate.X);
            }
            // Example: width 1000000, edge separation 10000, occupied 600000 and 5 facings with
            // separation 5000 give 1000000 - 20000 - 620000 = 360000. Nothing clamps the result,
            // so an over-full fitting comes out negative.
            return shelf.Width - 2L * shelf.EdgeSeparation - (occupied + separations) - pos;
        }

        /// <summary>
        /// Converts a ProductLibraryInterface from AI Settings into the equivalent Spanner one
        /// </summary>
        /// <param name="apiLib">ProductLibraryInterface from APISettings</param>
        /// <returns>Equivalent SpannerApp ProductLibraryInterface</returns>
        public static ProductLibraryInterfaceObj SpannerProductLibraryInterfaceFromAPISettings(AiDataTransferModels.ProductLibraryInterface apiLib)
        {
            // The table name becomes TableID, and the interface name, file path and file type are
            // copied straight over.
            ProductLibraryInterfaceObj pli = new ProductLibraryInterfaceObj() { Name = apiLib.InterfaceName, FilePath = apiLib.FilePath, TableID = apiLib.TableName, FileType = apiLib.FileType };
            apiLib.FieldMaps.ForEach(fm =>
            {
                // Each external-to-Spanner field pairing keeps its scaling factor as ScaleBy.
                pli.FieldMaps.Add(new ProductLibraryFieldObj() { LibraryName = fm.ExternalFieldName, SpannerName = fm.SpannerFieldName, ScaleBy = fm.ScalingFactor });
            });
            // Custom commands are optional in the request and are added as they are only when
            // given.
            if (apiLib.CustomCommands != null)
                apiLib.CustomCommands.ForEach(cc =>
                {
                    pli.CustomCommands.Add(cc);
                });
            return pli;
        }

        /// <summary>
        /// Creates a new Product Library Interface and either saves it within Spanner or just uses it
        /// </summary>
        /// <param name="arguments">The API JSON name + arguments</param>
        /// <param name="callID">The function callID so changes can be reverted</param>
        /// <returns>Result description</returns>
        [RequiresUIThread]
        public static string CreateProductLibraryInterface(JsonElement arguments, string callID = "")
        {
            try
            {
                List<string> msgs = new List<string>();
                // The newest undo is captured before anything changes, so a new undo made by an
                // import can be spotted afterwards. It is null with no document or an empty stack.
                DoingObj lastBefore = (AiDataTransferModels.SpannerApp.SelectedDocument == null || AiDataTransferModels.SpannerApp.SelectedDocument.Undos.Count == 0)
                    ? null : AiDataTransferModels.SpannerApp.SelectedDocument.Undos.First();
                JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Property names in the JSON match regardless of case.
                CreateProductLibraryRequest request = JsonSerializer.Deserialize<CreateProductLibraryRequest>(arguments, options)!;
                string command = request.Command ?? string.Empty;
                // The checks are chained and the first refusal is returned before anything is
                // saved or run. Saving needs WriteSettings, an Import prefix needs ReadFiles and
                // an Export prefix needs WriteFiles. Other commands need no file permission here.
                var perr = request.save ? AiPermissionRefusal(AiPermission.WriteSettings, "saving a product library interface", " Call it again with save false to use it once without saving it.") : null;
                if (perr == null) perr = command.StartsWith("Import", StringComparison.OrdinalIgnoreCase) ? AiPermissionRefusal(AiPermission.ReadFiles, "importing from the product library file", "") : null;
                if (perr == null) perr = command.StartsWith("Export", StringComparison.OrdinalIgnoreCase) ? AiPermissionRefusal(AiPermission.WriteFiles, "exporting to the product library file", "") : null;
                if (perr != null) return perr;
                // save a new product library interface using Properties.Settings.Default.ProductLibraries
                ProductLibraryInterfaceObj productLibraryInterface = SpannerProductLibraryInterfaceFromAPISettings(
                    request.LibraryDefinition);
                if (request.save)
                {
                    // A saved interface goes into the app's live list and, as a settings string,
                    // into the persisted settings, which are written at once.
                    AiDataTransferModels.SpannerApp.ProductLibraries.Add(productLibraryInterface);
                    Properties.Settings.Default.ProductLibraries.Add(productLibraryInterface.SettingsString());
                    Properties.Settings.Default.Save();
                    msgs.Add($"Product Library Interface: " + productLibraryInterface.Name + " added to Spanner");
                }
                // Perform action
                if (!string.IsNullOrEmpty(request.Command))
                {
                    // With no open document the command is skipped, but a save made above still
                    // stands.
                    if (AiDataTransferModels.SpannerApp.SelectedDocument == null)
                        msgs.Add($"There is no open document so command " + request.Command + " was not run");
                    else
                        switch (request.Command)
                        {
                            case "ImportAll":
                                // After the import, LatestUndo is given the pre-command undo. A
                                // null result is read as no change.
                                AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibraryGetAll(productLibraryInterface);
                                if (LatestUndo(lastBefore) == null)                                             // doing nothing if the document was already in step, so there's no new undo for the call
                                    msgs.Add("No changes on " + request.Command);
                                else
                                {
                                    DoingObj latestImport = LatestUndo(lastBefore);
                                    latestImport.callID = callID;                                              // tag the call's changes so they can be undone
                                    // referenceObject1 is expected to hold one entry per change,
                                    // with the product as Item1. A different type throws
                                    // InvalidCastException, which the outer catch returns as text.
                                    List<Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>>> importChanges = (List<Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>>>)(latestImport.referenceObject1);
                                    // Changes are grouped by product, so 5 entries on 2 products
                                    // read "5 changes on 2 products".
                                    var importedProducts = importChanges.GroupBy(ch => ch.Item1).Count();
                                    msgs.Add($"{importChanges.Count} {(importChanges.Count == 1 ? "change" : "changes")} on {importedProducts} {(importedProducts == 1 ? "product" : "products")}");
                                }
                                break;
                            case "ImportMatched":
                                // ImportMatched follows the same undo check, tagging and counting
                                // as ImportAll, but calls ProductLibraryUpdate.
                                AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibraryUpdate(productLibraryInterface);
                                if (LatestUndo(lastBefore) == null)                                             // doing nothing if the document was already in step, so there's no new undo for the call
                                    msgs.Add("No changes on " + request.Command);
                                else
                                {
                                    DoingObj latestUpdate = LatestUndo(lastBefore);
                                    latestUpdate.callID = callID;                                              // tag the call's changes so they can be undone
                                    List<Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>>> updateChanges = (List<Tuple<ProductObj, string, List<Tuple<PropertyInfo, string, int, object, object>>>>)(latestUpdate.referenceObject1);
                                    var updatedProducts = updateChanges.GroupBy(ch => ch.Item1).Count();
                                    msgs.Add($"{updateChanges.Count} {(updateChanges.Count == 1 ? "change" : "changes")} on {updatedProducts} {(updatedProducts == 1 ? "product" : "products")}");
                                }
                                break;
                            case "ExportAll":
                                // No export branch tags an undo with the callID, so UndoLast does
                                // not reach exports.
                                if (AiDataTransferModels.SpannerApp.SelectedDocument.Products.Count > 0)             // if there are products
                                {
                                    AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibrarySendAll(productLibraryInterface);
                                    // The count reported is the document's whole product count,
                                    // not a figure returned by the export.
                                    msgs.Add($"{AiDataTransferModels.SpannerApp.SelectedDocument.Products.Count} {(AiDataTransferModels.SpannerApp.SelectedDocument.Products.Count == 1 ? "product" : "products")} exported to {productLibraryInterface.FilePath} via {productLibraryInterface.Name}");
                                }
                                else msgs.Add("No products available to export in " + AiDataTransferModels.SpannerApp.SelectedDocument.Name);
                                break;
                            case "ExportMatched":
                                if (AiDataTransferModels.SpannerApp.SelectedDocument.Products.Count > 0)             // if there are products
                                {
                                    // The returned count of matched products exported is what gets
                                    // reported, and zero gets its own message.
                                    int matchedcommon = AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibraryExportCommon(productLibraryInterface);
                                    if (matchedcommon == 0)
                                        msgs.Add("No matched products found");
                                    else
                                        msgs.Add($"{matchedcommon} {(matchedcommon == 1 ? "product" : "products")} exported");
                                }
                                else msgs.Add("No products available to export in " + AiDataTransferModels.SpannerApp.SelectedDocument.Name);
                                break;
                            case "ExportModified":
                                if (AiDataTransferModels.SpannerApp.SelectedDocument.Products.Count > 0)             // if there are products
                                {
                                    int sentwithchanges = AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibraryExportNewEdit(productLibraryInterface);
                                    if (sentwithchanges == 0)
                                        msgs.Add("No new/edited products found");
                                    else
                                        msgs.Add($"{sentwithchanges} {(sentwithchanges == 1 ? "product" : "products")} exported");
                                } else msgs.Add("No products available to export in " + AiDataTransferModels.SpannerApp.SelectedDocument.Name);
                                break;
                            case "ExportNew":
                                if (AiDataTransferModels.SpannerApp.SelectedDocument.Products.Count > 0)             // if there are products
                                {
                                    int sendnewonly = AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibraryExportNew(productLibraryInterface);
                                    msgs.Add(sendnewonly != 0 ? $"{sendnewonly} new {(sendnewonly == 1 ? "product" : "products")} exported" : "No new products found");
                                } else msgs.Add("No products available to export in " + AiDataTransferModels.SpannerApp.SelectedDocument.Name);
                                break;
                            case "ExportFiltered":
                                // A non-empty filter in the request picks the products. Otherwise
                                // the document's own current product filter decides.
                                System.Collections.Generic.List<ProductObj> toexport = (request.ExportFilter != null && request.ExportFilter.Count > 0)
                                    ? FilteredProducts(request.ExportFilter, AiDataTransferModels.SpannerApp.SelectedDocument.Products).ToList()
                                    : AiDataTransferModels.SpannerApp.SelectedDocument.ProductsInProductFilter();
                                int sentfiltered = AiDataTransferModels.SpannerApp.SelectedDocument.ProductLibraryExportProducts(productLibraryInterface, toexport);
                                msgs.Add(sentfiltered != 0 ? $"{sentfiltered} {(sentfiltered == 1 ? "product" : "products")} exported to {productLibraryInterface.FilePath} via {productLibraryInterface.Name}" : "No products passed the filter, so nothing was exported");
                                break;
                            default:
                                // Command names must match exactly, including case.
                                msgs.Add("Command '" + request.Command + "' not recognised, so nothing was run: use ImportAll, ImportMatched, ExportAll, ExportMatched, ExportNew, ExportModified or ExportFiltered");
                                break;
                        }
                }
                // An empty message list can only happen when save was false and no command was
                // given.
                return msgs.Count == 0 ? "Interface created but not saved, nor used, now lost." : string.Join("\n", msgs);            // message about product library created
            }
            catch (Exception ex)
            {
                // Any failure, such as bad JSON or a failed cast, comes back as the message text
                // instead of being thrown.
                return ex.Message;
            }
        }

        /// <summary>
        /// Undoes the most recent run of changes the AI made
        /// Every change a single AI call makes shares its callID so the whole run is taken off the top of the undo stack together
        /// The run stops at the pre-chat undo mark, so nothing the user did before, or anything else that isn't an AI change, is undone
        /// </summary>
        /// <param name="arguments">The API JSON name + arguments</param>
        /// <param name="ignoreID">Not used</param>
        /// <returns>Result description</returns>
        [RequiresUIThread]
        public static string UndoLast(JsonElement arguments, string ignoreID, object preChatLastUndo = null)
        {
            try
            {
                if (AiDataTransferModels.SpannerApp.SelectedDocument == null)
                    return "No selected document";
                if (AiDataTransferModels.SpannerApp.SelectedDocument.Undos.Count == 0)
                    return "No available undos";
                // When the newest undo is the mark taken before the chat turn, nothing since then
                // is on the stack.
                if (preChatLastUndo is DoingObj pcu && ReferenceEquals(AiDataTransferModels.SpannerApp.SelectedDocument.Undos[0], pcu)) // what's in the stack is nothing the user could undo
                    return "No available undos";
                DocumentObj doc = AiDataTransferModels.SpannerApp.SelectedDocument;
                // The top entry's callID is fixed here, so it still names the run while the stack
                // shrinks.
                DoingObj first = doc.Undos[0];
                if (string.IsNullOrEmpty(first.callID))                                        // the last change wasn't the AI's, so leave it for the user
                    return "The last change wasn't made by the AI, so it can't be undone here; the user can undo it in Spanner.";
                int n = 0;
                // For a stack whose top entries carry IDs A, A, B, two undos run and the result
                // reads "(2 changes)". Entries with an empty callID never match, because first's
                // ID is known to be non-empty here.
                while (doc.Undos.Count > 0 && doc.Undos[0].callID == first.callID)            // the whole run of this last call's changes, no more, no less
                {
                    // The mark is checked on every pass, so a run that reaches it stops there.
                    if (preChatLastUndo is DoingObj pcu2 && ReferenceEquals(doc.Undos[0], pcu2)) break; // at the mark that was the last undo at the start of this chat turn
                    doc.UndoOne();
                    n++;
                }
                // The change count is only added when more than one undo ran.
                return $"CallID: {first.callID} undone{(n > 1 ? $" ({n} changes)" : string.Empty)}.";
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
