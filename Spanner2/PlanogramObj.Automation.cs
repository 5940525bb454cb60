/*
 * Builds an automation script that recreates this planogram's bays, fittings and points of sale as
 * a flat list of action triples, and collects front-on drawings of positions for high-resolution
 * export. AutomationCodeAutomation walks Bays, then Fittings, then PointsOfSale, and finally
 * Rotations and ViewPoints. Each object gets an "Add" action followed straight away by the change
 * actions built from that object's values, so the actions for one object are never interleaved
 * with another's. The two export methods choose a set of drawings, from the current selection or
 * from every front-on drawing. They pass that set to the ExportHiResPositions overload that takes
 * a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        /// <summary>
        /// The setter raises a change notification on every assignment, even when the new name
        /// equals the old one.
        /// </summary>
        public string Name { get { return name; } set { name = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// Returns null when there are no bays, fittings or points of sale, even if Rotations or
        /// ViewPoints hold entries. Otherwise it returns a new AutomationObj whose Actions list is
        /// filled in object order.
        /// </summary>
        public AutomationObj AutomationCodeAutomation()
        {
            if (Bays.Count > 0 || Fittings.Count > 0 || PointsOfSale.Count > 0)
            {
                bool imageYesNo = false;
                // The yes/no dialog appears only when at least one bay, fitting or point of sale
                // has an image. With no images, imageYesNo stays false and no image actions are
                // written.
                if (Bays.Any((b) => { return b.Images.Count > 0; }) || Fittings.Any((ft) => { return ft.Images.Count > 0; }) || PointsOfSale.Any((ps) => { return ps.Images.Count > 0; }))
                {
                    imageYesNo = MessageBox.Show(SpannerLanguage.Include + " " + SpannerLanguage.Images + " " + SpannerLanguage.within + " " + SpannerLanguage.Automation + " " + SpannerLanguage.Code + "?",
                        SpannerLanguage.Include + " " + SpannerLanguage.Images, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                }
                // The name wraps a fixed XXXXX token in localized words. Criteria is set to the
                // literal "Document".
                AutomationObj aut = new AutomationObj() { Name = SpannerLanguage.Add + " XXXXX " + SpannerLanguage.Planogram, Criteria = "Document" };
                // A single "Add Planogram" action always comes first, before any bay, fitting or
                // point-of-sale actions.
                aut.Actions.Add(new StringStringStringObj("Add Planogram", string.Empty, string.Empty));
                foreach (BayObj bay in Bays)
                {
                    // Every "Add" action in this method passes "-1" as its second value and an
                    // empty third value.
                    aut.Actions.Add(new StringStringStringObj("Add Bay", "-1", string.Empty));
                    // Numeric values here are formatted with plain ToString(), so they follow the
                    // current culture, unlike the rotation scale, which uses the invariant
                    // culture.
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Height", bay.Height.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Width", bay.Width.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Depth", bay.Depth.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Base Height", bay.BaseHeight.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Thickness", bay.Thickness.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Notch Separation", bay.NotchSeparation.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Notch Offset", bay.NotchOffset.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Border Thickness", bay.BorderThickness.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Colour", bay.Colour));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Base Colour", bay.BaseColour));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Border Colour", bay.BorderColour));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Base Border Colour", bay.BaseBorderColour));
                    if (imageYesNo)
                    {
                        // Each image becomes one action. Its integer key goes in the second slot
                        // and the bitmap, encoded to a string by ImageManipulation.ImageString,
                        // goes in the third.
                        foreach (KeyValuePair<int, BitmapSource> pair in bay.Images)
                            aut.Actions.Add(new StringStringStringObj("Image String", pair.Key.ToString(), ImageManipulation.ImageString(pair.Value)));
                    }
                }
                foreach (FittingObj ft in Fittings)
                {
                    // The action name is built from the fitting type, for example "Add Shelf" or
                    // "Add Table". Every later action for the fitting depends on FittingType
                    // matching these exact strings.
                    aut.Actions.Add(new StringStringStringObj("Add " + ft.FittingType, "-1", string.Empty));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Height", ft.Height.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Width", ft.Width.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Depth", ft.Depth.ToString()));
                    // MaxMerchHeight is written only for Shelf, Chest, Curved Shelf and Pallet
                    // fittings.
                    if (ft.FittingType == "Shelf" || ft.FittingType == "Chest" || ft.FittingType == "Curved Shelf" || ft.FittingType == "Pallet")
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "MaxMerchHeight", ft.MaxMerchHeight.ToString()));
                    // MaxMerchDepth is written only when the fitting type is Table.
                    if (ft.FittingType == "Table" && ft.FittingType != "Pallet")
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "MaxMerchDepth", ft.MaxMerchDepth.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Minimum Separation", ft.MinimumSeparation.ToString()));
                    // Edge Separation is written only for Shelf, Chest, Curved Shelf and Bar.
                    if (ft.FittingType == "Shelf" || ft.FittingType == "Chest" || ft.FittingType == "Curved Shelf" || ft.FittingType == "Bar")
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Edge Separation", ft.EdgeSeparation.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Back Separation", ft.BackSeparation.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Y Offset", ft.YOffset.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Z Offset", ft.ZOffset.ToString()));
                    // Minimum Facing Width is written only for Shelf, Bar and Chest.
                    if (ft.FittingType == "Shelf" || ft.FittingType == "Bar" || ft.FittingType == "Chest")
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Minimum Facing Width", ft.MinimumFacingWidth.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Border Thickness", ft.BorderThickness.ToString()));
                    // StartsWith matches every type whose name begins with "Pegboard", so all
                    // pegboard variants get an Arm Depth, as do Bar fittings.
                    if (ft.FittingType == "Bar" || ft.FittingType.StartsWith("Pegboard"))
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Arm Depth", ft.ArmDepth.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Position", "X", ft.X.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Position", "Y", ft.Y.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Colour", ft.Colour));
                    // Only shelves get a riser and the extra border colours. Every other fitting
                    // gets just the single Colour written above.
                    if (ft.FittingType == "Shelf")
                    {
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Riser", ft.Riser.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Colour", "Riser Colour", ft.RiserColour));
                        aut.Actions.Add(new StringStringStringObj("Change Colour", "Border Colour", ft.BorderColour));
                        aut.Actions.Add(new StringStringStringObj("Change Colour", "Riser Border Colour", ft.RiserBorderColour));
                    }
                    // Here the flow value itself fills the second slot and the third is empty. Z
                    // Flow, Position Cover, Obstructs and Txt below follow the same pattern.
                    aut.Actions.Add(new StringStringStringObj("Change Flow", ft.Flow, string.Empty));
                    if (ft.FittingType == "Shelf")
                        aut.Actions.Add(new StringStringStringObj("Change Angle", "Slope", ft.AngleDown.ToString()));
                    if (ft.FittingType == "Shelf")
                        aut.Actions.Add(new StringStringStringObj("Change Angle", "Merchandise Angle", ft.MerchandiseAngle.ToString()));
                    if (ft.FittingType == "Bar" || ft.FittingType.StartsWith("Pegboard"))
                        aut.Actions.Add(new StringStringStringObj("Change Angle", "Arm Angle", ft.ArmAngle.ToString()));
                    // Position Cover is written only when the fitting type is Table.
                    if (ft.FittingType == "Table" && ft.FittingType != "Curved Shelf")
                        aut.Actions.Add(new StringStringStringObj("Change Position Cover", ft.PositionCover.ToString(), string.Empty));
                    // All eight hole spacing and offset values are written for every
                    // Pegboard-prefixed type.
                    if (ft.FittingType.StartsWith("Pegboard"))
                    {
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "X Hole Separation", ft.xHoleSeparation.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Y Hole Separation", ft.yHoleSeparation.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "X2 Hole Separation", ft.x2HoleSeparation.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Y2 Hole Separation", ft.y2HoleSeparation.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "X Hole Offset", ft.xHoleOffset.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Y Hole Offset", ft.yHoleOffset.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "X2 Hole Offset", ft.x2HoleOffset.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Y2 Hole Offset", ft.y2HoleOffset.ToString()));
                    }
                    // Chests add four wall thicknesses and a Z Flow.
                    if (ft.FittingType == "Chest")
                    {
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Front Wall", ft.FrontWall.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Left Wall", ft.LeftWall.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Right Wall", ft.RightWall.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Back Wall", ft.BackWall.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Z Flow", ft.ZFlow, string.Empty));
                    }
                    // Curved Shelf and Table both carry four corner radii. Only Table adds a Leg
                    // Offset after them.
                    if (ft.FittingType == "Curved Shelf" || ft.FittingType == "Table")
                    {
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Front Left Radius", ft.FrontLeftRadius.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Front Right Radius", ft.FrontRightRadius.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Back Left Radius", ft.BackLeftRadius.ToString()));
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Back Right Radius", ft.BackRightRadius.ToString()));
                    }
                    if (ft.FittingType == "Table")
                        aut.Actions.Add(new StringStringStringObj("Change Dimension", "Leg Offset", ft.LegOffset.ToString()));
                    if (imageYesNo)
                    {
                        foreach (KeyValuePair<int, BitmapSource> pair in ft.Images)
                            aut.Actions.Add(new StringStringStringObj("Image String", pair.Key.ToString(), ImageManipulation.ImageString(pair.Value)));
                    }
                }
                foreach (PointOfSaleObj pos in PointsOfSale)
                {
                    // Points of sale, unlike fittings, write a Z position and two angles. They
                    // have no flow or separation values.
                    aut.Actions.Add(new StringStringStringObj("Add Point of Sale", "-1", string.Empty));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Height", pos.Height.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Width", pos.Width.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Depth", pos.Depth.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Dimension", "Border Thickness", pos.BorderThickness.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Position", "X", pos.X.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Position", "Y", pos.Y.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Position", "Z", pos.Z.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Angle", "Angle Down", pos.AngleDown.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Angle", "Angle Right", pos.AngleRight.ToString()));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Colour", pos.Colour));
                    aut.Actions.Add(new StringStringStringObj("Change Colour", "Border Colour", pos.BorderColour));
                    // The Obstructs boolean is written as the word "Obstruct" or "Not-Obstruct"
                    // rather than as true or false.
                    aut.Actions.Add(new StringStringStringObj("Change Obstructs", pos.Obstructs ? "Obstruct" : "Not-Obstruct", string.Empty));
                    aut.Actions.Add(new StringStringStringObj("Change Txt", pos.Txt, string.Empty));
                    if (imageYesNo)
                    {
                        foreach (KeyValuePair<int, BitmapSource> pair in pos.Images)
                            aut.Actions.Add(new StringStringStringObj("Image String", pair.Key.ToString(), ImageManipulation.ImageString(pair.Value)));
                    }
                }
                // Each rotation list needs at least five elements, and element 1 is not used.
                // Element 0 and element 2 divided by 100 form the second slot, so 4550 becomes
                // "45.5" with a dot under any culture. Elements 3 and 4, joined by a space, form
                // the third slot.
                foreach (List<long> rotation in Rotations)
                    aut.Actions.Add(new StringStringStringObj("Rotation", rotation[0].ToString() + " " + (Convert.ToDouble(rotation[2]) / 100).ToString(CultureInfo.InvariantCulture), rotation[3].ToString() + " " + rotation[4].ToString()));
                // Each viewpoint list needs at least seven elements. Elements 0 to 2 are written
                // as whole numbers, and elements 3 to 6 are divided by 100 and formatted in the
                // current culture. For example, 250 becomes "2.5", or "2,5" under a comma-decimal
                // culture.
                foreach (List<long> viewpoint in ViewPoints)
                    aut.Actions.Add(new StringStringStringObj("Viewpoint", viewpoint[0].ToString() + " " + viewpoint[1].ToString() + " " + viewpoint[2].ToString(), 
                        (Convert.ToDouble(viewpoint[3]) / 100).ToString() + " " + (Convert.ToDouble(viewpoint[4]) / 100).ToString() + " " + (Convert.ToDouble(viewpoint[5]) / 100).ToString() + " " + (Convert.ToDouble(viewpoint[6]) / 100).ToString()));

                return aut;
            }
            else
                return null;
        }
        /// <summary>
        /// The type of the first selected object alone picks the branch. An empty selection exports
        /// nothing, and a first object that is not a bay, fitting or position also exports nothing.
        /// </summary>
        public void ExportHiResPositionsForSelectedObjects()
        {
            if (SelectedObjects.Count > 0)
            {
                if (SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexBay)
                {
                    // OfType keeps only BayObj instances, so any non-bay objects in a mixed
                    // selection are ignored here.
                    List<BayObj> bays = SelectedObjects.OfType<BayObj>().ToList();
                    // This query is deferred. The Where filters below narrow it before it is
                    // finally run by ToList.
                    IEnumerable<PositionObj> allPositions = Fittings.SelectMany((ft) => { return ft.Positions; });
                    // When every bay is selected, no x-range filter is applied and positions on
                    // all fittings are exported.
                    if (Bays.Count != bays.Count)
                    {
                        // If the selection includes bay index 1, only an upper bound is applied,
                        // MidX < largest X2. With a largest X2 of 2400, a position at MidX 2399 is
                        // kept and one at 2400 is dropped.
                        if (bays.Any((b) => { return b.BayIndex == 1; }))
                        {
                            long maxX2 = bays.Max((b) => { return b.X2; });
                            allPositions = allPositions.Where((psn) => { return psn.MidX < maxX2; });
                        }
                        else if (bays.Any((b) => { return b.BayIndex == Bays.Count; }))
                        {
                            // If the selection includes the bay whose index equals the bay count,
                            // only a lower bound is applied, MidX >= smallest X, with no upper
                            // limit.
                            long minX = bays.Min((b) => { return b.X; });
                            allPositions = allPositions.Where((psn) => { return psn.MidX >= minX; });
                        }
                        else
                        {
                            // Otherwise the half-open range from smallest X up to largest X2 is
                            // used. With values 1200 and 3600, MidX 1200 is kept and 3600 is
                            // dropped. The range also covers any unselected bays lying between
                            // non-adjacent selected ones.
                            long minX = bays.Min((b) => { return b.X; });
                            long maxX2 = bays.Max((b) => { return b.X2; });
                            allPositions = allPositions.Where((psn) => { return psn.MidX >= minX && psn.MidX < maxX2; });
                        }
                    }
                    // Each remaining position contributes all of its NonNullDrawings, and ToList
                    // runs the accumulated query once.
                    List<FrontOnDrawingObj> imageframes = allPositions.SelectMany((obj) => { return obj.NonNullDrawings; }).ToList();
                    ExportHiResPositions(imageframes);
                }
                else if (SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexFitting)
                {
                    // Only fittings in the selection are used. Their positions are flattened, then
                    // each position's drawings are flattened.
                    List<FrontOnDrawingObj> imageframes = SelectedObjects.Where((obj) => { return obj.typeIndex == PhysicalObj.TypeIndexFitting; }).SelectMany((obj) => { return ((FittingObj)obj).Positions; }).SelectMany((psn) => { return psn.NonNullDrawings; }).ToList();
                    ExportHiResPositions(imageframes);
                }
                else if (SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexPosition)
                {
                    // Selected positions contribute their own drawings directly. Other selected
                    // types are skipped by the typeIndex filter.
                    List<FrontOnDrawingObj> imageframes = SelectedObjects.Where((obj) => { return obj.typeIndex == PhysicalObj.TypeIndexPosition; }).SelectMany((obj) => { return obj.NonNullDrawings; }).ToList();
                    ExportHiResPositions(imageframes);
                }
            }
        }
        /// <summary>
        /// Ignores the selection and exports every front-on drawing whose ObjectOf is a position,
        /// whatever fitting or bay it sits on.
        /// </summary>
        public void ExportHiResPositions()
        {
            List<FrontOnDrawingObj> imageframes = FrontOnDrawings.Where((fod) => { return fod.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition; }).ToList();
            ExportHiResPositions(imageframes);
        }
    }
}
