/*
 * Formats program settings and file, PDF and planogram images as text replies to AI tool calls,
 * and these methods return an exception's message rather than throwing. The settings readers read
 * stored defaults, saved highlights, image search methods and product libraries, and turn them
 * into tab-separated tables or JSON with guidance lines for the model. The image tools resolve a
 * FilePath, with "<prompt>" meaning the last prompted file. They turn the file, a PDF page range
 * or a rendered planogram into encoded bytes. When the additional argument is "mcp" the bytes are
 * embedded as a base64 [MCP_IMAGE:...] marker; otherwise they are uploaded with
 * UploadImageBytesToAiApiAsync and the upload result is reported. FilteredProducts narrows a
 * product sequence using classification filters matched against the selected document's headings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using static Spanner2.AiDataTransferModels;

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Builds two guidance lines and a header row, then adds one tab-separated row per stored
        /// measure, so the model reads the reply as a table with instructions above it.
        /// </summary>
        public static string GetDefaultMeasures()
        {
            try
            {
                List<string> output = new List<string>()
                {
                    "Default measures: the measures a new document starts with, usually Circana/Nielsen style, though some retailers use their own. Changing them doesn't change any existing document, which owns its measures (DocumentContext.Measures). ChangeSettings writes this list; codes are letters and digits starting with a letter.",
                    "A Calculation uses measure codes, numbers and brackets. Bracket it so each operator joins two single codes, numbers or bracketed groups, e.g. ((A*B)/C)+D: unbracketed runs go wrong (A-B-C is read as A-(B-C), A+B-C+D as (A+B)-(C+D)), and a leading minus doesn't parse, so write (0-A).",
                    "Code\tShort description\tLong description\tHidden\tCalculation\tCriteria\tInitial value"};

                // OfType<string> leaves out null entries, because null is not an instance of
                // string, so an empty slot in the settings collection adds no row.
                foreach (string m in Spanner2.Properties.Settings.Default.Measures.OfType<string>())
                {
                    // A stored measure is one pipe-separated record. A literal pipe inside a field
                    // is stored as <pipe> and is restored only after splitting, so it never splits
                    // a field.
                    List<string> parts = m.Split("|").Select(p => p.Replace("<pipe>", "|")).ToList();
                    // Short records are padded so every row has the seven columns of the header,
                    // and Take(7) drops any field beyond the seventh; e.g. "A|Sales" becomes
                    // "A\tSales" followed by five empty columns.
                    while (parts.Count < 7)
                    {
                        parts.Add(string.Empty); //always 7 values
                    }
                    output.Add(string.Join("\t", parts.Take(7)));
                }

                // With two stored measures the list holds 5 lines and is joined with newlines;
                // with none it holds only the 3 intro lines and the fixed message is returned.
                return output.Count == 3 ? "No default measures defined" : string.Join("\n", output); //3 = only the intro lines, no measures listed below them
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Works like GetDefaultMeasures but reorders the stored fields to match a five-column
        /// header.
        /// </summary>
        public static string GetDefaultCalculatedMeasures()
        {
            try
            {
                List<string> output = new List<string>()
                {
                    "Default calculated measures: the calculated measures a new document starts with. Changing them doesn't change any existing document, which owns its own (GetRefreshedDocumentContext with Full true). ChangeSettings writes this list.",
                    "Codes are c then capitals and digits, e.g. cMARGIN. Type is Product or Position, then Double (a number) or String (text). Bracket a Formula so each operator joins two single codes, numbers or bracketed groups.",
                    "Code\tDescription\tType\tGroup\tFormula"
                };

                foreach (string m in Spanner2.Properties.Settings.Default.CalculatedMeasures.OfType<string>())
                {
                    // The record is split first and each part is unescaped afterwards, so an
                    // escaped pipe stays inside its own field.
                    string[] parts = m.Split("|");
                    // A missing trailing field reads as an empty string rather than throwing, so
                    // short records still give five columns.
                    string Part(int i) => i < parts.Length ? parts[i].Replace("<pipe>", "|") : string.Empty; //settings store | as <pipe>; in the file the group comes before the description
                    // Stored order is code, group, description, type, formula; e.g.
                    // "cX|G|Desc|T|(A*B)" is written as "cX\tDesc\tT\tG\t(A*B)".
                    output.Add($"{Part(0)}\t{Part(2)}\t{Part(3)}\t{Part(1)}\t{Part(4)}");
                }

                return output.Count == 3 ? "No default calculated measures defined" : string.Join("\n", output); //3 = only the intro lines, no measures listed below them
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string GetSavedHighlights()
        {
            try
            {
                // A null highlight collection becomes an empty list. Entries whose value-colour
                // list is null are dropped, so they are neither listed nor counted.
                List<Tuple<string, string, List<StringStringObj>>> highlights = SpannerApp.CustomClassificationHighlights?.Where(h => h.Item3 != null).ToList() ?? new List<Tuple<string, string, List<StringStringObj>>>();
                if (highlights.Count == 0)
                {
                    return "No saved highlights";
                }
                // Each row is name, classification, then the value=colour pairs joined by "; ",
                // e.g. "Red=#FF0000; Blue=#0000FF".
                return "Saved highlights: classification highlights with set colours. Use one with SetHighlight (Type Classification, its classification and colours); save one with SetHighlight SaveAs; remove one with ChangeSettings.\nName\tClassification\tValues and colours\n" + string.Join("\n", highlights.Select(h => $"{h.Item1}\t{h.Item2}\t{(h.Item3 == null ? string.Empty : string.Join("; ", h.Item3.Select(vc => vc.String1 + "=" + vc.String2)))}"));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string GetImageSearchMethods()
        {
            try
            {
                // A null or empty method list gives a message instead of a table holding only its
                // header.
                if (SpannerApp.ImageSearchMethods == null || SpannerApp.ImageSearchMethods.Count == 0)
                {
                    return "No image search methods defined";
                }

                List<string> lines = new List<string>()
                {
                    "Image search methods, tried in order. A folder ending * includes all its subfolders, ? one level. A file is named by the product's FileKey value (a property or classification, ignoring case) and the orientation's ending. DiagnoseProductImages checks given products; ChangeSettings writes this list.",
                    "Folder\tFileKey\tOrientation"
                };
                // Rows keep the list's own order, which is the order the methods are tried in.
                lines.AddRange(SpannerApp.ImageSearchMethods.Select(m => $"{m.ParsedFolder}\t{m.FileKey}\t{m.Orientation}"));

                //each distinct orientation is explained once, below the list
                foreach (string ori in SpannerApp.ImageSearchMethods.Select(m => m.Orientation).Distinct())
                {
                    lines.Add(ori switch
                    {
                        "Traditional" => "Traditional, from DOS 8.3 names: the extension is the face, .1 front .8 right .3 top .9 bottom .2 left .7 back, or any image type for the front; a T ending the name means tray, e.g. 5000112345678T.3.",
                        "Dice" => "Dice, numbered as a right-handed dice: .1 front .2 right .3 top .4 bottom .5 left .6 back, or any image type for the front; tray .7-.12, case .13-.18, other .19-.24.",
                        "-side" => "-side: name or name-Front, -Right, -Top, -Bottom (or -Base), -Left, -Back, then any image type; -Tray, -Case or -Other before the side for those, e.g. name-TrayLeft.png.",
                        "T_Code" => "T_Code (NIQ Brandbank): unit _T70 front (or _T19, _T1, none) _T73 right _T74 top _T75 bottom _T71 left _T72 back; tray _T80 _T83 _T84 _T85 _T81 _T82; then any image type.",
                        _ => ori + ": the name, then any image type."
                    });
                }

                return string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string GetProductLibraries()
        {
            try
            {
                // An empty library list gives a message rather than an empty JSON array.
                if (SpannerApp.ProductLibraries.Count == 0)
                {
                    return "No product libraries defined";
                }

                // Each library is copied into a ProductLibraryInterface transfer object, so the
                // JSON carries only the name, path, type, table ID, field maps and custom
                // commands.
                List<ProductLibraryInterface> libs = new List<ProductLibraryInterface>();
                foreach (ProductLibraryInterfaceObj plio in SpannerApp.ProductLibraries)
                {
                    // With no custom commands the CustomCommands list is passed as null. Otherwise
                    // an empty list is created here and filled by the loop below.
                    ProductLibraryInterface lib = new ProductLibraryInterface(plio.Name, plio.FilePath, plio.FileType, plio.TableID, new List<LibraryFieldMap>(), plio.CustomCommands.Count == 0 ? null : new List<string>());
                    foreach (ProductLibraryInterfaceObj.ProductLibraryFieldObj plmo in plio.FieldMaps)
                    {
                        lib.FieldMaps.Add(new LibraryFieldMap(plmo.LibraryName, plmo.SpannerName, plmo.ScaleBy));
                    }
                    foreach (string cmd in plio.CustomCommands)
                    {
                        lib.CustomCommands.Add(cmd);
                    }
                    libs.Add(lib);
                }

                // One library is serialized as a JSON object and several as an array; the usage
                // text after the JSON is the same in both branches.
                if (libs.Count == 1)
                {
                    return (JsonSerializer.SerializeToElement(libs[0])).ToString() + "\n\nCall RunAutomationCommands with CommandName:'Product Library', Parameter1:library interface name, Parameter2:'ImportAll' to import all products from the library to the document, 'ImportMatched' to update matching products in the document with values from the library, 'ExportAll' to export all products from the document to the library, 'ExportMatched' to update matching products in the library with values from the document, 'ExportNew' to add products to the library that are in the document but not in the library or 'ExportModified' to export all new or editted products from the document to the library.\n\nSee GetGuide 'Product Library Setup'.";
                }
                return (JsonSerializer.SerializeToElement(libs)).ToString() + "\n\nCall RunAutomationCommands with CommandName:'Product Library', Parameter1:library interface name, Parameter2:'ImportAll' to import all products from the library to the document, 'ImportMatched' to update matching products in the document with values from the library, 'ExportAll' to export all products from the document to the library, 'ExportMatched' to update matching products in the library with values from the document, 'ExportNew' to add products to the library that are in the document but not in the library or 'ExportModified' to export all new or editted products from the document to the library.\n\nSee GetGuide 'Product Library Setup'.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        //Given Classification filtering creteria - this filters a provided enumarable with the filters, currently Products only, but its a global since it is used by other classes sometimes.
        //produces a new list of only products meeting the criteria
        public static IEnumerable<ProductObj> FilteredProducts(List<ClassificationFilter> classificationFilters, IEnumerable<ProductObj> products)
        {
            // Each usable filter wraps the sequence in one more Where, so filters combine as AND,
            // and a product passes a filter when its value equals one of the listed values under
            // List.Contains' case-sensitive string equality. The returned sequence is lazy.
            // Heading indexes are looked up while the filters are built, but products are only
            // tested when the caller enumerates the result.
            if (classificationFilters != null)
            {
                for (int f = 0; f < classificationFilters.Count; f++)
                {
                    // A null filter, an empty name or a null value list skips that filter, and the
                    // filter then restricts nothing.
                    if (classificationFilters[f] != null && !string.IsNullOrEmpty(classificationFilters[f].ClassificationName) && classificationFilters[f].ClassificationValues != null)
                    {
                        // A filter whose values are all null is also skipped, rather than matching
                        // nothing.
                        if (classificationFilters[f].ClassificationValues.Any(s => s != null))
                        {
                            string classificationName = classificationFilters[f].ClassificationName;
                            // The values list and the index are declared inside the loop body, so
                            // each Where lambda keeps its own filter's data and not the last
                            // filter's.
                            List<string> values = classificationFilters[f].ClassificationValues.Where(s => s != null).ToList();

                            //find the index, if its "product id" then use id, else uuse the classification
                            if (string.Equals(classificationName.Replace(" ", ""), "productid", StringComparison.OrdinalIgnoreCase))
                            {
                                products = products.Where(pr => values.Contains(pr.ID));
                            }
                            else
                            {
                                // The exact, case-sensitive heading match is tried first.
                                int indx = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(classificationName);
                                if (indx == -1)
                                {
                                    //The AI returns class names lowercase sometimes, Find the first that matches ignoring case and spaces, then use that and try again
                                    string nameNoSpace = classificationName.Replace(" ", "");
                                    // If there is no exact match, the first heading equal to the
                                    // name once spaces are removed and case is ignored is used;
                                    // e.g. "brand name" finds "Brand Name" or "BrandName".
                                    string? match = SpannerApp.SelectedDocument.ClassificationHeadings.FirstOrDefault(s => string.Equals(s.Replace(" ", ""), nameNoSpace, StringComparison.OrdinalIgnoreCase));
                                    if (!string.IsNullOrEmpty(match))
                                    {
                                        indx = SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(match);
                                    }
                                }
                                // A name that matches no heading leaves the filter out, rather
                                // than filtering every product away.
                                if (indx > -1)
                                {
                                    // A product with fewer classifications than the index, or a
                                    // null value at it, is tested as "", so only a filter value of
                                    // "" matches it.
                                    products = products.Where(pr => values.Contains((indx < pr.Classifications.Count ? pr.Classifications[indx] : null) ?? string.Empty));
                                }
                            }
                        }
                    }
                }
            }
            return products;


        }

        /// <summary>
        /// Reads FilePath, resolves it, prepares the image once, then embeds it as an MCP marker or
        /// uploads it.
        /// </summary>
        [RequiresFileRead]
        public static string GetImageFile(JsonElement arguments, object? additional = null)
        {
            try
            {
                string? filePath = null;
                if (arguments.ValueKind == JsonValueKind.Object)
                {
                    // Only the exact spellings "FilePath" and "filePath" are read here, whereas
                    // GetPDFData uses ArgumentText, which ignores case entirely.
                    if (arguments.TryGetProperty("FilePath", out var p1))
                    {
                        filePath = p1.GetString();
                    }
                    else if (arguments.TryGetProperty("filePath", out var p2))
                    {
                        filePath = p2.GetString();
                    }
                }

                if (string.IsNullOrEmpty(filePath))
                {
                    return "FilePath property not found";
                }
                // "<prompt>" in any case stands for the file last chosen in a prompt; when no file
                // has been chosen, NoPromptedFile is returned.
                if (filePath.Equals("<prompt>", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(SpannerApp.filePromptResult))
                {
                    return AiTools.NoPromptedFile;
                }
                if (filePath.Equals("<prompt>", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(SpannerApp.filePromptResult))
                {
                    filePath = SpannerApp.filePromptResult;
                }
                else
                {
                    // Only a path that was typed in goes through FilePathSubstitutions, and a
                    // prompted path is used exactly as chosen.
                    filePath = SpannerFunctions.FilePathSubstitutions(filePath);
                }
                if (!File.Exists(filePath))
                {
                    return "File: " + filePath + " does not exist/not found";
                }

                //Prepare the image once: downscale, re-encode only when needed, and learn the media type from the actual file
                (byte[] bytes, string mediaType, int w, int h) = PrepareImageForAi(filePath);

                //MCP mode: return the picture inline as text so the caller can show it (e.g. a 2d planogram as a normal picture). A plain string is used rather than ImageContent because the Anthropic API only accepts image types in base64 for that block, while raw MCP will take any data/mime-type pair - this string only ever reaches MCP clients.
                if (additional is string s && s == "mcp")
                {
                    // The marker packs media type, size, file name and base64 data into
                    // colon-separated fields, e.g.
                    // [MCP_IMAGE:image/png:800x600:shelf.png:iVBOR...].
                    string mcpB64 = Convert.ToBase64String(bytes);
                    return $"[MCP_IMAGE:{mediaType}:{w}x{h}:{Path.GetFileName(filePath)}:{mcpB64}]";
                }

                // The async upload is waited on synchronously because this tool method returns a
                // string. A reply starting "Error:" is passed back unchanged so the failure
                // reaches the caller.
                string result = UploadImageBytesToAiApiAsync(bytes, mediaType, Path.GetFileName(filePath)).GetAwaiter().GetResult();
                if (result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                {
                    return result;
                }
                return $"Image '{Path.GetFileName(filePath)}' ({w}x{h}) loaded: {result}";
            }
            catch (Exception ex)
            {
                // Errors from PrepareImageForAi, such as an unreadable image format, end up here
                // with this prefix.
                return "Error loading image: " + ex.Message;
            }
        }

        /// <summary>
        /// Resolves the file the same way as GetImageFile, then answers one of three request types
        /// through AIPdfReader.
        /// </summary>
        [RequiresFileRead]
        public static string GetPDFData(JsonElement arguments, object? additional = null)
        {
            try
            {
                //Args FilePath (or <prompt> or a library path), Pages (1-based, e.g. "1,3,5-7", default "*" is all) and RequestType: "DataTypes" (the text, images and other data types in the document), "Text" (all the text, page breaks marked) or "Image" (render each part of the page range at up to 1568 pixels), bounded at 10 parts; any other RequestType is reported as unknown.
                string FilePath = ArgumentText(arguments, "FilePath");
                // ArgumentText matches names in any case. A missing Pages means all pages and a
                // missing RequestType means "DataTypes"; a number given as an argument arrives as
                // its JSON text.
                string Pages = ArgumentText(arguments, "Pages") ?? "*";
                string RequestType = ArgumentText(arguments, "RequestType") ?? "DataTypes";

                string filePath = FilePath;
                // The request type is trimmed here, and the switch also lowercases it and removes
                // inner spaces, so "Data Types", "TEXT" and "Images" all match.
                string requestType = RequestType.Trim();
                if (string.IsNullOrEmpty(filePath))
                {
                    return "FilePath property not found";
                }
                if (filePath.Equals("<prompt>", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(SpannerApp.filePromptResult))
                {
                    return AiTools.NoPromptedFile;
                }
                if (filePath.Equals("<prompt>", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(SpannerApp.filePromptResult))
                {
                    filePath = SpannerApp.filePromptResult;
                }
                else
                {
                    filePath = SpannerFunctions.FilePathSubstitutions(filePath);
                }
                if (!File.Exists(filePath))
                {
                    return "File: " + filePath + " does not exist/not found";
                }

                switch (requestType.ToLowerInvariant().Replace(" ", ""))
                {
                    case "datatypes":
                        //The types of data the page range holds and per page how much of each
                        return AIPdfReader.GetDataTypes(filePath, Pages);
                    case "text":
                        return AIPdfReader.GetText(filePath, Pages);
                    case "image":
                    case "images":
                        {
                            // Pages are rendered with the longest side at most 1568 pixels and at
                            // most 10 parts. pageCount is the document's page count, and rangeNote
                            // is appended to the first line when RenderPages supplies one.
                            List<(int page, byte[] bytes, string mediaType, int w, int h)> rendered = AIPdfReader.RenderPages(filePath, Pages, 1568, 10, out int pageCount, out string? rangeNote);
                            // Colons and closing brackets in the name are replaced with "_", so
                            // the name cannot split the marker's colon-separated fields or end its
                            // brackets early.
                            string baseName = Path.GetFileNameWithoutExtension(filePath).Replace(':', '_').Replace(']', '_');
                            List<string> output = new List<string>() { "PDF '" + Path.GetFileName(filePath) + "': " + pageCount + " pages." + (rangeNote != null ? " " + rangeNote : string.Empty) };

                            //One picture per rendered page
                            foreach ((int page, byte[] bytes, string mediaType, int w, int h) in rendered)
                            {
                                // Each picture is named after the file and page, e.g. "report
                                // p3.png", with the extension following the media type RenderPages
                                // chose.
                                string shortname = baseName + " p" + page + (mediaType == "image/png" ? ".png" : ".jpg");
                                if (additional is string sh && sh == "mcp")
                                {
                                    output.Add($"[MCP_IMAGE:{mediaType}:{w}x{h}:{shortname}:{Convert.ToBase64String(bytes)}]");
                                }
                                else
                                {
                                    // Each page is uploaded separately. On the first failed upload
                                    // only that error is returned, and the lines gathered for
                                    // earlier pages are dropped.
                                    string r = UploadImageBytesToAiApiAsync(bytes, mediaType, shortname).GetAwaiter().GetResult();
                                    if (r.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                                    {
                                        return r;
                                    }
                                    output.Add($"Page {page} ({w}x{h}): {r}");
                                }
                            }
                            return string.Join("\n", output);
                        }
                    default:
                        // Names the three valid choices; "Images" is also accepted by the switch.
                        return "Unknown RequestType '" + requestType + "'. Use 'DataTypes', 'Text' or 'Image'.";
                }
            }
            catch (Exception ex)
            {
                return "Error reading PDF: " + ex.Message;
            }
        }

        /// <summary>
        /// Renders a planogram's front view to an image, then embeds it as an MCP marker or uploads
        /// it like GetImageFile.
        /// </summary>
        public static string Get2dPlanogramImage(JsonElement arguments, object? additional = null)
        {
            try
            {
                string? planogramID = null;
                bool? showImages = null;
                if (arguments.ValueKind == JsonValueKind.Object)
                {
                    // Only a string ID is taken, so an ID given as a number counts as none and the
                    // selected planogram is used.
                    if (arguments.TryGetProperty("PlanogramID", out var p1) || arguments.TryGetProperty("planogramID", out p1))
                    {
                        if (p1.ValueKind == JsonValueKind.String)
                        {
                            planogramID = p1.GetString();
                        }
                    }
                    // ShowImages is read only when it is true or false; otherwise it stays null
                    // and is passed to the renderer as null.
                    if ((arguments.TryGetProperty("ShowImages", out var p2) || arguments.TryGetProperty("showImages", out p2)) && (p2.ValueKind == JsonValueKind.True || p2.ValueKind == JsonValueKind.False))
                    {
                        showImages = p2.GetBoolean();
                    }
                }

                // With an ID no selected document is needed, because the lookup searches every
                // document.
                if (string.IsNullOrWhiteSpace(planogramID) && SpannerApp.SelectedDocument == null)
                {
                    return "No active document";
                }

                //Product images decode on the UI thread, so the whole thing runs there
                PlanogramObj? planogram = null;
                byte[]? imageBytes = null;
                string mediaType = "image/png";
                int width = 0;
                int height = 0;
                // Dispatcher.Invoke blocks until the delegate has run on the UI thread, so the
                // locals it sets are ready to read afterwards. An early return inside leaves them
                // null, and the checks below use that to pick the message.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    //No ID means the selected planogram of the selected document; an ID can name a planogram anywhere, same lookup as GetItem planogram
                    planogram = string.IsNullOrWhiteSpace(planogramID) ? SpannerApp.SelectedDocument?.SelectedPlanogram : GetItemFromID(string.Empty, planogramID, null) as PlanogramObj ?? SpannerApp.Documents.SelectMany(d => d.Planograms).FirstOrDefault(pln => pln.Name == planogramID);
                    if (planogram == null)
                    {
                        return;
                    }
                    // The longest side is limited to 1568 pixels, the same limit used for image
                    // files and PDF pages.
                    System.Windows.Media.Imaging.BitmapSource? bmp = planogram.FrontOnDrawingsImage(maxDimension: 1568, images: showImages);
                    if (bmp == null)
                    {
                        return;
                    }
                    (imageBytes, mediaType) = EncodeBitmapForAi(bmp);
                    width = bmp.PixelWidth;
                    height = bmp.PixelHeight;
                });
                if (planogram == null)
                {
                    return string.IsNullOrWhiteSpace(planogramID) ? "Current document has no active planogram" : "Planogram " + planogramID + " not found";
                }
                if (imageBytes == null)
                {
                    // An empty planogram (no bays, fittings or point of sale) gets its own message
                    // so it is not reported as a rendering failure.
                    return planogram.Bays.Count == 0 && planogram.Fittings.Count == 0 && planogram.PointsOfSale.Count == 0 ? "Planogram " + planogram.ID + " is empty: it has no bays, fittings or point of sale to draw" : "Could not render planogram " + planogram.ID;
                }

                //The image is named by the planogram ID
                string imageName = planogram.ID + (mediaType == "image/png" ? ".png" : ".jpg");
                // The additional argument "mcp" selects an inline marker instead of an upload, as
                // in the other image tools.
                if (additional is string mcp && mcp == "mcp")
                {
                    //MCP mode: actual picture as text, the caller shows it inline like GetImageFile
                    return $"[MCP_IMAGE:{mediaType}:{width}x{height}:{imageName}:{Convert.ToBase64String(imageBytes)}]";
                }

                string result = UploadImageBytesToAiApiAsync(imageBytes, mediaType, imageName).GetAwaiter().GetResult();
                if (result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                {
                    return result;
                }
                return $"2D image of planogram '{planogram.Name}' ({planogram.ID}, {width}x{height}) loaded: {result}";
            }
            catch (Exception ex)
            {
                return "Error rendering planogram image: " + ex.Message;
            }
        }

        //A rendered planogram goes to the model as encoded bytes: PNG when it is small enough, otherwise JPEG
        private static (byte[] bytes, string mediaType) EncodeBitmapForAi(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            //First choice, lossless PNG at the bitmap's own size, which keeps the product edges crisp
            System.Windows.Media.Imaging.PngBitmapEncoder pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            // The PNG is fully encoded into memory to learn its size before choosing a format.
            pngEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (MemoryStream ms = new MemoryStream())
            {
                pngEncoder.Save(ms);
                if (ms.Length <= 3500000) //under the 5MB raw Anthropic limit, with headroom for other requests
                {
                    return (ms.ToArray(), "image/png");
                }
            }

            //Too big as PNG: flatten onto white and send as JPEG
            System.Windows.Rect rect = new System.Windows.Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
            // JPEG has no transparency, so a white rectangle is painted first and the bitmap drawn
            // over it; transparent areas then come out white.
            System.Windows.Media.DrawingVisual visual = new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null, rect);
                dc.DrawImage(bitmap, rect);
            }
            // At 96 DPI one device-independent unit equals one pixel, so the rectangle drawn above
            // fills this target exactly; Pbgra32 is the pixel format RenderTargetBitmap is given
            // here.
            System.Windows.Media.Imaging.RenderTargetBitmap flat = new System.Windows.Media.Imaging.RenderTargetBitmap(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            flat.Render(visual);

            // Quality 85 matches the JPEG quality used by PrepareImageForAi.
            System.Windows.Media.Imaging.JpegBitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder() { QualityLevel = 85 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(flat));
            using MemoryStream jpgStream = new MemoryStream();
            encoder.Save(jpgStream);
            return (jpgStream.ToArray(), "image/jpeg");
        }

        //Prepare an image file for the AI: pass it through untouched when the format is acceptable and its already small/well-sized (cheapest and lossless), otherwise downscale so the longest side is at most maxDimension and re-encode - PNG when the source was PNG and the result is still under 4MB, else JPEG. Returns the image bytes, the MIME type actually sent, and the width/height (the rendered or downscaled dimensions, not necessarily the originals).
        public static (byte[] bytes, string mediaType, int width, int height) PrepareImageForAi(string filePath, int maxDimension = 1568)
        {
            using SkiaSharp.SKCodec codec = SkiaSharp.SKCodec.Create(filePath) ?? throw new InvalidOperationException("Unsupported or corrupt image format."); //codec rather than bitmap so the encoded format and EXIF orientation can be checked
            // The codec gives the stored size, encoded format and EXIF origin without decoding any
            // pixels yet.
            SkiaSharp.SKImageInfo info = codec.Info;
            int srcW = info.Width;
            int srcH = info.Height;
            FileInfo fileInfo = new FileInfo(filePath);
            // Formats other than PNG, JPEG and WebP, such as GIF, get no media type, are never
            // passed through and end up as JPEG.
            string mediaType = codec.EncodedFormat switch
            {
                SkiaSharp.SKEncodedImageFormat.Png => "image/png",
                SkiaSharp.SKEncodedImageFormat.Jpeg => "image/jpeg",
                SkiaSharp.SKEncodedImageFormat.Webp => "image/webp",
                _ => null //gif stays null and gets re-encoded
            };

            //Pass through untouched only when the file is an accepted format, small enough and in the plain orientation
            if (mediaType != null && srcW <= maxDimension && srcH <= maxDimension && fileInfo.Length <= 2097152 && codec.EncodedOrigin == SkiaSharp.SKEncodedOrigin.TopLeft)
            {
                return (File.ReadAllBytes(filePath), mediaType, srcW, srcH);
            }

            //Decode, then downscale - only ever shrink, small images stay at their own size
            using SkiaSharp.SKBitmap decodedBitmap = SkiaSharp.SKBitmap.Decode(codec);
            using SkiaSharp.SKBitmap srcBitmap = ApplyEncodedOrigin(decodedBitmap, codec.EncodedOrigin);
            // The scale is capped at 1.0, so images are only ever shrunk; e.g. 4000x3000 gives
            // 1568/4000 = 0.392 and a result of 1568x1176.
            double scale = Math.Min(1.0, (double)maxDimension / Math.Max(srcBitmap.Width, srcBitmap.Height));
            int w = Math.Max(1, (int)Math.Round(srcBitmap.Width * scale));
            // Math.Max(1, ...) keeps a very thin image from rounding to zero pixels; e.g. 10000x2
            // scales its short side to 0.31, which becomes 1.
            int h = Math.Max(1, (int)Math.Round(srcBitmap.Height * scale));
            using SkiaSharp.SKBitmap bitmap = scale < 1.0 ? srcBitmap.Resize(new SkiaSharp.SKImageInfo(w, h), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell)) : srcBitmap;
            using SkiaSharp.SKImage image = SkiaSharp.SKImage.FromBitmap(bitmap);

            //PNG when the source was PNG and the result fits under the API's ~4MB per-image ceiling - otherwise drop to JPEG
            if (codec.EncodedFormat == SkiaSharp.SKEncodedImageFormat.Png)
            {
                using SkiaSharp.SKData pngData = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                // 4194304 bytes is 4 MiB. JPEG, WebP and GIF sources skip this branch and always
                // become JPEG.
                if (pngData.Size <= 4194304)
                {
                    return (pngData.ToArray(), "image/png", w, h);
                }
            }
            using SkiaSharp.SKData jpgData = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85);
            // PNG sources that came out over the limit also land here as JPEG.
            return (jpgData.ToArray(), "image/jpeg", w, h);
        }

        //Draws the decoded pixels the way the EXIF origin says they are meant to be seen
        private static SkiaSharp.SKBitmap ApplyEncodedOrigin(SkiaSharp.SKBitmap src, SkiaSharp.SKEncodedOrigin origin)
        {
            // For the plain origin the same bitmap instance is returned, so no copy is made.
            if (origin == SkiaSharp.SKEncodedOrigin.TopLeft)
            {
                return src;
            }
            int W = src.Width;
            int H = src.Height;
            // Besides the existing comment, note that the target swaps width and height for these
            // four origins, so a 4000x3000 RightTop image is drawn into a 3000x4000 bitmap.
            bool swap = (int)origin >= 5; //LeftTop, RightTop, RightBottom and LeftBottom swap width and height
            // The new bitmap keeps the source's colour and alpha settings and changes only the
            // size.
            SkiaSharp.SKBitmap dst = new SkiaSharp.SKBitmap(src.Info.WithSize(swap ? H : W, swap ? W : H));
            using (SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(dst))
            {
                // Each case sets up a canvas transform that maps source pixels to their displayed
                // position, and the single DrawBitmap at the origin below then does the work.
                switch (origin)
                {
                    // Mirror left to right: x becomes W - x.
                    case SkiaSharp.SKEncodedOrigin.TopRight:
                        canvas.Translate(W, 0);
                        canvas.Scale(-1, 1);
                        break;
                    // Rotate 180 degrees: x becomes W - x and y becomes H - y.
                    case SkiaSharp.SKEncodedOrigin.BottomRight:
                        canvas.Translate(W, H);
                        canvas.Scale(-1, -1);
                        break;
                    // Mirror top to bottom: y becomes H - y.
                    case SkiaSharp.SKEncodedOrigin.BottomLeft:
                        canvas.Translate(0, H);
                        canvas.Scale(1, -1);
                        break;
                    // Transpose: rotating 90 degrees and then mirroring maps (x, y) to (y, x).
                    case SkiaSharp.SKEncodedOrigin.LeftTop:
                        canvas.Scale(-1, 1);
                        canvas.RotateDegrees(90);
                        break;
                    // Rotate clockwise: (x, y) goes to (H - y, x), which fills a target H wide and
                    // W high.
                    case SkiaSharp.SKEncodedOrigin.RightTop:
                        canvas.Translate(H, 0);
                        canvas.RotateDegrees(90);
                        break;
                    // Transverse: (x, y) goes to (H - y, W - x).
                    case SkiaSharp.SKEncodedOrigin.RightBottom:
                        canvas.Translate(H, W);
                        canvas.Scale(1, -1);
                        canvas.RotateDegrees(90);
                        break;
                    // Rotate counter-clockwise: (x, y) goes to (y, W - x).
                    case SkiaSharp.SKEncodedOrigin.LeftBottom:
                        canvas.Translate(0, W);
                        canvas.RotateDegrees(-90);
                        break;
                }
                canvas.DrawBitmap(src, 0, 0);
            }
            // A new bitmap is returned that the caller must dispose; PrepareImageForAi does this
            // with its using declaration.
            return dst;
        }
        /// <summary>The text of an argument, its name matched without regard to case; null where it is missing or null. A number or true/false comes as its JSON text.</summary>
        private static string ArgumentText(JsonElement arguments, string name)
        {
            // Non-object arguments, such as an array or a bare string, give null for every name.
            if (arguments.ValueKind != JsonValueKind.Object)
                return null;
            // Properties are scanned in order, so when two names differ only in case the first one
            // wins.
            foreach (JsonProperty property in arguments.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.Null or JsonValueKind.Undefined => null,
                        _ => property.Value.GetRawText()
                    };
            }
            return null;
        }
    }
}
