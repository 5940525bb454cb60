/*
 * Turns JSON tool arguments into actions on the open document or on application settings, and
 * returns a text report whose lines are joined with newlines. An import template is validated,
 * trimmed to its usable field maps, given the file picked by PromptUserForFile when its path is
 * "<prompt>", checked against permissions, and then run and/or saved as one pipe-delimited
 * settings entry. AddProducts and CloneProducts build each product and pass it to FinishAiProduct,
 * which applies classifications and properties, adds the product and collects its undo step.
 * RecordAiProducts then wraps all of one call's steps in a single undo. PromptUserForFile must run
 * before a template can use "<prompt>", because they share SpannerApp.filePromptResult.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Path = System.IO.Path;
using static Spanner2.AiTools;
using static Spanner2.AiDataTransferModels;

namespace Spanner2
{
   public static partial class AiTools
   {
      // Apply an AI-supplied template definition, optionally executing it on the open document and/or saving it as a named template.
      [RequiresUIThread]
      public static string CreateExcelClassificationsImportTemplate(JsonElement arguments, string CallID = "")
      {
         // Collects the report lines. An exception adds its message here instead of propagating,
         // so the caller always gets text back.
         List<string> ret = new List<string>();
         try
         {
            // Case-insensitive matching lets "templateDefinition" or "templatedefinition" bind to
            // TemplateDefinition.
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };
            var fReq = JsonSerializer.Deserialize<CreateExcelClassificationsImportTemplateRequest>(arguments, options);
            // The null-conditional covers a request that deserializes to null, such as a JSON
            // null, which gets the same answer as a missing definition.
            ExcelClassificationsImportTemplate fImportTemplateDefinition = fReq?.TemplateDefinition;
            if (fImportTemplateDefinition == null)
               return "No TemplateDefinition supplied: read GetGuide 'Classification Import Setup' for its schema.";
            // Every missing part is gathered first, so one reply names all of them rather than
            // only the first one found.
            List<string> issues = new();
            if (string.IsNullOrWhiteSpace(fImportTemplateDefinition.TemplateName)) issues.Add("TemplateName");
            if (string.IsNullOrWhiteSpace(fImportTemplateDefinition.ExcelKeyHeader)) issues.Add("ExcelKeyHeader");
            if (string.IsNullOrWhiteSpace(fImportTemplateDefinition.SpannerKey)) issues.Add("SpannerKey");
            // FieldMaps passes when at least one entry has both an ExcelHeading and a SpannerCode;
            // null or half-filled entries alongside it are allowed here and dropped just below.
            if (fImportTemplateDefinition.FieldMaps == null || !fImportTemplateDefinition.FieldMaps.Any(fm => fm != null && !string.IsNullOrWhiteSpace(fm.ExcelHeading) && !string.IsNullOrWhiteSpace(fm.SpannerCode)))
               issues.Add("FieldMaps (each with ExcelHeading and SpannerCode)");
            if (issues.Count > 0)
               return "Not run or saved: TemplateDefinition needs " + string.Join(", ", issues) + ". Read GetGuide 'Classification Import Setup' for its schema.";
            // The record copy keeps only the usable maps, so neither the import nor the saved
            // entry meets a null or blank map. For example, three maps where one has a blank
            // SpannerCode leave two.
            fImportTemplateDefinition = fImportTemplateDefinition with { FieldMaps = fImportTemplateDefinition.FieldMaps.Where(fm => fm != null && !string.IsNullOrWhiteSpace(fm.ExcelHeading) && !string.IsNullOrWhiteSpace(fm.SpannerCode)).ToList() };
            // "<prompt>" as the file path means "use the file the user just picked with PromptUserForFile".
            if (string.Equals(fImportTemplateDefinition.FilePath?.Trim(), "<prompt>", StringComparison.OrdinalIgnoreCase))
            {
               // PromptUserForFile sets this to the picked path, or to empty when the user
               // cancels, so after a cancelled prompt "<prompt>" is refused here.
               if (string.IsNullOrEmpty(SpannerApp.filePromptResult))
                  return "No file has been picked with PromptUserForFile, so '<prompt>' can't be used: call PromptUserForFile first, or give the file's path.";
               fImportTemplateDefinition = fImportTemplateDefinition with { FilePath = SpannerApp.filePromptResult };
            }
            // fReq is rebuilt so every later read of fReq.TemplateDefinition sees the filtered
            // maps and the resolved path.
            fReq = fReq with { TemplateDefinition = fImportTemplateDefinition };
            // Each action is gated on its own permission: executing an import reads a file, saving a template writes settings.
            string refusal = fReq.executeNow ? AiPermissionRefusal(AiPermission.ReadFiles, "importing classifications from a file", " Call it again with executeNow false to only save the template.") : null;
            refusal ??= fReq.save ? AiPermissionRefusal(AiPermission.WriteSettings, "saving an import template", " Call it again with save false to import once without saving it.") : null;
            if (refusal != null)
               return refusal;

            // executeNow and save are independent. When both are set, the import runs first and
            // the template is saved afterwards.
            if (fReq.executeNow)
            {
               if (SpannerApp.SelectedDocument == null)
                  ret.Add("No open document, template could not be executed");
               else
               {
                  // Keeps the head of Undos from before the import, so that a different undo
                  // afterwards can be recognised as coming from this import.
                  DoingObj latestBefore = SpannerApp.SelectedDocument == null || SpannerApp.SelectedDocument.Undos.Count == 0 ? null : SpannerApp.SelectedDocument.Undos.First();
                  // The import runs inside the constructor, and its report is read back from
                  // aiResult.
                  ClassificationImport fClassificationImport = new ClassificationImport(fReq.TemplateDefinition, SpannerApp.SelectedDocument);
                  if (string.IsNullOrEmpty(fClassificationImport.aiResult))
                     ret.Add("No data on template execution");
                  else
                     ret.Add(fClassificationImport.aiResult);
                  // The call ID is written only when the latest undo is a different object from
                  // the one seen before, so an older step is never relabelled with this call's ID.
                  DoingObj latestUndo = LatestUndo(latestBefore);
                  if (latestUndo != null && !ReferenceEquals(latestBefore, latestUndo))
                     latestUndo.callID = CallID;
               }
            }
            if (fReq.save)
            {
               // The transform is saved as a number code. Case and surrounding spaces are ignored,
               // two aliases map to each code, and null, blank or unknown names give 0. For
               // example, " UPC13" becomes "upc13", which gives 1.
               int iTransform;
               switch ((fReq.TemplateDefinition.ExcelIDTransform ?? "None").Trim().ToLowerInvariant())
               {
                  case "none": case "": iTransform = 0; break;
                  case "padto13": case "upc13": iTransform = 1; break;
                  case "padto8or13": case "upc813": iTransform = 2; break;
                  case "appendcheckdigit": case "addcheckdigit": iTransform = 3; break;
                  case "circana": case "circanamediumtoupc": iTransform = 4; break;
                  case "extractbarcodefromtext": case "extract8or13": iTransform = 5; break;
                  default: iTransform = 0; break;
               }
               // The entry's fields are name, path, sheet, header row, key header, transform code
               // and Spanner key, followed by one heading/code pair per map, all joined with "|".
               // A template with one map therefore has nine fields. Pipes inside sheet names,
               // headers and codes are written as "<pipe>" so they don't split fields.
               List<string> fEntry = new List<string>
               {
                  fReq.TemplateDefinition.TemplateName,
                  fReq.TemplateDefinition.FilePath,
                  (fReq.TemplateDefinition.SheetName ?? string.Empty).Replace("|", "<pipe>"),
                  fReq.TemplateDefinition.HeaderRow.ToString(),
                  fReq.TemplateDefinition.ExcelKeyHeader.Replace("|", "<pipe>"),
                  iTransform.ToString(),
                  fReq.TemplateDefinition.SpannerKey
               };
               foreach (ExcelClassificationsImportFieldMap fieldMap in fReq.TemplateDefinition.FieldMaps)
               {
                  fEntry.Add(fieldMap.ExcelHeading.Replace("|", "<pipe>"));
                  fEntry.Add(fieldMap.SpannerCode.Replace("|", "<pipe>"));
               }
               // The pipe after the name stops "Sales" from matching a "Sales2|…" entry. The
               // comparison is case-sensitive.
               if (Spanner2.Properties.Settings.Default.ClassificationsImport.OfType<string>().Any(s => s.StartsWith(fReq.TemplateDefinition.TemplateName + "|")))
               {
                  // The existing entry is replaced at its own index, so the order of the saved
                  // templates is kept.
                  string exiting = Spanner2.Properties.Settings.Default.ClassificationsImport.OfType<string>().First(s => s.StartsWith(fReq.TemplateDefinition.TemplateName + "|"));
                  int idx = Spanner2.Properties.Settings.Default.ClassificationsImport.IndexOf(exiting);
                  Spanner2.Properties.Settings.Default.ClassificationsImport.RemoveAt(idx);
                  Spanner2.Properties.Settings.Default.ClassificationsImport.Insert(idx, string.Join("|", fEntry));
                  ret.Add(fEntry[0] + " classification import template replaced");
               }
               else
               {
                  Spanner2.Properties.Settings.Default.ClassificationsImport.Add(string.Join("|", fEntry));
                  ret.Add(fEntry[0] + " classification import template added");
               }
               // Raises a change notification for ClassificationsImports, so anything bound to it
               // can refresh with the new list.
               MainWindow.SharedApp.CallPropertyChanged("ClassificationsImports");
            }
         }
         catch (Exception ex)
         {
            // Lines already added are kept. For example, an import result still comes back if the
            // save step then throws.
            ret.Add(ex.Message);
         }
         return string.Join("\n", ret);
      }

      // Prompts the user to pick a file; the picked path is remembered for a later "<prompt>" file path.
      [RequiresUIThread]
      public static string PromptUserForFile(JsonElement arguments, string CallID = "")
      {
         try
         {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
               PropertyNameCaseInsensitive = true
            };

            // The dialog is configured only when the arguments are a JSON object. Otherwise Title
            // and Filter stay empty, and the call only reports them as not set.
            Microsoft.Win32.OpenFileDialog fc = new Microsoft.Win32.OpenFileDialog();
            if (arguments.ValueKind == JsonValueKind.Object)
            {
               // Accept both the lowercase and the capitalised casings.
               if (arguments.TryGetProperty("title", out var titleProperty))
               {
                  fc.Title = titleProperty.GetString();
               }
               else if (arguments.TryGetProperty("Title", out var titlePropertyAlt))
               {
                  fc.Title = titlePropertyAlt.GetString();
               }
               if (arguments.TryGetProperty("filter", out var filterProperty))
               {
                  fc.Filter = filterProperty.GetString();
               }
               else if (arguments.TryGetProperty("Filter", out var filterPropertyAlt))
               {
                  fc.Filter = filterPropertyAlt.GetString();
               }
               if (arguments.TryGetProperty("defaultExt", out var defaultExtProperty))
               {
                  fc.DefaultExt = defaultExtProperty.GetString();
               }
               else if (arguments.TryGetProperty("DefaultExt", out var defaultExtPropertyAlt))
               {
                  fc.DefaultExt = defaultExtPropertyAlt.GetString();
               }
               // GetBoolean throws for anything but true or false. The catch below returns that
               // error as the reply.
               if (arguments.TryGetProperty("addExtension", out var addExtensionProperty))
                  fc.AddExtension = addExtensionProperty.GetBoolean();
               else if (arguments.TryGetProperty("AddExtension", out var addExtensionPropertyAlt))
                  fc.AddExtension = addExtensionPropertyAlt.GetBoolean();
            }
            List<string> result = new List<string>();
            // Title and Filter are both required. If both are missing, both messages come back
            // joined by a space, no dialog is shown, and filePromptResult is left unchanged.
            if (string.IsNullOrEmpty(fc.Title)) result.Add("OpenFileDialog Title not set");
            if (string.IsNullOrEmpty(fc.Filter)) result.Add("OpenFileDialog Filter not set");
            if (result.Count == 0)
            {
               // ShowDialog returns a nullable bool, and a null result is treated the same as a
               // cancel.
               if (fc.ShowDialog().GetValueOrDefault())
               {
                  // Stored for CreateExcelClassificationsImportTemplate, which reads it for a
                  // "<prompt>" file path.
                  SpannerApp.filePromptResult = fc.FileName;
                  return SpannerApp.filePromptResult;
               }
               SpannerApp.filePromptResult = string.Empty;   // the prompt was cancelled, so nothing stale must survive to be mistaken for a pick
               return "Dialog closed without the user selecting a file.";
            }
            return string.Join(" ", result);
         }
         catch (Exception ex)
         {
            return ex.Message;
         }
      }

      // Lists the ID / Name lines of a product library's specific products.
      [RequiresUIThread]
      public static string GetProductLibrarySpecificProducts(JsonElement arguments, string callID = "")
      {
         if (SpannerApp.SelectedDocument == null)
            return "No open documents";
         List<string> ret = new List<string>();
         try
         {
            // Keeps the head of Undos before the lookup, so any undo step the lookup creates can
            // be tagged with this call's ID afterwards.
            DoingObj fDoingObj = SpannerApp.SelectedDocument.Undos.FirstOrDefault();
            JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var fRequest = JsonSerializer.Deserialize<GetProductLibrarySpecificProductsRequest>(arguments, options);
            // A named saved library takes precedence over LibraryDefinition, as
            // ResolveProductLibrary decides.
            ProductLibraryInterfaceObj lib = ResolveProductLibrary(fRequest.ProductLibraryName, fRequest.LibraryDefinition, out string libError);
            if (lib == null)
               return libError;
            // Produces one "ID / Name" line per product. When no products come back, the reply is
            // an empty string.
            ret.AddRange(SpannerApp.SelectedDocument.ProductLibraryGetProducts(lib, fRequest.IDs).Select(pr => pr.ID + " / " + pr.Name));
            DoingObj latestUndo = LatestUndo(fDoingObj);
            if (latestUndo != null && !ReferenceEquals(fDoingObj, latestUndo))
               latestUndo.callID = callID;
         }
         catch (Exception ex)
         {
            ret.Add(ex.Message);
         }
         return string.Join("\n", ret);
      }

      // Adds AI-proposed new products to the open document, each with its dimensions, properties and classifications applied.
      [RequiresUIThread]
      public static string AddProducts(JsonElement arguments, string callID = "")
      {
         if (SpannerApp.SelectedDocument == null)
            return "No open documents";
         DocumentObj doc = SpannerApp.SelectedDocument;
         List<string> ret = new List<string>();
         List<DoingObj> newProducts = new List<DoingObj>();
         bool unverified = true;
         try
         {
            // AllowReadingFromString lets quoted numbers such as "12.5" bind to Height, Width and
            // Depth.
            JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
            var fRequest = JsonSerializer.Deserialize<AddProductsRequest>(arguments, options);
            if (fRequest?.Products == null || fRequest.Products.Count == 0)
               return "No Products supplied";
            unverified = fRequest.Unverified;
            // Seeded with the document's IDs and compared without regard to case. Each accepted ID
            // is added as it goes, which also rejects repeats within one request. For example,
            // "a1" is refused when "A1" already exists.
            HashSet<string> ids = new HashSet<string>(doc.Products.Select(pr => pr.ID), StringComparer.OrdinalIgnoreCase);
            // Null entries in Products are skipped without any report line.
            foreach (NewProduct newProduct in fRequest.Products.Where(p => p != null))
            {
               // The try is per product, so one failing product adds an error line and the rest
               // are still processed.
               try
               {
                  string id = newProduct.ID?.Trim();
                  if (string.IsNullOrEmpty(id))
                  {
                     ret.Add("'" + newProduct.Name + "' not added: no ID");
                     continue;
                  }
                  if (!ids.Add(id))
                  {
                     ret.Add(id + " not added: a product with this ID already exists");
                     continue;
                  }
                  ProductObj product = new ProductObj(doc) { ID = id, Name = newProduct.Name ?? string.Empty, UPC = newProduct.UPC ?? string.Empty };
                  // Height, Width and Depth go in first, followed by Properties in the order
                  // given. FinishAiProduct applies them in this order.
                  var characteristics = new List<KeyValuePair<string, object>>();
                  if (newProduct.Height.HasValue)
                     characteristics.Add(new KeyValuePair<string, object>("Height", newProduct.Height.Value));
                  if (newProduct.Width.HasValue)
                     characteristics.Add(new KeyValuePair<string, object>("Width", newProduct.Width.Value));
                  if (newProduct.Depth.HasValue)
                     characteristics.Add(new KeyValuePair<string, object>("Depth", newProduct.Depth.Value));
                  if (newProduct.Properties != null)
                     characteristics.AddRange(newProduct.Properties);
                  ret.Add("Added " + FinishAiProduct(doc, product, newProduct.Classifications, characteristics, unverified, "Add Product", newProducts));
               }
               catch (Exception exMax)
               {
                  ret.Add(newProduct.ID + " error: " + exMax.Message);
               }
            }
         }
         catch (Exception ex)
         {
            ret.Add(ex.Message);
         }
         // Called outside the try, so products added before an exception are still recorded as one
         // undo.
         RecordAiProducts(doc, newProducts, unverified, callID, ret, "AI Add Products");
         return string.Join("\n", ret);
      }

      // Clones products. Each clone starts from a copy of its source product record — the one in the document, or in the named product library when the product isn't in the document — takes its own ID, name and UPC, and then gets the requested classifications and extra properties applied.
      [RequiresUIThread]
      public static string CloneProducts(JsonElement arguments, string callID = "")
      {
         if (SpannerApp.SelectedDocument == null)
            return "No open documents";
         DocumentObj doc = SpannerApp.SelectedDocument;
         List<string> ret = new List<string>();
         List<DoingObj> newProducts = new List<DoingObj>();
         bool unverified = true;
         try
         {
            JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
            var fRequest = JsonSerializer.Deserialize<CloneProductsRequest>(arguments, options);
            if (fRequest?.Clones == null || fRequest.Clones.Count == 0)
               return "No Clones supplied";
            unverified = fRequest.Unverified;
            // The library, its table and the key column are only set when a library is named or
            // defined. Otherwise sources can come only from the document.
            ProductLibraryInterfaceObj lib = null;
            DataTable table = null;
            int keyColumn = -1;
            if (fRequest.ProductLibraryName != null || fRequest.LibraryDefinition != null)
            {
               lib = ResolveProductLibrary(fRequest.ProductLibraryName, fRequest.LibraryDefinition, out string libError);
               if (lib == null)
                  return libError;
               // The table is read once and reused for every clone in the request.
               table = lib.ProductTable();
               if (table == null)
                  return "Product library " + lib.Name + " could not be read";
               keyColumn = lib.KeyColumnIndex(table);
            }
            HashSet<string> ids = new HashSet<string>(doc.Products.Select(pr => pr.ID), StringComparer.OrdinalIgnoreCase);
            foreach (ProductClone clone in fRequest.Clones.Where(c => c != null))
            {
               try
               {
                  string id = clone.ID?.Trim();
                  // An exact-case match is tried first, so an exact ID wins over one that differs
                  // only in case.
                  ProductObj sourceProduct = doc.Products.FirstOrDefault(pr => pr.ID == clone.SourceID);
                  if (sourceProduct == null)
                     sourceProduct = doc.Products.FirstOrDefault(pr => string.Equals(pr.ID, clone.SourceID, StringComparison.OrdinalIgnoreCase));
                  bool fromLibrary = false;
                  if (sourceProduct == null && lib != null)
                  {
                     // The library is searched only when the document has no product with that
                     // source ID.
                     sourceProduct = LibraryProduct(lib, table, keyColumn, clone.SourceID, doc);
                     fromLibrary = sourceProduct != null;
                  }
                  // Checks run in this order: missing ID, then missing source, then duplicate ID.
                  // Only the first failing check is reported for a clone.
                  if (string.IsNullOrEmpty(id))
                  {
                     ret.Add("'" + clone.Name + "' not cloned: no ID");
                     continue;
                  }
                  if (sourceProduct == null)
                  {
                     ret.Add(id + " not cloned: source product " + clone.SourceID + " not found" + (lib == null ? string.Empty : " in the document or library"));
                     continue;
                  }
                  if (!ids.Add(id))
                  {
                     ret.Add(id + " not cloned: a product with this ID already exists");
                     continue;
                  }
                  ProductObj product = sourceProduct.Clone(false);
                  product.ID = id;
                  product.Name = string.IsNullOrEmpty(clone.Name) ? sourceProduct.Name : clone.Name;
                  // The UPC is never inherited from the source. It is empty unless the clone gives
                  // one.
                  product.UPC = clone.UPC ?? string.Empty;
                  product.ImageOverride = string.Empty;   // the clone's own image, not the source's
                  product.SelectedInList = false;
                  // When the source is the clone's predecessor, the source and its matches become the clone's matches.
                  if (clone.Predecessor)
                  {
                     // A source without an ID, which can happen for a library row, is referred to
                     // by the requested SourceID instead.
                     string sourceRef = string.IsNullOrEmpty(sourceProduct.ID) ? clone.SourceID : sourceProduct.ID;
                     // The source goes ahead of its own matches, then blanks and the clone's own
                     // ID are removed and case-insensitive duplicates are dropped. For example,
                     // source "P1" with matches ["P0","p1","NEW"], cloned to "new", leaves P1 and
                     // P0.
                     foreach (string match in sourceProduct.Matches.Prepend(sourceRef).Where(c => !string.IsNullOrEmpty(c) && !string.Equals(c, id, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
                        product.Matches.Add(match);
                  }
                  // A copy of the properties list, so the Colour that FinishAiProduct may insert
                  // does not change the request's list.
                  var characteristics = clone.Properties == null ? new List<KeyValuePair<string, object>>() : new List<KeyValuePair<string, object>>(clone.Properties);
                  // Gives text such as "Cloned P1 (library) to NEW Widget".
                  string result = "Cloned " + sourceProduct.ID + (fromLibrary ? " (library)" : string.Empty) + " to " + FinishAiProduct(doc, product, clone.Classifications, characteristics, unverified, "Clone Product", newProducts);
                  if (product.Matches.Count > 0)
                     result += "; matches " + string.Join(", ", product.Matches);
                  ret.Add(result);
               }
               catch (Exception exMax)
               {
                  ret.Add(clone.ID + " error: " + exMax.Message);
               }
            }
         }
         catch (Exception ex)
         {
            ret.Add(ex.Message);
         }
         RecordAiProducts(doc, newProducts, unverified, callID, ret, "AI Clone Products");
         return string.Join("\n", ret);
      }
         // The product library to use: the saved one named, or else the definition given. Null, with the reason in error, when neither gives one.
      static ProductLibraryInterfaceObj ResolveProductLibrary(string name, ProductLibraryInterface definition, out string error)
      {
         error = null;
         if (!string.IsNullOrWhiteSpace(name))
         {
            // An exact name match is tried first, then one ignoring case. The given name is
            // trimmed before comparing.
            ProductLibraryInterfaceObj named = SpannerApp.ProductLibraries.FirstOrDefault(pl => pl.Name == name.Trim())
               ?? SpannerApp.ProductLibraries.FirstOrDefault(pl => string.Equals(pl.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (named != null)
               return named;
            // A name with no saved library falls through to the definition when one is given. Only
            // when there is no definition does it fail with the list of saved names.
            if (definition == null)
            {
               error = "No product library named " + name + ". The saved ones: " + (SpannerApp.ProductLibraries.Count == 0 ? "none" : string.Join(", ", SpannerApp.ProductLibraries.Select(pl => pl.Name)));
               return null;
            }
         }
         if (definition == null)
         {
            error = "Name a product library in ProductLibraryName, or define one in LibraryDefinition (GetGuide 'Product Library Setup').";
            return null;
         }
         return SpannerProductLibraryInterfaceFromAPISettings(definition);
      }

      // The product in a library table whose key column holds id (ignoring case), read as a new product of doc; null when there is none.
      static ProductObj LibraryProduct(ProductLibraryInterfaceObj lib, DataTable table, int keyColumn, string id, DocumentObj doc)
      {
         // Returns null at once for a missing table, an out-of-range key column or a blank id.
         if (table == null || keyColumn < 0 || keyColumn >= table.Columns.Count || string.IsNullOrWhiteSpace(id))
            return null;
         // Rows are scanned in order and the first match wins. Both the cell and the id are
         // trimmed and compared ignoring case, and a DBNull cell converts to an empty string.
         DataRow row = table.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals(Convert.ToString(r[keyColumn])?.Trim(), id.Trim(), StringComparison.OrdinalIgnoreCase));
         if (row == null)
            return null;
         // The product is created for doc but not added to it here; CloneProducts adds only the
         // clone, through FinishAiProduct.
         ProductObj product = new ProductObj(doc);
         lib.ReadDataRow(row, product, lib.UpdateSequence(table));
         return product;
      }

      // Gives a new product its classifications (by heading) and properties, flags it unverified when asked (unless a Colour is given),
      // adds it to the document and keeps its undo step in newProducts. Returns its ID and name, with whatever could not be set.
      static string FinishAiProduct(DocumentObj doc, ProductObj product, Dictionary<string, object> classifications, List<KeyValuePair<string, object>> characteristics, bool unverified, string doingAction, List<DoingObj> newProducts)
      {
         List<string> issues = new List<string>();
         if (classifications != null)
         {
            foreach (KeyValuePair<string, object> classification in classifications)
            {
               // Headings are matched exactly first, then ignoring case. An unknown heading is
               // reported and skipped, and the remaining classifications are still applied.
               string heading = classification.Key?.Trim() ?? string.Empty;
               int index = doc.ClassificationHeadings.IndexOf(heading);
               if (index < 0)
                  index = doc.ClassificationHeadings.ToList().FindIndex(h => h.Equals(heading, StringComparison.OrdinalIgnoreCase));
               if (index < 0)
               {
                  issues.Add("no classification " + classification.Key);
                  continue;
               }
               // Pads the classification list with empty strings up to the heading's position. For
               // example, a product with 2 entries and index 4 gets 3 empty strings, making 5
               // entries.
               while (product.Classifications.Count <= index)
                  product.Classifications.Add(string.Empty);
               // The invariant culture keeps decimal values culture-independent, so 1.5 is stored
               // as "1.5" whatever the user's locale.
               product.Classifications[index] = Convert.ToString(AiValue(classification.Value), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
         }
         // A given Colour or Color, in any case and with spaces ignored, overrides the unverified
         // flag. Otherwise the flag colour is inserted first, ahead of the other properties.
         if (unverified && !characteristics.Any(c => string.Equals(c.Key?.Replace(" ", string.Empty), "Colour", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Key?.Replace(" ", string.Empty), "Color", StringComparison.OrdinalIgnoreCase)))
            characteristics.Insert(0, new KeyValuePair<string, object>("Colour", UnverifiedProductColour));
         foreach (KeyValuePair<string, object> characteristic in characteristics)
         {
            // A non-null result from SetNewProductProperty is an issue text, which is collected
            // here instead of stopping the product.
            string issue = SetNewProductProperty(product, characteristic.Key ?? string.Empty, AiValue(characteristic.Value));
            if (issue != null)
               issues.Add(issue);
         }
         // The product joins the document straight away. Its DoingObj is only collected here and
         // goes into the undo history later, through RecordAiProducts.
         doc.Products.Add(product);
         newProducts.Add(new DoingObj(doc) { doingAction = doingAction, targetObject = product });
         // Gives text such as "NEW Widget (not set: no classification Brand)".
         return product.ID + " " + product.Name + (issues.Count > 0 ? " (not set: " + string.Join("; ", issues) + ")" : string.Empty);
      }

      // Records the products added in one call as one undo, tagged with the call's ID, and says how many there were.
      static void RecordAiProducts(DocumentObj doc, List<DoingObj> newProducts, bool unverified, string callID, List<string> ret, string doingAction)
      {
         // Nothing is added to the undo history when no product was added.
         if (newProducts.Count == 0)
         {
            ret.Add("No products added");
            return;
         }
         // One undo holds the whole list in referenceObject1, so a single UndoLast removes every
         // product from this call.
         doc.AddUndo(new DoingObj(doc) { doingAction = doingAction, referenceObject1 = newProducts, callID = callID });
         // For example, two products with the unverified flag give "2 products added, flagged
         // unverified (coloured …). UndoLast removes them."
         ret.Add(newProducts.Count + (newProducts.Count == 1 ? " product" : " products") + " added" + (unverified ? ", flagged unverified (coloured " + UnverifiedProductColour + ")" : string.Empty) + ". UndoLast removes them.");
      }
   }
}
