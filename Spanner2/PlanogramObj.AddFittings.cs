/*
 * Creates new fittings (shelves, pegboards, pallets, display tables, curved shelves, chests and
 * hanging bars) and new product positions on a planogram, and measures how far the planogram
 * extends left and right. Each AddX method reads a '|'-separated list of Key=Value pairs from an
 * indexed application setting and asks NextAvailableFittingXYWD for a place above what a bay
 * already holds; pallets instead pick only an X at floor level. Remaining pairs go through
 * doc.App.UpdateObjectValue, then the fitting gets its drawings, joins the 3D view, the Fittings
 * list and the undo stack, and finally the planogram resizes and the fitting is selected.
 * AddPositions follows a similar create, undo, select sequence for products dropped onto a
 * fitting. GetLeftmost and GetRightmost scan fittings, positions and points of sale for the outer
 * X bounds, starting from 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Spanner2 {
    public partial class PlanogramObj : INotifyPropertyChanged {
        /// <summary>
        /// Owning document; supplies the undo stack (AddUndo), the highlight state and the App used
        /// for property updates and the 3D view.
        /// </summary>
        private DocumentObj doc;

        /// <summary>
        /// X that AddPallet uses when neither the selection nor an empty floor-level bay gives a
        /// place for the pallet.
        /// </summary>
        private long right64;


        /// <summary>
        /// Creates one position per product that has dimensions, each with one linear, vertical and
        /// rear facing, and links it to both the product and the fitting. One undo entry is
        /// recorded for the whole batch, then the positions are calculated, the fitting is
        /// merchandised and the new positions are selected. If no product has dimensions nothing
        /// changes and no undo entry is made. The products sequence is enumerated more than once,
        /// so it should give the same items each time.
        /// </summary>
        public void AddPositions(IEnumerable<ProductObj> products, FittingObj fitting) {
            // only products with dimensions are added
            if (products.Any(pr => pr.HasDimensions)) {
                // Taken before any position is added, so the undo entry holds the fitting's
                // earlier state.
                var positionsDetails = fitting.PositionsDetails();
                // Start X for manual placement: the fitting's left edge when it is empty,
                // otherwise the furthest right X2 among existing positions, so new items follow
                // the current ones.
                var addAtX = fitting.Positions.Count == 0 ? fitting.X : fitting.Positions.Max(psn => psn.X2);
                var positionsAdded = new List<PositionObj>();
                foreach (var product in products.Where(pr => pr.HasDimensions)) {
                    var addPosition = new PositionObj(fitting, product);
                    addPosition.LinearFacings = 1;
                    addPosition.VerticalFacings = 1;
                    addPosition.RearFacings = 1;
                    positionsAdded.Add(addPosition);
                    product.Positions.Add(addPosition);
                    // Tells the product's listeners, under the name OnSelectedPlanogram, that it
                    // now has a position.
                    product.CallPropertyChanged("OnSelectedPlanogram");
                    fitting.Positions.Add(addPosition);
                }
                if (fitting.Flow == "Manual") {
                    // On Manual fittings each new position gets its own X, stepping one unit at a
                    // time: with addAtX 400000 and three products, X becomes 400000, 400001 and
                    // 400002.
                    positionsAdded.ForEach(psn => { psn.X = addAtX; addAtX++; });
                }
                // index1 holds the position count after the new ones were added; the entry refers
                // to the positionsAdded list.
                var doingLog = new DoingObj(doc) { doingAction = "Add Positions", targetObject = positionsAdded, index1 = fitting.Positions.Count, positionsDetails = positionsDetails, referenceObject2 = fitting };
                if (fitting.FittingType == "Table") {
                    // On tables the new positions stand on the table top, raised by the fitting's
                    // YOffset.
                    positionsAdded.ForEach(psn => psn.Y = fitting.TopOfFitting + fitting.YOffset);
                } 
                doc.AddUndo(doingLog);
                positionsAdded.ForEach(psn => psn.Calculate());
                fitting.Merchandise(true);
                // No DeSelectAll precedes this, unlike the fitting methods below.
                positionsAdded.ForEach(psn => SelectObject(psn));
                // Highlighting is refreshed only when a highlight mode is active, so the new
                // positions are taken into account.
                if (doc.Highlight.Type != "None") {
                    doc.Highlight.UpdateHighlight(doc);
                }

            }
        }

        /// <summary>
        /// Returns X, Y, Width and Depth for a new fitting of the given height: the bay's X, width
        /// and depth, and a Y above the highest merchandise top among fittings overlapping that
        /// bay. A selected bay is used when there is one; otherwise the bay whose notch-adjusted
        /// top is lowest, the first one on a tie. With no bays it returns a default space 1000000
        /// wide and 500000 deep at the origin.
        /// </summary>
        public Tuple<long, long, long, long> NextAvailableFittingXYWD(long fittingHeight) { // X Y Width Depth
            if (Bays.Count > 0) {
                BayObj addAtBay;
                long addAtY;
                if (SelectedObjects.Any(fn => fn is BayObj)) {
                    addAtBay = (BayObj)SelectedObjects.First(fn => fn is BayObj);
                } else {
                    // Per-bay top used only to choose the emptiest bay.
                    List<(BayObj Bay, long extentY)> extentYs = [];
                    foreach (BayObj bay in Bays) {
                        long extentY = 0;
                        foreach (FittingObj fitting in bay.OverlappingFittings()) {
                            // Highest merchandise top of any fitting overlapping the bay; 0 for a
                            // bay with none.
                            if (fitting.TopMerch() > extentY) { extentY = fitting.TopMerch(); }
                        }
                        // Rounds the top onto the notch grid so bays are compared on notch-aligned
                        // values; multiple is held at 1 or more, so the value is never below
                        // NotchOffset. Example: top 300000, height 50000, offset 0, separation
                        // 25000 give 14, then 15, so extentY becomes 350000.
                        if (bay.NotchSeparation > 0 && extentY + fittingHeight - bay.NotchOffset % bay.NotchSeparation != 0) {
                            var multiple = (extentY + fittingHeight - bay.NotchOffset) / bay.NotchSeparation;
                            multiple += 1;
                            if (multiple < 1) { multiple = 1; }
                            extentY = (multiple - 1) * bay.NotchSeparation + bay.NotchOffset;
                        }
                        extentYs.Add((bay, extentY));
                    }
                    // Lowest value wins; First keeps the earliest bay in Bays on a tie.
                    var minTop = extentYs.Min(fn => fn.extentY);
                    addAtBay = extentYs.First(fn => fn.extentY == minTop).Bay;
                }
                // Recomputed for the chosen bay without the comparison rounding, including when
                // the bay came from the selection.
                addAtY = 0;
                foreach (FittingObj fitting in addAtBay.OverlappingFittings()) {
                    if (fitting.TopMerch() > addAtY) { addAtY = fitting.TopMerch(); }
                }
                if (addAtBay.NotchSeparation > 0) { // force y to notch 
                    // Rounds the fitting's top up to the first notch at or above the current top
                    // plus the fitting height, as a ceiling division: with top 310000, height
                    // 50000, offset 0 and separation 25000, 360000 / 25000 is 14 remainder 10000,
                    // so multiple is 15 and the top lands at 375000.
                    var multiple = (addAtY + fittingHeight - addAtBay.NotchOffset) / addAtBay.NotchSeparation;
                    if ((addAtY + fittingHeight - addAtBay.NotchOffset) % addAtBay.NotchSeparation != 0) { multiple += 1; }
                    if (multiple < 1) { multiple = 1; }
                    // Moves up one notch at a time until the bottom (notch minus height) is at or
                    // above BaseHeight, so the fitting never sits inside the bay base.
                    for (; multiple * addAtBay.NotchSeparation + addAtBay.NotchOffset - fittingHeight < addAtBay.BaseHeight; multiple++) { }
                    addAtY = multiple * addAtBay.NotchSeparation + addAtBay.NotchOffset;
                    // Y is the bottom edge, one fitting height below the chosen notch; the example
                    // above gives Y 325000.
                    return new Tuple<long, long, long, long>(addAtBay.X, addAtY - fittingHeight, addAtBay.Width, addAtBay.Depth);
                }
                // Without notches the fitting sits directly on the current top, or on the base if
                // that is higher.
                return new Tuple<long, long, long, long>(addAtBay.X, Math.Max(addAtY, addAtBay.BaseHeight), addAtBay.Width, addAtBay.Depth);
            }
            return new Tuple<long, long, long, long>(0, 0, 1000000, 500000);
        }

        /// <summary>
        /// Adds a shelf described by Shelves[settingsIndex]. An index out of range gives an empty
        /// string, which yields no usable pairs, so only the defaults apply: height 50000,
        /// merchandise height 400000, and the bay's width and depth.
        /// </summary>
        public void AddShelf(int settingsIndex) {
            long height = 50000;
            // Each setting has the form Key=Value|Key=Value; entries without '=' become
            // one-element arrays that the later checks skip.
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.Shelves.Count ? Properties.Settings.Default.Shelves[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();
            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                // Height is read first because placement depends on it; a value that doesn't parse
                // leaves height at 0, since TryParse writes 0 on failure. The Height pair is also
                // passed to UpdateObjectValue in the loop below.
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out height);
            }
            var newFitting = NextAvailableFittingXYWD(height);
            FittingObj shelf = new FittingObj(this) { FittingType = "Shelf", MaxMerchHeight = 400000, X = newFitting.Item1, Y = newFitting.Item2, Height = height, Width = newFitting.Item3, Depth = newFitting.Item4 };
            // The border is a quarter of the smallest of height, width and depth, capped at 5000:
            // height 50000 gives 12500, so the cap applies, while height 12000 gives 3000.
            shelf.BorderThickness = Math.Min(height / 4, Math.Min(shelf.Width / 4, Math.Min(shelf.Depth / 4, 5000)));
            // Pairs apply in setting order and only when they hold exactly one '='. An X or Width
            // pair placed before XOffset therefore changes which bay counts as nearest.
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    if (att[0] == "XOffset") {
                        long offset;
                        if (Bays.Count > 0 && long.TryParse(att[1], System.Globalization.CultureInfo.InvariantCulture, out offset)) {
                            // XOffset insets the shelf from both sides of the bay closest to the
                            // shelf's current centre: bay width 1200000 and offset 50000 give X =
                            // bay X + 50000 and width 1100000. If twice the offset reaches the bay
                            // width, only X moves. It is parsed with the invariant culture, unlike
                            // Height.
                            var nearestBay = Bays.OrderBy(b => Math.Abs(b.MidX - shelf.MidX)).First();
                            shelf.X = nearestBay.X + offset;
                            if (offset * 2 < nearestBay.Width) {
                                shelf.Width = nearestBay.Width - offset * 2;
                            }
                        }
                    } else {
                        // Any other key and its text value go to doc.App.UpdateObjectValue for
                        // this shelf.
                        doc.App.UpdateObjectValue(shelf, att[0], att[1]);
                    }
                }
            }
            // Drawings are built only after every pair has been applied; then the shelf joins the
            // 3D view, the Fittings list and the undo stack.
            shelf.InitialiseDrawings();
            doc.App.AddExisting3D(shelf);
            Fittings.Add(shelf);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Shelf", targetObject = shelf });
            // ReSize runs once the shelf is in Fittings; after DeSelectAll the new shelf is the
            // selection.
            ReSize();
            // select the added fitting        
            DeSelectAll();
            SelectObject(shelf);
        }

        /// <summary>
        /// Adds a pegboard from Pegboards[settingsIndex], defaulting to height 1000000, depth 1000
        /// and Manual flow. It has no XOffset handling: every pair, XOffset included, goes to
        /// UpdateObjectValue.
        /// </summary>
        public void AddPegboard(int settingsIndex) {
            long height = 1000000;
            long depth = 1000;
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.Pegboards.Count ? Properties.Settings.Default.Pegboards[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();

            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out height);
            }
            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Depth")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Depth")[1], out depth);
            }

            var newFitting = NextAvailableFittingXYWD(height);
            // Arm depth defaults to the bay depth left behind the board, at least 100000: bay
            // depth 500000 and board depth 1000 give 499000. An ArmDepth pair replaces it, or sets
            // 0 if it doesn't parse.
            var dArm = Math.Max(100000, newFitting.Item4 - depth);
            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "ArmDepth")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "ArmDepth")[1], out dArm);
            }
            FittingObj pegboard = new FittingObj(this) { FittingType = "Pegboard", X = newFitting.Item1, Y = newFitting.Item2, Height = height, Width = newFitting.Item3, Depth = depth, Flow = "Manual" , ArmDepth = dArm };
            pegboard.BorderThickness = Math.Min(height / 4, Math.Min(pegboard.Width / 4, Math.Min(pegboard.Depth / 4, 5000)));
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    doc.App.UpdateObjectValue(pegboard, att[0], att[1]);
                }
            }
            // Hole offsets and separations under 5000, unset zeros included, become 25000.
            if (pegboard.xHoleOffset < 5000) { pegboard.xHoleOffset = 25000; }
            if (pegboard.xHoleSeparation < 5000) { pegboard.xHoleSeparation = 25000; }
            if (pegboard.yHoleOffset < 5000) { pegboard.yHoleOffset = 25000; }
            if (pegboard.yHoleSeparation < 5000) { pegboard.yHoleSeparation = 25000; }
            // A Manual board whose second hole grid is fully set, each value at least 5000,
            // becomes a Pegboard Multi; the second grid gets no defaults.
            if (pegboard.Flow == "Manual" && pegboard.x2HoleOffset >= 5000 && pegboard.x2HoleSeparation >= 5000 && pegboard.y2HoleOffset >= 5000 && pegboard.y2HoleSeparation >= 5000) {
                pegboard.FittingType = "Pegboard Multi";
            }
            pegboard.InitialiseDrawings();
            // The pegboard image is created after the hole values are final.
            pegboard.CreatePegboardImage();
            doc.App.AddExisting3D(pegboard);
            Fittings.Add(pegboard);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Pegboard", targetObject = pegboard });
            ReSize();
            // select the added fitting        
            DeSelectAll();
            SelectObject(pegboard);
        }

        /// <summary>
        /// Adds a pallet from PalletFittings[settingsIndex], starting at Y 0 with depth 1000000;
        /// NextAvailableFittingXYWD is not used, and only X is chosen here.
        /// </summary>
        public void AddPallet(int settingsIndex) {
            long palletHeight = 50000;
            long palletWidth = 1200000;
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.PalletFittings.Count ? Properties.Settings.Default.PalletFittings[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();

            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out palletHeight);
            }
            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Width")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Width")[1], out palletWidth);
            }
            long X = 0;
            bool placedInBay = false;
            // A selected bay, fitting or position (type index below 4) centres the pallet on its
            // bay: bay MidX 600000 and width 1200000 give X 0. If that item has no bay, or another
            // type below 4 is selected, the floor search below is used.
            if (SelectedObject.Count > 0 && SelectedObject[0].typeIndex < 4) {
                BayObj? baySelected = null;
                if (SelectedObject[0].typeIndex == PhysicalObj.TypeIndexBay) {
                    baySelected = (BayObj)SelectedObject[0];
                } else if (SelectedObject[0].typeIndex == PhysicalObj.TypeIndexFitting) {
                    baySelected = ((FittingObj)SelectedObject[0]).Bay();
                } else if (SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition) {
                    baySelected = ((PositionObj)SelectedObject[0]).Fitting.Bay();
                }
                if (baySelected != null) {
                    X = baySelected.MidX - palletWidth / 2;
                    placedInBay = true;
                }
            }
            // Otherwise the pallet is centred on the first bay with no base and no enclosed
            // fitting whose Y is below the pallet height plus 100000, leaving room above it;
            // failing that it goes to right64.
            if (!placedInBay && Bays.Any(b => b.BaseHeight == 0 && !b.EnclosedFittings().Any(ft => ft.Y < palletHeight + 100000))) { // flush with a bay
                X = Bays.First(b => b.BaseHeight == 0 && !b.EnclosedFittings().Any(ft => ft.Y < palletHeight + 100000)).MidX - palletWidth / 2;
            } else if (!placedInBay) {
                X = right64;
            }
            FittingObj pallet = new FittingObj(this) { FittingType = "Pallet", MaxMerchHeight = 1200000, X = X, Y = 0, Height = palletHeight, Width = palletWidth, Depth = 1000000 };            
            // Flow is set to Row before the pairs are applied, so a Flow pair can still change it.
            pallet.Setflow("Row");
            pallet.BorderThickness = Math.Min(palletHeight / 4, Math.Min(palletWidth / 4, Math.Min(pallet.Depth / 4, 5000)));
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    if (att[0] == "XOffset") {
                        long offset;
                        if (Bays.Count > 0 && long.TryParse(att[1], System.Globalization.CultureInfo.InvariantCulture, out offset)) {
                            // Same inset rule as for shelves, measured from the bay nearest the
                            // pallet's current centre.
                            var nearestBay = Bays.OrderBy(b => Math.Abs(b.MidX - pallet.MidX)).First();
                            pallet.X = nearestBay.X + offset;
                            if (offset * 2 < nearestBay.Width) {
                                pallet.Width = nearestBay.Width - offset * 2;
                            }
                        } 
                    } else {
                        doc.App.UpdateObjectValue(pallet, att[0], att[1]);
                    }
                }
            }
            pallet.InitialiseDrawings();
            doc.App.AddExisting3D(pallet);
            Fittings.Add(pallet);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Pallet", targetObject = pallet });
            ReSize();
            // select the added fitting        
            DeSelectAll();
            SelectObject(pallet);
        }

        /// <summary>
        /// Adds a table with Manual flow, legs and a PositionCover of 9500 from
        /// TableFittings[settingsIndex]; Manual flow and the Table type make AddPositions place new
        /// positions side by side on its top.
        /// </summary>
        public void AddDisplayTable(int settingsIndex) {
            // defaults
            long height = 50000;
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.TableFittings.Count ? Properties.Settings.Default.TableFittings[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();

            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out height);
            }

            var newFitting = NextAvailableFittingXYWD(height);
            FittingObj displayTable = new FittingObj(this) { FittingType = "Table", MaxMerchHeight = 300000, X = newFitting.Item1, Y = newFitting.Item2, Height = height, Width = newFitting.Item3, Depth = newFitting.Item4, PositionCover = 9500, LegDisplay = "Legs", Flow = "Manual"};
            displayTable.BorderThickness = Math.Min(height / 4, Math.Min(displayTable.Width / 4, Math.Min(displayTable.Depth / 4, 5000)));
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    if (att[0] == "XOffset") {
                        long offset;
                        if (Bays.Count > 0 && long.TryParse(att[1], System.Globalization.CultureInfo.InvariantCulture, out offset)) {
                            var nearestBay = Bays.OrderBy(b => Math.Abs(b.MidX - displayTable.MidX)).First();
                            displayTable.X = nearestBay.X + offset;
                            if (offset * 2 < nearestBay.Width) {
                                displayTable.Width = nearestBay.Width - offset * 2;
                            }
                        }
                    } else {
                        doc.App.UpdateObjectValue(displayTable, att[0], att[1]);
                    }
                }
            }
            displayTable.InitialiseDrawings();
            doc.App.AddExisting3D(displayTable);
            Fittings.Add(displayTable);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Display Table", targetObject = displayTable });
            ReSize();
            // select the added fitting
            DeSelectAll();
            SelectObject(displayTable);
        }

        /// <summary>
        /// Same steps as AddShelf, using the CurvedShelves settings and the Curved Shelf type with
        /// a PositionCover of 9500.
        /// </summary>
        public void AddCurvedShelf(int settingsIndex) {
            // defaults
            long height = 50000;
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.CurvedShelves.Count ? Properties.Settings.Default.CurvedShelves[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();
            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out height);
            }

            var newFitting = NextAvailableFittingXYWD(height);
            FittingObj curvedShelf = new FittingObj(this) { FittingType = "Curved Shelf", MaxMerchHeight = 400000, X = newFitting.Item1, Y = newFitting.Item2, Height = height, Width = newFitting.Item3, Depth = newFitting.Item4, PositionCover = 9500   };
            curvedShelf.BorderThickness = Math.Min(height / 4, Math.Min(curvedShelf.Width / 4, Math.Min(curvedShelf.Depth / 4, 5000)));
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    if (att[0] == "XOffset") {
                        long offset;
                        if (Bays.Count > 0 && long.TryParse(att[1], System.Globalization.CultureInfo.InvariantCulture, out offset)) {
                            var nearestBay = Bays.OrderBy(b => Math.Abs(b.MidX - curvedShelf.MidX)).First();
                            curvedShelf.X = nearestBay.X + offset;
                            if (offset * 2 < nearestBay.Width) {
                                curvedShelf.Width = nearestBay.Width - offset * 2;
                            }
                        }
                    } else {
                        doc.App.UpdateObjectValue(curvedShelf, att[0], att[1]);
                    }
                }
            }
            curvedShelf.InitialiseDrawings();
            doc.App.AddExisting3D(curvedShelf);
            Fittings.Add(curvedShelf);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Curved Shelf", targetObject = curvedShelf });
            ReSize();
            // select the added fitting
            DeSelectAll();
            SelectObject(curvedShelf);
        }

        /// <summary>
        /// Adds a chest 600000 high with a 10000 floor, a 100000 front wall and 50000 side and back
        /// walls. Every pair goes to UpdateObjectValue, with no XOffset handling.
        /// </summary>
        public void AddChest(int settingsIndex) {
            // defaults
            long height = 600000;
            long floorHeight = 10000;
            long frontWall = 100000;
            long leftWall = 50000;
            long rightWall = 50000;
            long backWall = 50000;
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.Chests.Count ? Properties.Settings.Default.Chests[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();

            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out height);
            }
            var newFitting = NextAvailableFittingXYWD(height);
            FittingObj chest = new FittingObj(this) { FittingType = "Chest", X = newFitting.Item1, Y = newFitting.Item2, Height = height, Width = newFitting.Item3, Depth = newFitting.Item4, FloorHeight = floorHeight, FrontWall = frontWall, LeftWall = leftWall, RightWall = rightWall, BackWall = backWall };
            chest.BorderThickness = Math.Min(height / 4, Math.Min(chest.Width / 4, Math.Min(chest.Depth / 4, 5000)));
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    doc.App.UpdateObjectValue(chest, att[0], att[1]);
                }
            }
            chest.InitialiseDrawings();
            doc.App.AddExisting3D(chest);
            Fittings.Add(chest);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Chest", targetObject = chest });
            ReSize();
            // select the added fitting
            DeSelectAll();
            SelectObject(chest);
        }

        /// <summary>
        /// Adds a hanging bar, 50000 high and 25000 deep by default; Height and Depth pairs are
        /// read before placement.
        /// </summary>
        public void AddBar(int settingsIndex) {
            // defaults
            long height = 50000;
            long depth = 25000;
            List<string[]> attributes = (settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.Bars.Count ? Properties.Settings.Default.Bars[settingsIndex] : string.Empty).Split("|").Select(fn => fn.Split("=")).ToList();

            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Height")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Height")[1], out height);
            }
            if (attributes.Any(fn => fn.Length > 1 && fn[0] == "Depth")) {
                long.TryParse(attributes.First(fn => fn.Length > 1 && fn[0] == "Depth")[1], out depth);
            }

            // Placement reserves the bar height plus 200000, and Y is the bottom of that taller
            // span, while the bar's own Height stays the setting value.
            var newFitting = NextAvailableFittingXYWD(height + 200000); // add height of base
            FittingObj bar = new FittingObj(this) { FittingType = "Bar", X = newFitting.Item1, Y = newFitting.Item2, Height = height, Width = newFitting.Item3, Depth = depth };
            bar.BorderThickness = Math.Min(height / 4, Math.Min(bar.Width / 4, Math.Min(bar.Depth / 4, 5000)));
            foreach (string[] att in attributes) {
                if (att.Length == 2) {
                    doc.App.UpdateObjectValue(bar, att[0], att[1]);
                }
            }
            // An ArmDepth of 0, whether unset or set by a pair, becomes 200000.
            if (bar.ArmDepth == 0) { bar.ArmDepth = 200000; }

            bar.InitialiseDrawings();
            doc.App.AddExisting3D(bar);
            Fittings.Add(bar);

            doc.AddUndo(new DoingObj(doc) { doingAction = "Add Hanging Bar", targetObject = bar });
            ReSize();
            // select the added fitting
            DeSelectAll();
            SelectObject(bar);
        }

        /// <summary>
        /// Smallest X among fittings, their positions and the left edges of points of sale. Because
        /// it starts from 0, the result is never above 0; bays are not checked.
        /// </summary>
        public long GetLeftmost() {
            var minX = 0L;
            foreach (var fitting in Fittings) {
                if (fitting.X < minX) { minX = fitting.X; }
            }
            foreach (var position in Fittings.SelectMany(fn => fn.Positions)) {
                if (position.X < minX) { minX = position.X; }
            }
            if (PointsOfSale.Count > 0) {
                var temp = PointsOfSale.Min(fn => fn.encapsulate.X);
                if (temp < minX) { minX = temp; }
            }

            return minX;
        }

        /// <summary>
        /// Largest right edge among the last bay in Bays, all fittings, their positions and points
        /// of sale. Because it starts from 0, an empty planogram gives 0 and the result is never
        /// below 0. Only the last bay is checked, not every bay.
        /// </summary>
        public long GetRightmost() {
            var maxX = 0L;
            if (Bays.Count > 0) {
                var temp = Bays.Last().X + Bays.Last().Width;
                if (temp > maxX) { maxX = temp; }
            }
            foreach (var fitting in Fittings) {
                if (fitting.X + fitting.Width > maxX) { maxX = fitting.X + fitting.Width; }
            }
            foreach (var position in Fittings.SelectMany(fn => fn.Positions)) {
                if (position.X + position.Width > maxX) { maxX = position.X + position.Width; }

            }
            if (PointsOfSale.Count > 0) {
                var temp = PointsOfSale.Max(fn => fn.encapsulate.X2);
                if (temp > maxX) { maxX = temp; }
            }

            return maxX;
        }
    }
}
