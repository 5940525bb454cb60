/*
 * Fills the settings editor's bindable collections from application settings. Stored preset
 * strings are parsed into editable objects. Fitting and point-of-sale presets become PresetObj
 * items holding name=value PresetElement entries. Planogram and automation presets become
 * StringStringObj pairs. The "Drop" loaders build fixed lists pairing each property name with a
 * display label whose words pass through SpannerApp.LanguageSubstitution. LoadCurrentSettings runs
 * every loader in sequence, and most loaders report exceptions through
 * MainWindow.SharedApp.ProcessError instead of throwing.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Spanner2 {
  /// <summary>
  /// Interaction logic for SettingsEditor.xaml
  /// </summary>
  public partial class SettingsEditor : System.Windows.Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector {

    /// <summary>
    /// Reads the PresetPlanograms setting and passes it to the overload with the default overwrite,
    /// so existing entries are replaced rather than appended to. OfType&lt;string&gt; keeps only
    /// string items, and ToList takes a snapshot before parsing starts. Any exception, including
    /// one from parsing, goes to ProcessError.
    /// </summary>
    public void LoadPresetPlanograms() {
      try {
        LoadPresetPlanograms(Spanner2.Properties.Settings.Default.PresetPlanograms.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Creates the collection when it is null; otherwise clears it, unless overwrite is false so a
    /// caller can append more presets. This overload has no try block of its own, so exceptions
    /// reach the caller. It also raises no property-changed notification.
    /// </summary>
    public void LoadPresetPlanograms(IEnumerable<string> presets, bool overwrite = true) {
      if (PresetPlanograms == null)
        PresetPlanograms = [];
      else if (overwrite)
        PresetPlanograms.Clear();

      foreach (string s in presets) {
        // Entries without a pipe are skipped silently, so a malformed setting never produces a
        // half-filled pair.
        if (s.Contains('|')) {
          int index = s.IndexOf('|');
          // Splits at the first pipe only. For example, "Weekly|Dairy|Chilled" gives "Weekly" and
          // "Dairy|Chilled", so the second part may itself contain pipes.
          string[] names = { s.Substring(0, index), s.Substring(index + 1) };
          PresetPlanograms.Add(new StringStringObj(names[0], names[1]));

        }
      }
    }

    /// <summary>
    /// Thin wrapper that reads the Bars setting, replaces PresetBars through the parsing overload,
    /// and routes any failure to ProcessError.
    /// </summary>
    public void LoadPresetBars() {
      try {
        LoadPresetBars(Spanner2.Properties.Settings.Default.Bars.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Same wrapper pattern, for the Pegboards setting and PresetPegboards.
    /// </summary>
    public void LoadPresetPegboards() {
      try {
        LoadPresetPegboards(Spanner2.Properties.Settings.Default.Pegboards.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Each stored string is "Name|Field=Value|Field=Value…". For example,
    /// "Standard|Height=2|Width=120" yields a PresetObj named "Standard" with elements Height="2"
    /// and Width="120". With overwrite false, new presets are appended after the existing ones.
    /// PresetType is FittingObj for every bar preset.
    /// </summary>
    public void LoadPresetBars(List<string> presets, bool overwrite = true) {
      try {
        if (PresetBars == null)
          PresetBars = [];
        else if (overwrite)
          PresetBars.Clear();

        foreach (string p in presets) {
          // A PresetObj is created for every stored string, even one with no valid pairs. An entry
          // with no pipe becomes a preset that has only a name.
          PresetObj po = new() {
            PresetType = typeof(FittingObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            // Field zero is always the name, even when it is empty or contains an '='.
            if (i == 0)
              po.Name = e;
            else {
              // Fields without an '=' give a single part and are dropped. A field like "=5" keeps
              // an empty property name.
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                // Splitting on every '=' breaks up values that contain '='. The else branch
                // rejoins the pieces: "Label=a=b" splits into three parts and Val becomes "a=b".
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          // The preset is added only after all its fields are parsed, so bound views never see a
          // partly built preset.
          PresetBars.Add(po);
        }
        // Raised once after the loop, so a binding to PresetBars refreshes even when the
        // collection instance was newly created rather than cleared.
        NotifyPropertyChanged("PresetBars");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Reads the PalletFittings setting and replaces PresetPallets through the parsing overload
    /// below.
    /// </summary>
    public void LoadPresetPallets() {
      try {
        LoadPresetPallets(Spanner2.Properties.Settings.Default.PalletFittings.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Uses the same Name|Field=Value parsing as LoadPresetBars. The result goes to PresetPallets
    /// and is also typed as FittingObj.
    /// </summary>
    public void LoadPresetPallets(List<string> presets, bool overwrite = true) {
      try {
        if (PresetPallets == null)
          PresetPallets = [];
        else if (overwrite)
          PresetPallets.Clear();

        foreach (string p in presets) {
          PresetObj po = new() {
            PresetType = typeof(FittingObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            if (i == 0)
              po.Name = e;
            else {
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          PresetPallets.Add(po);
        }
        // A single notification after all pallet presets are added lets the bound list refresh
        // once.
        NotifyPropertyChanged("PresetPallets");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Reads the TableFittings setting into PresetDisplayTables.
    /// </summary>
    public void LoadPresetDisplayTables() {
      try {
        LoadPresetDisplayTables(Spanner2.Properties.Settings.Default.TableFittings.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Parses table presets with the same Name|Field=Value rules, typed as FittingObj. Values
    /// containing '=' are rejoined, and fields without '=' are dropped.
    /// </summary>
    public void LoadPresetDisplayTables(List<string> presets, bool overwrite = true) {
      try {
        if (PresetDisplayTables == null)
          PresetDisplayTables = [];
        else if (overwrite)
          PresetDisplayTables.Clear();

        foreach (string p in presets) {
          PresetObj po = new() {
            PresetType = typeof(FittingObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            if (i == 0)
              po.Name = e;
            else {
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          PresetDisplayTables.Add(po);
        }
        NotifyPropertyChanged("PresetDisplayTables");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Reads the CurvedShelves setting into PresetCurvedShelves.
    /// </summary>
    public void LoadPresetCurvedShelves() {
      try {
        LoadPresetCurvedShelves(Spanner2.Properties.Settings.Default.CurvedShelves.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Uses the same parsing rules as the other fitting loaders. Curved shelf presets also get
    /// PresetType FittingObj.
    /// </summary>
    public void LoadPresetCurvedShelves(List<string> presets, bool overwrite = true) {
      try {
        if (PresetCurvedShelves == null)
          PresetCurvedShelves = [];
        else if (overwrite)
          PresetCurvedShelves.Clear();

        foreach (string p in presets) {
          PresetObj po = new() {
            PresetType = typeof(FittingObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            if (i == 0)
              po.Name = e;
            else {
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          PresetCurvedShelves.Add(po);
        }
        NotifyPropertyChanged("PresetCurvedShelves");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Reads the Chests setting into PresetChests.
    /// </summary>
    public void LoadPresetChests() {
      try {
        LoadPresetChests(Spanner2.Properties.Settings.Default.Chests.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Uses the same Name|Field=Value parsing, typed as FittingObj. If an exception occurs partway
    /// through, the presets added before it stay in the collection and no notification is raised.
    /// </summary>
    public void LoadPresetChests(List<string> presets, bool overwrite = true) {
      try {
        if (PresetChests == null)
          PresetChests = [];
        else if (overwrite)
          PresetChests.Clear();

        foreach (string p in presets) {
          PresetObj po = new() {
            PresetType = typeof(FittingObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            if (i == 0)
              po.Name = e;
            else {
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          PresetChests.Add(po);
        }
        NotifyPropertyChanged("PresetChests");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Pegboard presets use the same parsing and FittingObj type. Here the notification is raised
    /// for PresetPegboards.
    /// </summary>
    public void LoadPresetPegboards(List<string> presets, bool overwrite = true) {
      try {
        if (PresetPegboards == null)
          PresetPegboards = [];
        else if (overwrite)
          PresetPegboards.Clear();

        foreach (string p in presets) {
          PresetObj po = new() {
            PresetType = typeof(FittingObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            if (i == 0)
              po.Name = e;
            else {
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          PresetPegboards.Add(po);
        }
        NotifyPropertyChanged("PresetPegboards");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Builds the field choices for shelf presets. Each item is a two-element collection: the
    /// property name first, then its display label. Labels are translated word by word: "Maximum
    /// Merchandising Height" is split on spaces, each word passes through LanguageSubstitution, and
    /// the results are rejoined with single spaces. The lists are paired by position, so a new
    /// property must be inserted at the same index in both arrays. The Math.Min bound drops
    /// unmatched tail items instead of throwing. The collection is rebuilt on every call.
    /// </summary>
    public void LoadPresetShelfDrop() {
      try {
        string[] propertyNames = ["Height", "Width", "Depth", "MaxMerchHeight", "MaxMerchDepth", "Flow", "MinimumSeparation", "EdgeSeparation", "BackSeparation", "Slope", "MerchandiseAngle", "XOffset", "YOffset", "ZOffset", "MinimumFacingWidth", "Riser", "Colour", "BorderColour", "BorderThickness"];
        string[] displayNames = ["Height", "Width", "Depth", "Maximum Merchandising Height", "Maximum Merchandising Depth", "Flow", "Minimum Separation", "Edge Separation", "Back Separation", "Slope", "Merchandising Angle", "X Offset", "Y Offset", "Z Offset", "Minimum Facing Width", "Riser", "Colour", "Border Colour", "Border Thickness"];
        PresetShelfDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetShelfDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Builds the bar field choices, with arm depth and arm angle added and riser and slope left
    /// out. Pairing and translation work as in LoadPresetShelfDrop.
    /// </summary>
    public void LoadPresetBarDrop() {
      try {
        string[] propertyNames = ["Height", "Width", "Depth", "ArmDepth", "MaxMerchDepth", "Flow", "MinimumSeparation", "EdgeSeparation", "BackSeparation", "ArmAngle", "YOffset", "ZOffset", "MinimumFacingWidth", "Colour", "BorderColour", "BorderThickness"];
        string[] displayNames = ["Height", "Width", "Depth", "Arm Depth", "Maximum Merchandising Depth", "Flow", "Minimum Separation", "Edge Separation", "Back Separation", "Arm Angle", "Y Offset", "Z Offset", "Minimum Facing Width", "Colour", "Border Colour", "Border Thickness"];
        PresetBarDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetBarDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    public void LoadPresetPegboardDrop() {
      try {
        // Pairs are matched by index, so FittingType appears under the label "Type". Reordering
        // one array without the other would attach labels to the wrong properties.
        string[] propertyNames = ["Height", "Width", "Depth", "ArmDepth", "MaxMerchDepth", "Flow", "MinimumSeparation", "FittingType", "BackSeparation", "ArmAngle", "YOffset", "ZOffset", "Colour", "BorderColour", "BorderThickness", "XHoleOffset", "XHoleSeparation", "YHoleOffset", "YHoleSeparation", "X2HoleOffset", "X2HoleSeparation", "Y2HoleOffset", "Y2HoleSeparation"];
        string[] displayNames = ["Height", "Width", "Depth", "Arm Depth", "Maximum Merchandising Depth", "Flow", "Minimum Separation", "Type", "Back Separation", "Arm Angle", "Y Offset", "Z Offset", "Colour", "Border Colour", "Border Thickness", "X Hole Offset", "X Hole Separation", "Y Hole Offset", "Y Hole Separation", "X2 Hole Offset", "X2 Hole Separation", "Y2 Hole Offset", "Y2 Hole Separation"];
        PresetPegboardDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetPegboardDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Builds the chest field choices, including ZFlow, the four wall properties and FloorHeight.
    /// Labels are paired and translated by position, as above.
    /// </summary>
    public void LoadPresetChestDrop() {
      try {
        string[] propertyNames = ["Height", "Width", "Depth", "MaxMerchDepth", "Flow", "ZFlow", "MinimumSeparation", "FittingType", "BackSeparation", "YOffset", "ZOffset", "Colour", "BorderColour", "BorderThickness", "FrontWall", "BackWall", "LeftWall", "RightWall", "FloorHeight"];
        string[] displayNames = ["Height", "Width", "Depth", "Maximum Merchandising Depth", "Flow", "Z Flow", "Minimum Separation", "Type", "Back Separation", "Y Offset", "Z Offset", "Colour", "Border Colour", "Border Thickness", "Front Wall", "Back Wall", "Left Wall", "Right Wall", "Floor Height"];
        PresetChestDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetChestDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    public void LoadPresetCurvedShelvesDrop() {
      try {
        // Builds the curved shelf field choices, including the four corner radii. A label with no
        // spaces is passed to LanguageSubstitution as a single word.
        string[] propertyNames = ["Height", "Width", "Depth", "MaxMerchHeight", "MaxMerchDepth", "Flow", "MinimumSeparation", "EdgeSeparation", "BackSeparation", "YOffset", "ZOffset", "Colour", "BorderColour", "BorderThickness", "FrontLeftRadius", "FrontRightRadius", "BackLeftRadius", "BackRightRadius", "FloorHeight"];
        string[] displayNames = ["Height", "Width", "Depth", "Maximum Merchandising Height", "Maximum Merchandising Depth", "Flow", "Minimum Separation", "EdgeSeparation", "Back Separation", "Y Offset", "Z Offset", "Colour", "Border Colour", "Border Thickness", "Front Left Radius", "Front Right Radius", "Back Left Radius", "Back Right Radius", "FloorHeight"];
        PresetCurvedShelvesDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetCurvedShelvesDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    public void LoadPresetDisplayTablesDrop() {
      try {
        // Table field choices pair by index, so PositionCover is shown as "Area Cover" and
        // LegDisplay as "Leg Display".
        string[] propertyNames = ["Height", "Width", "Depth", "MinimumSeparation", "PositionCover", "LegOffset", "LegDisplay", "BackSeparation", "YOffset", "Colour", "BorderColour", "BorderThickness", "Y", "XOffset", "FrontLeftRadius", "FrontRightRadius", "BackLeftRadius", "BackRightRadius", "FloorHeight"];
        string[] displayNames = ["Height", "Width", "Depth", "Minimum Separation", "Area Cover", "Leg Offset", "Leg Display", "Back Separation", "Y Offset", "Colour", "Border Colour", "Border Thickness", "Y", "X Offset", "Front Left Radius", "Front Right Radius", "Back Left Radius", "Back Right Radius", "FloorHeight"];
        PresetDisplayTablesDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetDisplayTablesDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    public void LoadPresetsPalletDrop() {
      try {
        // Labels need not echo property names. By position, EdgeSeparation is shown as "Layer
        // Separation" and Flow as "Type".
        string[] propertyNames = ["Height", "Width", "Depth", "MinimumSeparation", "MaxMerchHeight", "MinimumSeparation", "BackSeparation", "EdgeSeparation", "YOffset", "ZOffset", "Colour", "BorderColour", "BorderThickness","Flow"];
        string[] displayNames = ["Height", "Width", "Depth", "Minimum Separation", "Maximum Merchandising Height", "Minimum Separation", "Back Separation", "Layer Separation", "Y Offset", "Z Offset", "Colour", "Border Colour", "Border Thickness", "Type"];
        PresetPalletsDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetPalletsDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Reads the PointsOfSale setting into PresetPointsOfSale.
    /// </summary>
    public void LoadPresetPointsOfSale() {
      try {
        LoadPresetPointsOfSale(Spanner2.Properties.Settings.Default.PointsOfSale.OfType<string>().ToList());
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }
    /// <summary>
    /// Uses the same parsing as the fitting loaders, except that PresetType is PointOfSaleObj.
    /// Elements are therefore named after point-of-sale properties rather than fitting properties.
    /// </summary>
    public void LoadPresetPointsOfSale(List<string> presets, bool overwrite = true) {
      try {
        if (PresetPointsOfSale == null)
          PresetPointsOfSale = [];
        else if (overwrite)
          PresetPointsOfSale.Clear();
        foreach (string p in presets) {
          PresetObj po = new() {
            PresetType = typeof(PointOfSaleObj),
            Presets = []
          };
          string[] elements = p.Split("|");
          for (int i = 0; i < elements.Length; i++) {
            string e = elements[i];
            if (i == 0)
              po.Name = e;
            else {
              string[] elementParts = e.Split("=");
              if (elementParts.Length > 1) {
                string name = elementParts[0];
                PresetObj.PresetElement pe = new(po) {
                  PropertyField = name
                };
                if (elementParts.Length == 2)
                  pe.Val = elementParts[1];
                else
                  pe.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select((int fn) => elementParts[fn]));
                po.Presets.Add(pe);
              }
            }
          }
          PresetPointsOfSale.Add(po);
        }
        NotifyPropertyChanged("PresetPointsOfSale");
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Builds the point-of-sale field choices, such as Locate, Dimension and the two angles.
    /// Pairing and translation work as in the other drop lists.
    /// </summary>
    public void LoadPresetPointOfSaleDrop() {
      try {
        string[] propertyNames = ["Height", "Width", "Depth", "Locate", "Dimension", "AngleDown", "AngleRight", "Obstructs", "Colour", "BorderColour", "BorderThickness"];
        string[] displayNames = ["Height", "Width", "Depth", "Locate", "Dimension", "Angle Down", "Angle Right", "Obstructs", "Colour", "Border Colour", "Border Thickness"];
        PresetPointOfSaleDrop = [];
        for (int i = 0; i < Math.Min(propertyNames.Length, displayNames.Length); i++)
          PresetPointOfSaleDrop.Add(new ObservableCollection<string>() { propertyNames[i], string.Join(" ", displayNames[i].Split(" ").Select((string fn) => SpannerApp.LanguageSubstitution(fn))) });
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Runs every loader in a fixed order inside one try block. A loader that lets an exception
    /// escape, such as the automation or demand model loaders, stops all the loaders after it.
    /// Loaders that catch their own errors let the sequence continue.
    /// </summary>
    public void LoadCurrentSettings() {
      try {
        LoadMeasurementOptions();
        LoadImageMethods();
        LoadShapesSearch();
        LoadSettingsShapes();
        LoadPositionLabels();
        LoadClassifications();
        LoadMiscellaneous();
        LoadPresetBays();
        LoadPresetBayDrop();
        LoadPresetShelves();
        LoadPresetBars();
        LoadPresetPegboards();
        LoadPresetChests();
        LoadPresetCurvedShelves();
        LoadPresetDisplayTables();
        LoadPresetPallets();
        LoadPresetPlanograms();
        LoadPresetShelfDrop();
        LoadPresetBarDrop();
        LoadPresetPegboardDrop();
        LoadPresetChestDrop();
        LoadPresetCurvedShelvesDrop();
        LoadPresetDisplayTablesDrop();
        LoadPresetsPalletDrop();
        LoadPresetPointsOfSale();
        LoadPresetPointOfSaleDrop();
        LoadTime1Time2();
        LoadLatestPrevious();
        LoadMeasures();
        LoadDefaultMovement();
        LoadInventoryModel();
        LoadCalculatedMeasures();
        LoadTableDefinitions();
        // A fresh collection is filled by copying items from SpannerApp.favouriteTables. Adding to
        // or removing from FavouriteTables therefore does not change the source list.
        FavouriteTables = [];
        SpannerApp.favouriteTables.ForEach(s => FavouriteTables.Add(s));
        LoadVisualExports();
        // The licence file path, licensing flag, PSA export selection, Guid and ASPSite are copied
        // straight from settings without parsing.
        TextBox_LicenceKeyFile.Text = Spanner2.Properties.Settings.Default.LicenceFile;
        Licencing = Spanner2.Properties.Settings.Default.licencing;
        LoadSync();
        LoadSharePointSync();
        LoadCustomClassificationHighlight();
        LoadProductLibraryInterfaces();
        LoadSalesDataInterfaces();
        LoadProductNavigatorSalesData();
        LoadProductMatrices();
        LoadAssortmentProductLists();
        LoadAutomations();
        LoadPSATax();
        LoadPSAExports();
        PSAExportClassificationsSelection = Spanner2.Properties.Settings.Default.PSAClassificationExportSelection;
        LoadPSAClassificationsMap();
        // The selected label display index comes from SpannerApp rather than from
        // Settings.Default.
        ComboBox_PositionLabelDisplayIndex.SelectedIndex = SpannerApp.PositionLabelDisplayIndex;
        LoadPresetImages();
        LoadSavedClassificationsImports();
        LoadFolderPaths();

        Guid = Spanner2.Properties.Settings.Default.guid;
        ASPSite = Spanner2.Properties.Settings.Default.aspSite;
        
        LoadCustomColourScales();
        LoadSpaceModels();
        LoadDemandModels();
        LoadCoverageModels();
        LoadCompareDisplaySettings();
        LoadPlanogramAutomationRoutines();
        LoadGraphs();

        LoadAISettings();
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Has no try block, so a failure here propagates to LoadCurrentSettings. That skips LoadGraphs
    /// and LoadAISettings, which run after it.
    /// </summary>
    private void LoadPlanogramAutomationRoutines() {
      LoadPlanogramAutomationRoutines(Spanner2.Properties.Settings.Default.AutoPlanogramBuild.OfType<string>());
    }


    /// <summary>
    /// Each entry is "Name|Value". The token "&lt;pipe&gt;" in the name is turned back into a
    /// literal '|', so stored names can contain pipes without breaking the split. For example,
    /// "Build&lt;pipe&gt;Weekly|Dairy" gives "Build|Weekly" and "Dairy", while "Auto" gives "Auto"
    /// and "*" because a missing second field defaults to "*". Fields after the second are ignored,
    /// and an empty string yields an empty name with "*".
    /// </summary>
    private void LoadPlanogramAutomationRoutines(IEnumerable<string> settings, bool overwrite = true) {
      if (PlanogramAutomationRoutines == null)
        PlanogramAutomationRoutines = [];
      else if (overwrite)
        PlanogramAutomationRoutines.Clear();
      foreach (string s in settings) {
        string[] ss = s.Split("|");
        string str = ss[0].Replace("<pipe>", "|");
        PlanogramAutomationRoutines.Add(new StringStringObj(str, ss.Length > 1 ? ss[1] : "*"));
      }

    }


    /// <summary>
    /// Loads the models, replacing existing ones, then sets String3 to "Y" on the entry at the
    /// DefaultDemandModel index. The range check means a negative index, or one at or beyond Count,
    /// marks nothing. For example, index 2 with three models marks the third model. No other
    /// entry's String3 is changed here.
    /// </summary>
    private void LoadDemandModels() {
      LoadDemandModels(Spanner2.Properties.Settings.Default.DemandModels.OfType<string>(), true);
      if (Spanner2.Properties.Settings.Default.DefaultDemandModel >= 0 && Spanner2.Properties.Settings.Default.DefaultDemandModel < DemandModels.Count)
        DemandModels[Spanner2.Properties.Settings.Default.DefaultDemandModel].String3 = "Y";

    }

  }
}
