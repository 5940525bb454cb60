/*
 * Builds the catalogue of automation commands: one AutomationCommandInfo per command, giving its
 * name, a help text for each of its two parameters, a description and an AutomationEffect that
 * says what the command acts on. The single method creates a fresh list on every call and appends
 * the entries in a fixed order, so callers see them in the order written here, not sorted by name.
 * Commands that read or write files or settings also pass an IsInteractive flag and an array of
 * AiTools.AiPermission values, while the rest leave those arguments out. Nothing here checks the
 * entries, so names and help texts go out exactly as they are written.
 */
using System.Collections.Generic;

namespace Spanner2
{
  public static partial class SpannerFunctions
  {
    /// <summary>
    /// Returns a new list on each call, so a caller that sorts, filters or appends to it changes
    /// only its own copy. Each entry's arguments run in this order: name, Parameter1 help,
    /// Parameter2 help, description and effect. The description texts refer to the two help slots
    /// as Parameter1 and Parameter2.
    /// </summary>
    public static List<AutomationCommandInfo> AutomationCommandInfos()
    {
      // Entries keep the order of the Add calls below. That puts Add Bar after Add Document and
      // leaves Redo last, so any alphabetical order a consumer wants has to be applied there.
      List<AutomationCommandInfo> rList = new();
      // The preset-adding commands read Parameter1 as a setting index, a setting name, or blank
      // for the first setting. The literal NOTUSED stands in each help slot the command ignores.
      rList.Add(new AutomationCommandInfo("Add Bay", 
        "Index of setting, or name of setting, or blank=first setting",
        "NOTUSED", "Adds a new bay to the active planogram using a preset bay from settings", AutomationEffect.Document));
      // In the C# literal each \\ is a single backslash, so the help reads Code \ Group \
      // Description \ Type \ Calculation String. Going by the description, a code such as cMARGIN
      // with type Product Double fits. A Calculation String like (A - B) / C keeps each operator
      // between two single codes or bracketed groups.
      rList.Add(new AutomationCommandInfo("Add Calculated Measure", 
        "Code \\ Group \\ Description \\ Type \\ Calculation String", "No Fmt Desc \\ No Fmt Format \\  No Fmt Scale \\ No Fmt Desc \\ No Fmt Format \\  No Fmt Scale",
        "Adds a calculated measure to the document, or changes the one with that code. Separate Parameter1's fields with backslashes (write <backSlash> for a backslash in a field). Code is c then capitals and digits, e.g. cMARGIN; Type is Product or Position then Double or String, e.g. Product Double; bracket the Calculation String so each operator joins two single codes, numbers or bracketed groups. Parameter2 is optional: a number format such as N0 or N2", AutomationEffect.Document));
      // Parameter2 here is optional rather than NOTUSED. A blank value leaves the insert position
      // to the command.
      rList.Add(new AutomationCommandInfo("Add Classification", "Classification name", 
        "Optional index to insert at", 
        "Use this command to add a new classification to the document", AutomationEffect.Document));
      // The four Add Default entries take no parameters and draw what they add from the user's
      // settings. Only the calculated-measure entry states that entries with an existing code are
      // updated.
      rList.Add(new AutomationCommandInfo("Add Default Calculated Measures", "NOTUSED", "NOTUSED", 
        "Use this command to add default calculated measures specified in the settings, updating those with the same code", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Default Classifications", "NOTUSED", "NOTUSED", 
        "Use this command to add default classifications specified in the settings", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Default Measures", "NOTUSED", "NOTUSED", 
        "Use this command to add default measures specified in the settings", AutomationEffect.Document)); 
      rList.Add(new AutomationCommandInfo("Add Default Movement", "NOTUSED", "NOTUSED",
        "Use this command to add default movement protocol specified in the settings", AutomationEffect.Document));
      // Add Document is tagged AutomationEffect.Open rather than Document, which groups it with
      // Open PLNX and Open Document. Add Planogram, which adds inside the current document, stays
      // Document.
      rList.Add(new AutomationCommandInfo("Add Document", "NOTUSED", "NOTUSED", 
        "Use this command to add a create a new blank document", AutomationEffect.Open));
      rList.Add(new AutomationCommandInfo("Add Bar", 
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset hanging bar to the planogram defined in the settings", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Pegboard", 
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset pegboard to the planogram defined in the settings", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Pegboard Multi",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset multi-pegboard to the planogram defined in the settings", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Chest",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset chest to the planogram defined in the settings", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Curved Shelf",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset curved shelf to the planogram defined in the settings", AutomationEffect.Document));
      // Plain measure codes are capitals and digits only, while Add Calculated Measure's codes
      // begin with a lowercase c, for example MARGIN against cMARGIN. Hide takes the words True or
      // False.
      rList.Add(new AutomationCommandInfo("Add Measure", 
        "Code \\ Short Description \\ Long Description \\ Hide \\ Calculation String \\ Criteria \\ Preset Value", "No Fmt Desc \\ No Fmt Format \\  No Fmt Scale \\ No Fmt Desc \\ No Fmt Format \\  No Fmt Scale",
        "Adds a measure to the document, or changes the measure with that code. Separate Parameter1's fields with backslashes; only Code and Short Description are needed (write <backSlash> for a backslash in a field). Codes are capitals and digits, Hide is True or False, and bracket a Calculation String so each operator joins two single codes, numbers or bracketed groups. Parameter2 is optional: a number format such as N0 or N2", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Pallet",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset pallet to the planogram defined in the settings", AutomationEffect.Document));
      // Add Planogram takes no parameters and, unlike the fixture commands around it, uses no
      // preset from settings.
      rList.Add(new AutomationCommandInfo("Add Planogram", "NOTUSED", "NOTUSED", "Adds a blank planogram to the document", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Point of Sale",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset point of sale to the planogram defined in the settings", AutomationEffect.Document));
      // Parameter2 blank appends the new outlet at the end of the list, while a number gives the
      // index to insert it at.
      rList.Add(new AutomationCommandInfo("Add Outlet", "Outlet Name", "Index, blank=add at end", "Adds a new outlet to the document with blank data for each product", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Shelf",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset shelf to the planogram defined in the settings", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Add Table",
        "Index of setting, or name of setting, or blank=first setting", "NOTUSED",
        "Adds a preset table to the planogram defined in the settings", AutomationEffect.Document));
      // Calculate takes no parameters and recomputes every calculated measure for products and
      // positions. It therefore belongs after commands that change the values those calculations
      // read.
      rList.Add(new AutomationCommandInfo("Calculate", "NOTUSED", "NOTUSED",
        "Calculates all calculated measures for products and positions", AutomationEffect.Document));
      // This entry and the next pass null as the description but still carry help for both
      // parameters.
      rList.Add(new AutomationCommandInfo("Calculate Classification Sizes", "Vessel Size Classification", "Logic, L=1000ml Kg=1000g", null, AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Calculate Products Sizes", "Vessel Size Classification", "Optional Pack Count Classification", null, AutomationEffect.Document));
      // Case Rule, Minimum Days Cover and Desired Days Cover share one target syntax: a planogram
      // name, index or ID, All for every planogram, or blank for the selected one. Parameter2 is
      // the value set on each target.
      rList.Add(new AutomationCommandInfo("Case Rule", "Planogram name, planogram index, planogram ID, All, blank = selected planogram",
        "Value", "Sets the case rule for a planogram", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Minimum Days Cover", "Planogram name, planogram index, planogram ID, All, blank = selected planogram",
        "Value", "Sets the minimum days cover for a planogram", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Desired Days Cover", "Planogram name, planogram index, planogram ID, All, blank = selected planogram",
        "Value", "Sets the desired days cover for a planogram", AutomationEffect.Document));
      // Angles are whole hundredths of a degree, so 15 degrees is 1500 and 22.5 degrees is 2250.
      rList.Add(new AutomationCommandInfo("Change Angle", "Angle Down, Slope, Angle Right, Merchandise Angle", "100 * Angle in degrees",
        "Changes angle specified in the first parameter by the second parameter for the selected object", AutomationEffect.Document));
     // Lengths are in microns: 1000000 is 1 m, so 900 mm is 900000 and a height of 1.2 m is
     // 1200000.
     rList.Add(new AutomationCommandInfo("Change Dimension", "Property code for dimension", "Value in microns e.g. 1000000 = 1m",
        "Changes the Dimension property e.g. Height, Width, Depth to a value specified in microns", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Change Flow", "Left to Right, Right to Left, Spread Even, Facings, Manual", "NOTUSED",
        "Changes the flow of the selected object if that is a fitting to the value specified", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Change Leg Display", "None, Block, Sides, or Legs", "NOTUSED",
        "Changes the leg display of the selected object if that is a fitting to the value specified", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Change Obstructs", "Obstruct, Not-Obstruct, or blank to toggle", "NOTUSED",
        "Changes whether the selected object, if it is point of sale, obstructs position flow on fittings", AutomationEffect.Document));
      // Top of Fitting sits in the same list as X, Y and Z, and its value uses the same micron
      // units.
      rList.Add(new AutomationCommandInfo("Change Position", "X, Y, Z, Top of Fitting", "Value in microns e.g. 1000000 = 1m",
        "Changes the location of the selected object e.g. X, Y, Z", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Change Position Cover", "Value", "NOTUSED",
        "Changes the position cover of the selected object if that is a fitting to the value specified", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Change Txt", "Value", "NOTUSED",
        "Changes the text displayed of the selected object if that is a point of sale to the value specified", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Change Z Flow", "Front to Back, Back to Front, Spread Even, Facings", "NOTUSED",
        "Changes the Z flow of the selected object if that is a chest to the value specified", AutomationEffect.Document));
     // Only values of exactly 7 or 12 digit characters change. A 7-digit value becomes 8 digits
     // and a 12-digit value becomes 13, each by appending the check digit. Parameter2 set to 7 or
     // 12 limits the command to that length, and blank handles both.
     rList.Add(new AutomationCommandInfo("Check Digit", "Source Property Name Classification Name or Index (blank=UPC)",
       "7, 12 (or blank for all) – applies only to where n digits", "The UPC check digit can be calculated from the other digits, where the value is 7 or 12 number chars this function will replace that value with an 8 or 13 number char code that ends with the check digit (for all products)", AutomationEffect.Document));
     rList.Add(new AutomationCommandInfo("Clean Web Text", "Source Property Name Classification Name or Index (blank=Name)",
       "NOTUSED", "Replaces http style e.g. &amp; with relevant chars (for all products)", AutomationEffect.Document));
     rList.Add(new AutomationCommandInfo("Colour Products", "Colour String, or uses images average colour if blank",
       "NOTUSED", "Colours all products to the specified colour or to the average colour derived from their main image", AutomationEffect.Document));
      // Several source names share one parameter, so a classification name containing spaces needs
      // quotes, e.g. Brand "Pack Size" Flavour.
      rList.Add(new AutomationCommandInfo("Concatenate", "Source Property Names Classification Names or Indices (classification names with spaces enclose in quotes)",
        "Target Property Name Classification Name or Index", "Concatenates the values of the source properties into the target property", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Copy Product Strings", "Source Property Name Classification Name or Index",
        "Target Property Name Classification Name or Index", "Copies the string values of the source property to the target property", AutomationEffect.Document));
      // Column codes are letters, as in a spreadsheet; K is the example the help gives.
      rList.Add(new AutomationCommandInfo("Copy Table Column", "Active Table Column Code .. E.g. K",
        "Target Property Name Classification Name or Index", "Copies the values from the active table column to the target property", AutomationEffect.Document));
     rList.Add(new AutomationCommandInfo("Delete Classification", "Classification Name or Index",
       "NOTUSED", "Deletes the specified classification", AutomationEffect.Document));
      // Deleting an outlet also removes its sales data. Planograms that used it fall back to the
      // document default, which Set Default Outlet and Set Default Channel below choose.
      rList.Add(new AutomationCommandInfo("Delete Outlet", "Outlet or channel name or index",
        "NOTUSED", "Deletes the outlet or channel and its sales data from the document; planograms that used it fall back to the document's default", AutomationEffect.Document));
      // A measure used by another measure's calculation can't be deleted, so the dependent
      // calculated measure has to go first.
      rList.Add(new AutomationCommandInfo("Delete Measure", "Measure code or short description",
        "NOTUSED", "Deletes the measure and its sales data from the document; a measure another measure's calculation uses can't be deleted", AutomationEffect.Document));
      // Both Move ... To commands take a 0-based index or End. With outlets A, B and C, moving C
      // to 0 gives C, A, B, and moving A to End gives B, C, A.
      rList.Add(new AutomationCommandInfo("Move Outlet To", "Outlet or channel name or index", "Target index (0 = first) or End",
        "Moves the outlet or channel, with its sales data, to that place in the document's list", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Move Measure To", "Measure code or short description", "Target index (0 = first) or End",
        "Moves the measure, with its sales data, to that place in the document's list", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Set Default Outlet", "Outlet name or index",
        "NOTUSED", "Sets the document's default outlet, used where a planogram has no outlet of its own", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Set Default Channel", "Channel name or index",
        "NOTUSED", "Sets the document's default channel, used where a planogram has no channel of its own", AutomationEffect.Document));
      // Sales codes have the shape Measure_Outlet_Duration_Year, so DIST_0+2+5_1_TY means measure
      // DIST, outlet indices 0, 2 and 5, duration 1 and year TY. A plain <30 must hold for every
      // matched value, so a product with 12, 25 and 40 is kept. With any<30 one passing value is
      // enough, so that same product would be deleted.
      rList.Add(new AutomationCommandInfo("Delete Products", "Classification name or index, product property (e.g. HasUnitDimensions, Height), or sales code Measure_Outlet_Duration_Year", "Classification value; property value (True/False, text, or a number or dimension with =, ≠, >, <, >=, <= in front); for a sales code a comparison, e.g. <30, which every value must pass, or with any in front (any>=30) one",
        "Deletes the products that meet the criterion, as Code Products picks them. A sales code's outlet is an index, OU or CH (the selected planogram's), * (every outlet) or indices or names joined by + (2.5.1.0), e.g. DIST_0+2+5_1_TY; duration 1, 2 or *; year TY, YA or *. E.g. HasUnitDimensions True deletes products with unit dimensions; DIST_*_1_TY <30 deletes products under 30 in every outlet", AutomationEffect.Document));
      // The criterion and condition share one parameter, joined by |. VAL_*_*_*|==0 therefore
      // marks products whose VAL values all equal 0. Running this before Delete Products or an
      // export lets the marked set be checked first.
      rList.Add(new AutomationCommandInfo("Code Products", "Classification=Value, e.g. Status=Archive (a blank value clears it)", "The criterion and condition as Delete Products takes them, joined by |, e.g. VAL_*_*_*|==0, DIST_*_1_TY|any>=30, HasUnitDimensions|True, Category|Cola",
        "Sets a classification to a value for the products that meet the criterion (2.5.1.0), e.g. to mark products to archive, keep or measure before exporting or deleting them by that classification", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Deselect All", "NOTUSED", "NOTUSED",
        "Deselects all selected objects", AutomationEffect.View));
      // Each planogram is written to the folder as its own name plus .psa, so two planograms with
      // the same name map to the same file name. The folder path must have no trailing backslash.
      rList.Add(new AutomationCommandInfo("Export PSAs", "Folder Path (no terminating backslash)",
        "NOTUSED", "Exports each planogram in the selected document to its own .psa file, named after the planogram, in the folder", AutomationEffect.Files, IsInteractive: true, new AiTools.AiPermission[] { AiTools.AiPermission.WriteFiles }));
      rList.Add(new AutomationCommandInfo("Set Comparison Planogram", "Planogram name, or blank to stop comparing",
        "NOTUSED", "Sets the planogram the selected one is compared with, so the Compare tab shows the differences; blank stops comparing", AutomationEffect.View));
      // Values are joined by |, and a leading ≠ turns the list into an exclusion: Cola|Water keeps
      // those two values, while ≠Cola|Water hides them. A blank Parameter2 drops the
      // classification or level from the filter.
      rList.Add(new AutomationCommandInfo("Set Product Filter", "Classification name",
        "Values separated by |; start with ≠ to exclude them; blank takes this classification out of the filter", "Sets the product filter below the menu bar for one classification, replacing any selector for it, as the user does with the Product filter", AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Set Planogram Filter", "Group, Department, Category, Sub-Category, Cluster, Region, Status or Planogram",
        "Values separated by |; start with ≠ to exclude them; blank takes this level out of the filter", "Sets the planogram filter below the menu bar for one level, replacing any selector for it, as the user does with the Planogram filter", AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Clear Filters", "Product, Planogram, or blank for both",
        "NOTUSED", "Clears the product filter, the planogram filter, or both", AutomationEffect.View));
      // Clear 3D frees only the built model. The 3D View builds it again the next time it is
      // shown.
      rList.Add(new AutomationCommandInfo("Clear 3D", "Blank for the selected planogram, or Document for every planogram",
        "NOTUSED", "Clears the 3D model to free memory; the 3D View builds it again when it's next shown", AutomationEffect.View));

      // Save Image captures whichever of Front View or 3D View is showing, so View should run
      // first. Options are space-separated words such as High Shading, and Shading applies only to
      // the 3D View.
      rList.Add(new AutomationCommandInfo("Save Image", "Full path of the .png file to write",
        "Options separated by spaces: High (high resolution), Shading (3D View only)", "Saves a picture of the selected planogram as a PNG with a transparent background, from the Front View or 3D View tab that's showing (use View first), as the Save Planogram to File button does", AutomationEffect.Files, IsInteractive: false, new AiTools.AiPermission[] { AiTools.AiPermission.WriteFiles }));
      // Parameter1 packs the template name and an optional planogram list together with |.
      // Standard|Aisle 1|Aisle 2 exports two planograms, while Standard alone exports every
      // planogram.
      rList.Add(new AutomationCommandInfo("Export PPT", "Export template name, then optionally | and planogram names separated by | (blank = every planogram)",
        "Full path of the .pptx file to write", "Exports planograms to a PowerPoint file with an export template from Settings (Export Templates), as File, Export PPT does", AutomationEffect.Files, IsInteractive: true, new AiTools.AiPermission[] { AiTools.AiPermission.WriteFiles }));
      rList.Add(new AutomationCommandInfo("Export PDF", "Export template name, then optionally | and planogram names separated by | (blank = every planogram)",
        "Full path of the .pdf file to write", "Exports planograms to a PDF file with an export template from Settings (Export Templates), as File, Export PDF does", AutomationEffect.Files, IsInteractive: true, new AiTools.AiPermission[] { AiTools.AiPermission.WriteFiles }));
      // Open PLNX, Import Fixture, Import Planograms, Open Document and Load Sales Data each pass
      // ReadFiles. Load Settings adds WriteSettings because it changes the user's settings.
      rList.Add(new AutomationCommandInfo("Open PLNX", "Full file path and filename of a Spaceman .plnx file",
        "NOTUSED", "Opens a Spaceman planogram file as a new document and selects it, as File, Open .plnx File does", AutomationEffect.Open, IsInteractive: false, new AiTools.AiPermission[] { AiTools.AiPermission.ReadFiles }));
      // A blank Parameter1 saves to the document's own file, while a path acts as Save As to that
      // .spanner file.
      rList.Add(new AutomationCommandInfo("Save Document", "Full path of a .spanner file to save as, or blank to save to the document's own file",
        "NOTUSED", "Saves the selected document, as File, Save Document (blank) or File, Save As (a path) does", AutomationEffect.Files, IsInteractive: false, new AiTools.AiPermission[] { AiTools.AiPermission.WriteFiles }));
      // FSDU and Get MCP Sidecar Path have neither used parameters nor a description. Get MCP
      // Sidecar Path, Undo and Redo are the only entries tagged AutomationEffect.Interactive.
      rList.Add(new AutomationCommandInfo("FSDU", "NOTUSED", "NOTUSED", null, AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Get MCP Sidecar Path", "NOTUSED", "NOTUSED", null, AutomationEffect.Interactive));
      rList.Add(new AutomationCommandInfo("Images", "On, Off, blank to toggle", "NOTUSED",
        "Set the display of images on or off", AutomationEffect.View));
      // Parameter1 is one of the listed words. Clear also turns images off, which the Images
      // command can turn back on.
      rList.Add(new AutomationCommandInfo("Load Images", "Missing, Positions Missing, Reload, Reload Positions, Product by Product, Positions Product by Product or Clear",
        "NOTUSED", "Loads product images from the image search methods, as View, Images does: Missing loads products with no image yet, Reload loads every image again (after the files or methods change), Positions only those on a planogram; Product by Product has each product search for its own files, carrying on after the reply; Clear unloads every image and turns images off. Files are never changed; DiagnoseProductImages explains any still missing", AutomationEffect.View, IsInteractive: true));
     rList.Add(new AutomationCommandInfo("Import Fixture", "Full file path and filename", "NOTUSED",
       "Adds the fixtures of a Spanner document's first planogram (its bays, fittings and point of sale, without products) to the selected document as a new planogram", AutomationEffect.Document, IsInteractive: false, new AiTools.AiPermission[] { AiTools.AiPermission.ReadFiles }));
      rList.Add(new AutomationCommandInfo("Import Planograms", "Full file path and filename of a Spanner document", "Planogram names separated by |",
        "Copies the named planograms, with their products, from a Spanner document file into the selected document; with no names, the reply lists the file's planograms", AutomationEffect.Document, IsInteractive: true, new AiTools.AiPermission[] { AiTools.AiPermission.ReadFiles }));
      // Convert applies only to PSA files; for a PSA, blank keeps its own format. GetGuide 'PSA
      // Documents' is where the help points for choosing between the two.
      rList.Add(new AutomationCommandInfo("Open Document", "Full file path and filename of a Spanner document or PSA", "For a PSA: Convert, or blank to keep its own format",
        "Opens the document and selects it. Convert adds Spanner's default classifications, measures and data format to a PSA and keeps its codes as Retailer ID and Retailer UPC; GetGuide 'PSA Documents' explains when to", AutomationEffect.Open, IsInteractive: true, new AiTools.AiPermission[] { AiTools.AiPermission.ReadFiles }));
      rList.Add(new AutomationCommandInfo("Image String", "Side Index", "Image String", null, AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("IRI2UPC", "Source Property Name Classification Name or Index (blank=UPC)",
        "NOTUSED", "Converts IRI/Circana medium names to UPC codes", AutomationEffect.Document));
      // Parameter2 splits on backslash, and the example contains none, so the » in it sits inside
      // a single field.
      rList.Add(new AutomationCommandInfo("Load Sales Data", "Interface name", "Parameters split by \\, e.g. Tesco»Tesco", null, AutomationEffect.Document, IsInteractive: true, new AiTools.AiPermission[] { AiTools.AiPermission.ReadFiles }));
      // Left, Right, Mid, Clear, Remove Characters, Set Text and Trim each take a property, a
      // classification name or a classification index and rewrite that value. On ABCDEFG, Left
      // with 4 keeps ABCD and Right with 3 keeps EFG.
      rList.Add(new AutomationCommandInfo("Left", "Source Property Name Classification Name or Index", "Characters to keep",
        "Keeps the left most chars for the specified property, classification name or classification index", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Right", "Source Property Name Classification Name or Index", "Characters to keep",
        "Keeps the right most chars for the specified property, classification name or classification index", AutomationEffect.Document));
      // Parameter2 holds two numbers separated by a space, start then length, e.g. 2 3.
      rList.Add(new AutomationCommandInfo("Mid", "Source Property Name Classification Name or Index", "Start Index Length Index (separated by a space)",
        "Extracts a substring from the specified property, classification name or classification index (replaces)", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Clear", "Source Property Name Classification Name or Index", "NOTUSED",
        "Clears the value of the specified property, classification name or classification index", AutomationEffect.Document));
      // Blank replaces the user's settings with the file's, while Add merges the file's settings
      // into them.
      rList.Add(new AutomationCommandInfo("Load Settings", "Settings full file path", "Blank = overwrite, or Add",
        "Loads Spanner settings from a settings file: Add adds them to the user's settings, blank replaces them", AutomationEffect.Settings, IsInteractive: false, new AiTools.AiPermission[] { AiTools.AiPermission.ReadFiles, AiTools.AiPermission.WriteSettings }));
      // Pad14 pads all-digit codes to 14 digits before comparing them, so different-length
      // barcodes of one product fall into one group. For example, 12-digit 012345678905 and
      // 13-digit 0012345678905 both pad to 00012345678905. Options may be separated by commas or
      // spaces, e.g. Pad14,ID.
      rList.Add(new AutomationCommandInfo("Merge Many Products", "Property Name (e.g. UPC or Classification name)",
        "Options, comma or space separated (2.5.1.0): Pad14 (all-digit codes compare padded to 14 digits, so 8, 12, 13 and 14 digit barcodes of a product match; other codes ignore case and spaces) and/or ID (every product with a key takes it as its ID, 13 digits for a Pad14 barcode, and its old ID goes to Matches; another product already using that ID gets _1, _2...)",
        "Groups products by the specified property, classification name or classification number (0 the first) and merges each group; products with a blank key are left alone. Each group keeps the product with the most positions, then the unit dimensions most of the group agree with. The others' positions move to it, turned if their product was recorded the other way round; their IDs and Matches join its Matches; and its tray, case and other packs become the ones most of the group agree with (its own on a tie). If every product's Other is blank, a tray (else case) that disagrees with the rest becomes Other, and positions using it follow",
        AutomationEffect.Document, IsInteractive: true));
      // Merge Products merges one named product into a master. Merge Many Products above does the
      // same for whole groups chosen by a key.
      rList.Add(new AutomationCommandInfo("Merge Products", "ID, UPC or Name of Master Product",
        "ID, UPC or Name of product that merges in to the master product", "Merges the specified product into the master product", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Move Classification Down", "Classification Name or Index",
        "NOTUSED", "Reorders the classification (down) in the document", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Move Classification To", "Classification Name or Index",
        "Target Index or End", "Moves the classification to the specified index or end", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Move Classification Up", "Classification Name or Index",
        "NOTUSED", "Reorders the classification (up) in the document", AutomationEffect.Document));
      // Move Shelf and Move Fitting step one notch with Up or Down. They also accept a length with
      // units such as 100mm, rather than the micron numbers that Change Position uses.
      rList.Add(new AutomationCommandInfo("Move Shelf", "Up, Down, Lowest, or enter physical measurement", "NOTUSED",
        "Moves a shelf. Enter 'Up' to move up 1 notch, 'Down' to move down a notch, enter 'Lowest' to move the lowest available notch or enter a physical measurement (include the units e.g. enter '100mm' )", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Move Fitting", "Up, Down, Lowest, or enter physical measurement", "NOTUSED",
        "Moves a fitting. Enter 'Up' to move up 1 notch, 'Down' to move down a notch, enter 'Lowest' to move the lowest available notch or enter a physical measurement (include the units e.g. enter '100mm' )", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Other Merch Positions", "Text in product name", "Planogram Names separated by '|'", null, AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Product Library Get All",
        "Name of product library interface", "NOTUSED",
        "Opens the specified product library and gets all products", AutomationEffect.Document, IsInteractive:true));
      // An action may carry a selector after a colon. In
      // ExportFiltered:Status=Active,New;Brand=House, commas separate one classification's values
      // and semicolons separate classifications.
      rList.Add(new AutomationCommandInfo("Product Library", "Name of product library interface", "ImportAll, ImportMatched, ExportAll, ExportMatched, ExportNew, ExportModified, or ExportFiltered (2.5.1.0) optionally followed by :Classification=Value1,Value2;Classification2=Value",
        "Opens the specified product library and performs the selected action. 'ExportFiltered' exports, adding new and updating existing, only the products with those classification values, or without them the products passing the product filter. 'Get All' imports all products from the product library to the document. 'Update' updates matching products in the document with values from the product library. 'Send All' exports all products from the document to the library. 'Export Common' updates matching products in the product library with values from the document. 'Export New Edit' exports any products in the document that are not in the library or updates editted products with values from the document. Matches (other codes) are combined, not replaced: imports add the library's codes to each product's, and exports add the product's codes to the library's; a code the user removed in this session and has not yet exported stays removed on import and is removed from the library on export. Note this action may have slow response time.", AutomationEffect.Document, IsInteractive: true));
      rList.Add(new AutomationCommandInfo("Refresh Navigator Sales Data", "NOTUSED", "NOTUSED", null, AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Rename Classification", "Original classification name or index",
        "New Name", "Renames the specified classification", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Rename Outlet", "Original outlet name or index",
        "New Name", "Renames the specified outlet", AutomationEffect.Document));
      // Parameter2 is a count, then Start or End. 3 End drops the last three characters, and 3
      // alone drops the first three because Start is the default.
      rList.Add(new AutomationCommandInfo("Remove Characters", "Source Property Name Classification Name or Index",
        "Number to remove then Start(default) or End separated by a space",
        "Removes characters from the specified property, classification name or classification index", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Remove Empty Classifications",
        "NOTUSED", "NOTUSED", "Removes any empty classifications from the document", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Remove Unused Products",
        "NOTUSED", "NOTUSED", "Removes any products without any positions on any planograms", AutomationEffect.Document));
      // Each parameter holds two space-separated numbers. 500000 9000 in Parameter1 means an X
      // point of 0.5 m and an angle of 90 degrees, and Parameter2 gives X and Z displacements in
      // microns.
      rList.Add(new AutomationCommandInfo("Rotation",
        "Xpoint in microns and Angle in 100 * Degrees separated by a space",
        "DisplacementX in Micros and DisplacementZ in microns separated by a space"
        , null, AutomationEffect.Document));
      // Scale Document multiplies the whole document by one factor, so 2 makes it twice the size.
      rList.Add(new AutomationCommandInfo("Scale Document", "Value to scale by",
        "NOTUSED", "Scales the entire document by the specified value. Useful for imperial to metric conversion", AutomationEffect.Document));
      // Parameter1 accepts a bare measure code or a full MEASURE_OUTLET_DURATION_YEAR code, the
      // same shape that Delete Products uses.
      rList.Add(new AutomationCommandInfo("Scale Measure", "Measure Code or MEASURE_OUTLET_DURATION_YEAR Code",
        "Value to scale by", "Scales a sales data measure by the specified value", AutomationEffect.Document));
     // Select pairs an object type with a way to pick it, e.g. Product in Parameter1 with First,
     // or with an ID, UPC or name, in Parameter2.
     rList.Add(new AutomationCommandInfo("Select", "Object Type Planogram, Product, Bay, Fitting, Position, Point of Sale",
       "First, Last, Index, ID, UPC, Name", null, AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Select By ID", "ID of Planogram, Product, Bay, Fitting, Position or Point of Sale",
        "NOTUSED",
        "Selects the object with the specified ID and set the SelectedObject", AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Select Bay", "Bay Index", "NOTUSED", null, AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Select Planogram", "Planogram Name or Index", "NOTUSED",
        "Selects the planogram with that name (or First, Last, or an index from 0), so the work area shows it", AutomationEffect.View));
      // Set Channel and Set Outlet act on the selected planogram, so Select Planogram or Select By
      // ID comes first. The document defaults set above apply only where a planogram has none.
      rList.Add(new AutomationCommandInfo("Set Channel", "Channel name", "NOTUSED",
        "Sets the channel for the selected planogram", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Set Outlet", "Outlet name", "NOTUSED",
        "Sets the outlet for the selected planogram", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Set Latest", "New description", "NOTUSED",
        "Sets how the 'Latest' time period is displayed", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Set Previous", "New description", "NOTUSED",
        "Sets how the 'Previous' time period is displayed", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Set Text", "Source Property Name Classification Name or Index",
        "Text to set", "Sets the text for the specified property, classification name or classification index", AutomationEffect.Document));
      // The stock rule is an expression. With CaseCount 12, 1.25 * CaseCount is 15 units, and > 1
      // restricts it to products with more than one unit per case. The help requires a space
      // before the *.
      rList.Add(new AutomationCommandInfo("Target Capacity", "1.25 * CaseCount > 1    (or TrayCount or OtherCount or Units)",
        "LinearFacings (default if blank) or MaxBack", "Sets each position's linear facings (or MaxBack) on the selected planogram so it holds the stock in Parameter1, e.g. '1.25 * CaseCount > 1' is 1.25 cases for products with more than one unit per case; put a space before the *. Select the planogram first with Select By ID", AutomationEffect.Document));
      // Time1 and Time2 each set one period in weeks, while Times sets both at once, e.g. 13 and
      // 52.
      rList.Add(new AutomationCommandInfo("Time1", "Number of Weeks", "NOTUSED", "Sets the number of weeks for Time1", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Time2", "Number of Weeks", "NOTUSED", "Sets the number of weeks for Time2", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Times", "Time1 number of weeks", "Time2 number of weeks", 
        "Sets the time periods for Time1 and Time2", AutomationEffect.Document));
      rList.Add(new AutomationCommandInfo("Trim", "Source Property Name Classification Name or Index", "NOTUSED",
        "Trims the specified property, classification name or classification index", AutomationEffect.Document));
      // Undo and Redo take a count and a pause in milliseconds between steps, so 3 with 500 steps
      // through three actions half a second apart.
      rList.Add(new AutomationCommandInfo("Undo", "Number to undo", "Milliseconds pause between each", null, AutomationEffect.Interactive));
      // A blank length gives the 8/13 format, the same lengths Check Digit produces from 7-digit
      // and 12-digit values.
      rList.Add(new AutomationCommandInfo("UPC Length", "Enter length or leave blank for 8/13 format", "NOTUSED",
        "Sets the length of the UPC code", AutomationEffect.Document));
      // Parameter2 picks the tab: blank, 2D or Front shows the Front View, and 3D shows the 3D
      // View. Parameter1 chooses how the planogram is fitted.
      rList.Add(new AutomationCommandInfo("View", "Fit All, Fit Height, Fit Width", "2D/Front/(blank), 3D",
        "Shows the selected planogram on the Front View (Parameter2 blank or 2D) or the 3D View (3D) tab, fitted to the screen as Parameter1 says", AutomationEffect.View));
      // Camera coordinates are in microns, so 0 1500000 3000000 places it 1.5 m up and 3 m along
      // Z. Parameter2 adds the field of view after the three direction values.
      rList.Add(new AutomationCommandInfo("Viewpoint", "Camera X, Y and Z in microns, separated by spaces",
        "Look direction X, Y and Z and field of view in degrees, separated by spaces", null, AutomationEffect.Document));
      // With Hardware and 30 in Parameter2, drawing goes back to Software after 30 seconds. The
      // help marks Parameter2 as Hardware only.
      rList.Add(new AutomationCommandInfo("Visual Render", "Hardware/Software", "number of seconds (hardware only)",
        "Sets how 3D is drawn: Hardware (the graphics card) or Software; with Hardware, Parameter2 a number of seconds goes back to Software after that time", AutomationEffect.View));
      rList.Add(new AutomationCommandInfo("Redo", "Number to redo", "Milliseconds pause between each", null, AutomationEffect.Interactive));
      // Hands back the list just built; nothing else in this method keeps a reference to it.
      return rList;
    }
  }
}
