/*
 * Declares marker attributes for AI tool methods: one flags a method as needing the UI thread, and
 * a family of permission attributes records which AiPermission a method needs. Each permission
 * subclass fixes one AiPermission value, so it can be applied without arguments.
 * ReportPropertyOrMethod turns a report column name into a reflected property or method, or into
 * an index into per-outlet measure data, together with a factor to scale the value. Static tables
 * hold the tool names allowed while a modal window is showing and fixed name lists for demand
 * models, new product properties, image orientations and calculated measure types, plus a small
 * holder class for demand attribute settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Text.Json;
using System.Windows;

namespace Spanner2
{
    // This class contains the functions which the AI's tools implement
    public static partial class AiTools
    {
        /// <summary>
        /// Marker only, with no data; applying it to a method is the whole signal.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        public class RequiresUIThreadAttribute : Attribute { }

        /// <summary>
        /// AllowMultiple lets one method carry several permission attributes, and the subclasses
        /// below inherit this usage, so a method can be tagged with, say, both file read and file
        /// write.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
        public class RequiresAiPermissionAttribute : Attribute
        {
            /// <summary>
            /// Set once by the constructor and read-only after that.
            /// </summary>
            public AiTools.AiPermission Permission { get; }
            public RequiresAiPermissionAttribute(AiTools.AiPermission permission) { Permission = permission; }
        }

        // Attribute captures scenarios that we used to use per-method AiPermission settings for. How to do these now.
        // 1. If the method takes a ReadFiles as an argument, add a RequiresFileReadAttribute
        // 2. If the method is save file, add RequiresFileWriteAttribute
        // 3. If the method takes an absolute file path as parameter and deletes it, add RequiresFileDeleteAttribute
        // 4. If method uses conventional Open and Save file dialogs and returns filepath to AI, add RequiresFileReadAttribute or RequiresFileAiCreateAttribute
        // 5. If the method returns a path from a directory listing, add RequiresDirectoryReadAttribute
        // 6. If the metod takes a directory path to search for files return an answer, add RequiresLocalDirectorySearchAttribute or a RequiresNetworkDirectorySearchAttribute
        // 7. If the method needs to recursively loop over directories in order to do something, perhaps move/rename/copy directories/files, add RequiresFileWriteAttribute

        public class RequiresSettingsReadAttribute : RequiresAiPermissionAttribute
        {
            /// <summary>
            /// Each subclass passes one fixed AiPermission to the base constructor, so the subclass
            /// name alone selects the permission.
            /// </summary>
            public RequiresSettingsReadAttribute() : base(AiPermission.ReadSettings) { }
        }

        public class RequiresSettingsWriteAttribute : RequiresAiPermissionAttribute
        {
            public RequiresSettingsWriteAttribute() : base(AiPermission.WriteSettings) { }
        }

        public class RequiresSettingsDeleteAttribute : RequiresAiPermissionAttribute
        {
            public RequiresSettingsDeleteAttribute() : base(AiPermission.DeleteSettings) { }
        }

        public class RequiresFileReadAttribute : RequiresAiPermissionAttribute
        {
            public RequiresFileReadAttribute() : base(AiPermission.ReadFiles) { }
        }

        public class RequiresFileWriteAttribute : RequiresAiPermissionAttribute
        {
            public RequiresFileWriteAttribute() : base(AiPermission.WriteFiles) { }
        }

        public class RequiresFileDeleteAttribute : RequiresAiPermissionAttribute
        {
            public RequiresFileDeleteAttribute() : base(AiPermission.DeleteFiles) { }
        }

        /// <summary>
        /// Local and network directory searches are separate permissions, so each can be granted on
        /// its own.
        /// </summary>
        public class RequiresLocalDirectorySearchAttribute : RequiresAiPermissionAttribute
        {
            public RequiresLocalDirectorySearchAttribute() : base(AiPermission.SearchLocalDirectories) { }
        }

        public class RequiresNetworkDirectorySearchAttribute : RequiresAiPermissionAttribute
        {
            public RequiresNetworkDirectorySearchAttribute() : base(AiPermission.SearchNetworkDirectories) { }
        }

        // Resolves a report column name to a property or method of the given type, or else to a measure index,
        // together with the multiplier to apply to the value.
        public static (String Header, PropertyInfo Property, MethodInfo Method, int SaleIndex, double Factor) ReportPropertyOrMethod(Type typ, String propertyName)
        {
            // A null type or an empty name skips every lookup and goes to the final return, which
            // has no member and index -1.
            if ((typ != null) && (!string.IsNullOrEmpty(propertyName)))
            {
                PropertyInfo p = null;
                // Product columns resolve to public methods whose names start with "Planogram_".
                // AreaSpace maps to AreaSpaceCM2 and PositionsCount to Planogram_Positions, and
                // LinearSpace is scaled by 0.001. If no such method exists, GetMethod returns null
                // and the tuple carries neither a property nor a method.
                if (typ == typeof(ProductObj))
                {
                    switch (propertyName)
                    {
                        case "LinearSpace": return (propertyName, null, typeof(ProductObj).GetMethod("Planogram_" + propertyName), 0, 0.001); 
                        case "AreaSpace": return (propertyName, null, typeof(ProductObj).GetMethod("Planogram_" + "AreaSpaceCM2"), 0, 1.0);
                        case "PositionsCount": return(propertyName, null, typeof(ProductObj).GetMethod("Planogram_Positions"), 0, 1.0);
                        // These five cases fall through to one return, which builds the method
                        // name by adding the prefix to the column name itself.
                        case "AreaFacings":
                        case "Listings":
                        case "Facings":
                        case "UnitLinearFacings":
                        case "LinearFacings": return (propertyName, null, typeof(ProductObj).GetMethod("Planogram_" + propertyName), 0, 1.0);
                    }
                }
                // Position columns resolve to properties instead: LinearSpace reads Width scaled
                // by 0.001, and AreaSpace and CubicSpace read the CM2 and CM3 properties unscaled.
                if (typ == typeof(PositionObj))
                {
                    switch (propertyName)
                    {
                        case "LinearSpace": return (propertyName, typeof(PositionObj).GetProperty("Width"), null, 0, 0.001);
                        case "AreaSpace": return (propertyName, typeof(PositionObj).GetProperty("AreaCM2"), null, 0, 1.0);
                        case "CubicSpace": return (propertyName, typeof(PositionObj).GetProperty("CubicCM3"), null, 0, 1.0);
                    }
                }
                // The negative factor both scales and flips the sign, so a stored 1500 reports as
                // -15.
                if ((typ == typeof(FittingObj)) && (propertyName == "MerchandiseAngle"))
                {
                    return (propertyName,  typeof(FittingObj).GetProperty("MerchandiseAngle"), null, 0, -0.01); // Note this is -0.01 not 0.01
                }
                // General fallback: an exact, case-sensitive public property lookup. It is used
                // only if the property has a getter and is one of the listed types; otherwise the
                // name goes on to measure matching.
                p = typ.GetProperty(propertyName);
                if (p != null && p.CanRead)
                {
                    // Int64 values are scaled by 0.001, so 2500 reports as 2.5.
                    if (p.PropertyType.Name == "Int64")
                    {
                        return (propertyName, p, null, 0, 0.001); // Warning, change mm to m
                    }
                    if (p.PropertyType.Name == "Int32" || p.PropertyType.Name == "Double" || p.PropertyType.Name == "String" || p.PropertyType.Name == "Boolean")
                    {
                        return (propertyName, p, null, 0, 1.0);
                    }
                }
                // At this point, it could be a composition of a measurement name, a period and an outlet name.
                if (AiDataTransferModels.SpannerApp.SelectedDocument != null && AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    // The planogram's own outlet and channel selections win when they are not -1;
                    // otherwise the document defaults are used.
                    int selectedOutletFromPlanogram = AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram.SelectedOutletIndex > -1 ? AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram.SelectedOutletIndex : AiDataTransferModels.SpannerApp.SelectedDocument.DefaultSelectedOutletIndex;
                    int selectedChannelFromPlanogram = AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram.SelectedChannelIndex > -1 ? AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram.SelectedChannelIndex : AiDataTransferModels.SpannerApp.SelectedDocument.DefaultSelectedChannelIndex;
                    // Each entry holds a period slot (0 to 3), a measure's index and the label
                    // text to look for in the column name.
                    List<(int all, int iMeasure, string mes)> ams = new();
                    // The four slots pair Time1 or Time2 with Previous or Latest, in the order 0
                    // to 3. This order must match the slot multiplier in the index formulas below.
                    var move1a = AiDataTransferModels.SpannerApp.SelectedDocument.Time1;
                    var move1b = AiDataTransferModels.SpannerApp.SelectedDocument.Previous;
                    var move2a = AiDataTransferModels.SpannerApp.SelectedDocument.Time1;
                    var move2b = AiDataTransferModels.SpannerApp.SelectedDocument.Latest;
                    var move3a = AiDataTransferModels.SpannerApp.SelectedDocument.Time2;
                    var move3b = AiDataTransferModels.SpannerApp.SelectedDocument.Previous;
                    var move4a = AiDataTransferModels.SpannerApp.SelectedDocument.Time2;
                    var move4b = AiDataTransferModels.SpannerApp.SelectedDocument.Latest;
                    // Four labels are added per measure in slot order, so the list is grouped by
                    // measure.
                    foreach(var m in AiDataTransferModels.SpannerApp.SelectedDocument.Measures)
                    {   ams.Add((0, m.index, $"{m.ShortDescription} {move1a} weeks {move1b}"));
                        ams.Add((1, m.index, $"{m.ShortDescription} {move2a} weeks {move2b}"));
                        ams.Add((2, m.index, $"{m.ShortDescription} {move3a} weeks {move3b}"));
                        ams.Add((3, m.index, $"{m.ShortDescription} {move4a} weeks {move4b}"));
                    }
                    // Picks the first label found anywhere in the column name. When several labels
                    // appear, list order decides, not the length of the match.
                    var moveMeasure = ams.FirstOrDefault(m => propertyName.Contains(m.mes));
                    // When nothing matches, FirstOrDefault gives the default tuple, whose label is
                    // null. An interpolated label is never null, so this test in effect asks
                    // whether any label matched.
                    if (!(moveMeasure.all == 0 && moveMeasure.iMeasure == 0 && moveMeasure.mes == null))
                    {
                        int measureIndex = -1;
                        // Check all outlets names to see if any of them appear in the property name
                        var selectedOutlet = AiDataTransferModels.SpannerApp.SelectedDocument.Outlets.Where(o => !String.IsNullOrEmpty(o) && propertyName.Contains(o)).OrderByDescending(o => o.Length).FirstOrDefault();
                        if (selectedOutlet != null)
                        {
                            // Layout: each outlet owns a block of 4×M entries, where M is the
                            // number of measures; within a block, each period slot owns M entries,
                            // ordered by measure index. For example, with M=5, outlet position 2,
                            // slot 1 and measure index 3, the index is 2×20 + 1×5 + 3 = 48.
                            // iMeasure is the measure's own index, not its position in the list.
                            measureIndex = AiDataTransferModels.SpannerApp.SelectedDocument.Outlets.IndexOf(selectedOutlet) * 4 * AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count + moveMeasure.all * AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count + moveMeasure.iMeasure;
                        }
                        else
                        {
                            // Tried only when no outlet name matched. The phrase check ignores
                            // case and accepts it with or without a space.
                            if (selectedOutletFromPlanogram >= 0 && (propertyName.Contains("selected outlet", StringComparison.OrdinalIgnoreCase) || propertyName.Contains("selectedoutlet", StringComparison.OrdinalIgnoreCase)))
                            {
                                measureIndex = selectedOutletFromPlanogram * 4 * AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count + moveMeasure.all * AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count + moveMeasure.iMeasure;
                            }
                            else if (selectedChannelFromPlanogram >= 0 && (propertyName.Contains("selected channel", StringComparison.OrdinalIgnoreCase) || propertyName.Contains("selectedchannel", StringComparison.OrdinalIgnoreCase)))
                            {
                                // Uses the same formula as the outlet case, with the planogram's
                                // channel index in place of the outlet index.
                                measureIndex = selectedChannelFromPlanogram * 4 * AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count + moveMeasure.all * AiDataTransferModels.SpannerApp.SelectedDocument.Measures.Count + moveMeasure.iMeasure;
                            }
                            // If neither, the measure index stays -1
                        }
                        if (measureIndex >= 0)
                        {
                            // Return the property name and the measure index
                            return (propertyName, null, null, measureIndex, 1.0);
                        }
                    }
                }
            }
            // Nothing resolved: no member, index -1 and factor 1. The header still echoes the
            // input, even when it is null or empty.
            return (propertyName, null, null, -1, 1.0);
        }
        
        // While a dialog is open from a tool, we only allow a few read-only tools to run, so that the AI cannot change anything while a dialog is open.
        private static readonly FieldInfo ShowingAsDialog = typeof(Window).GetField("_showingAsDialog", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Names are compared ignoring case, so a tool request matches whatever casing it uses.
        /// </summary>
        private static readonly HashSet<string> ToolsWhileDialogOpen = new(StringComparer.OrdinalIgnoreCase)
        {
            "GetGuide", "GetToolSchema", "GetRefreshedDocumentContext", "GetSelectedDocumentProducts", "GetDistinctClassificationValues", "GetFixtureData", "GetAnalyticsReport", "CompareTwoPlanograms", "Get2dPlanogramImage", "GetAvailableUndos", "GetAutomationCommands", "SearchProductLibrary", "GetSpreadsheetData", "GetPDFData", "GetImageFile", "GetSettings", "SearchDirectory", "GetRecentFiles", "DiagnoseProductImages", "GetSubstituteData", "SuggestProductImages"
        };

        /// <summary>
        /// Seven action names for demand model tools, kept in this order.
        /// </summary>
        private static readonly string[] DemandModelActions = { "Get", "Build", "Edit", "UseFromSettings", "SaveToSettings", "Remove", "Predict" };

        /// <summary>
        /// Names grouped as overall size and dimensions; tray, case and other pack dimensions and
        /// counts; stacking limits; squeeze and nest sizes; colours and shapes; image override; and
        /// hole offsets.
        /// </summary>
        private static readonly string[] NewProductProperties =
        {
            "ProductSize", "UnitOfMeasurement", "DefaultMerchandisingStyle", "Height", "Width", "Depth",
            "TrayHeight", "TrayWidth", "TrayDepth", "TrayWide", "TrayHigh", "TrayDeep", "TrayCount",
            "CaseHeight", "CaseWidth", "CaseDepth", "CaseWide", "CaseHigh", "CaseDeep", "CaseCount",
            "OtherHeight", "OtherWidth", "OtherDepth", "OtherWide", "OtherHigh", "OtherDeep", "OtherCount",
            "Stackable", "MaxStack", "TrayStackable", "MaxTrayStack", "CaseStackable", "MaxCaseStack", "OtherStackable", "MaxOtherStack",
            "SqueezeHeight", "SqueezeWidth", "SqueezeDepth", "NestHeight", "NestWidth", "NestDepth",
            "Colour", "BorderColour", "BorderThickness", "ShapeID", "TrayShapeID", "CaseShapeID", "OtherShapeID",
            "ImageOverride", "HoleFromTop", "HoleFromLeft"
        };

        /// <summary>
        /// Four orientation tokens stored exactly as written, including one with a leading hyphen.
        /// </summary>
        private static readonly string[] ImageOrientations = { "Traditional", "Dice", "-side", "T_Code" };

        /// <summary>
        /// Every pairing of product or position with a double or string value.
        /// </summary>
        private static readonly string[] CalculatedMeasureTypes = { "Product Double", "Product String", "Position Double", "Position String" };

        /// <summary>
        /// Mutable holder for one demand attribute's settings. Both lists start empty, so a new
        /// entry never has null lists.
        /// </summary>
        private sealed class DemandAttributeEntry
        {
            public string Name;
            public double? Weight;
            public double? DefaultStrength;
            /// <summary>
            /// Each strength entry holds a level, a target, a strength value and whether the
            /// strength is additive.
            /// </summary>
            public List<(string Level, string To, double Strength, bool Additive)> Strengths = new();
            public List<string> RemoveValues = new();
            /// <summary>
            /// True once a default strength, any per-level strength or any removal is present.
            /// Setting Weight alone leaves it false.
            /// </summary>
            public bool TypesStrengths => DefaultStrength != null || Strengths.Count > 0 || RemoveValues.Count > 0;
        }

    }
}
