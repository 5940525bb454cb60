/*
 * Extends the planogram with extent queries, render preparation, collision detection and handlers
 * that finish drag operations. The extent methods scan bays, fittings, the positions held by
 * fittings and points of sale to find the lowest, highest and frontmost coordinates. Collision
 * testing runs in two stages. EncapsulatesClash collects every object whose bounding box overlaps
 * a given box. PhysicalObjectsClash(obj1, obj2) then refines each candidate, using level-box
 * overlap or, for objects with AngleDown or AngleRight, line intersection and enclosure tests in
 * side or plan view. The drop handlers read drag deltas from a DataObject, hide the drag rectangle
 * and pass the result to the document as DoingObj actions.
 */
using LiveChartsCore;
using Microsoft.VisualBasic;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices.JavaScript;
using System.Windows;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the lowest Y reached by fittings, their positions and points of sale; bays are
        /// not scanned. An empty planogram returns 0, and so does one where every object sits at Y
        /// 10 or higher.
        /// </summary>
        public long GetBottommost()
        {
            // Starting at 0 rather than a large value caps the result at 0. The Count and Any
            // guards below exist because Min throws on an empty sequence.
            long bottommost = 0;

            // Check if there are any Fittings
            if (Fittings.Count > 0)
            {
                // Find the minimum Y value for Fittings
                long minFittingsY = Fittings.Min(fn => fn.encapsulate.Y);
                if (minFittingsY < bottommost)
                {
                    bottommost = minFittingsY;
                }

                // Check if any Fitting has Positions
                if (Fittings.Any(fn => fn.Positions.Count > 0))
                {
                    // Find the minimum Y value for Positions within Fittings
                    long minPositionsY = Fittings.SelectMany(fn => fn.Positions).Min(fn => fn.encapsulate.Y);
                    // The Any check guarantees that the flattened position list is non-empty, so
                    // Min cannot throw even when some fittings hold no positions.
                    if (minPositionsY < bottommost)
                    {
                        bottommost = minPositionsY;
                    }
                }
            }

            // Check if there are any PointsOfSale
            if (PointsOfSale.Count > 0)
            {
                // Find the minimum Y value for PointsOfSale
                long minPointsOfSaleY = PointsOfSale.Min(fn => fn.encapsulate.Y);
                if (minPointsOfSaleY < bottommost)
                {
                    bottommost = minPointsOfSaleY;
                }
            }

            return bottommost;
        }
        /// <summary>
        /// Returns the highest point: bay Height, and the Y2 of fittings, their positions and
        /// points of sale. Starting at 0 keeps the result at 0 or above, so an empty planogram
        /// gives 0. Bays are measured by Height alone, matching the clash code, which treats a bay
        /// as spanning Y 0 to Height.
        /// </summary>
        public long GetTopmost()
        {
            long topmost = 0;

            // Check if there are any Bays
            if (Bays.Count > 0)
            {
                // Find the maximum Height value for Bays
                long maxBaysHeight = Bays.Max(fn => fn.Height);
                if (maxBaysHeight > topmost)
                {
                    topmost = maxBaysHeight;
                }
            }

            // Check if there are any Fittings
            if (Fittings.Count > 0)
            {
                // Find the maximum Y2 value for Fittings
                long maxFittingsY2 = Fittings.Max(fn => fn.encapsulate.Y2);
                if (maxFittingsY2 > topmost)
                {
                    topmost = maxFittingsY2;
                }

                // Check if any Fitting has Positions
                if (Fittings.Any(fn => fn.Positions.Count > 0))
                {
                    // Find the maximum Y2 value for Positions within Fittings
                    long maxPositionsY2 = Fittings.SelectMany(fn => fn.Positions).Max(fn => fn.encapsulate.Y2);
                    if (maxPositionsY2 > topmost)
                    {
                        topmost = maxPositionsY2;
                    }
                }
            }

            // Check if there are any PointsOfSale
            if (PointsOfSale.Count > 0)
            {
                // Find the maximum Y2 value for PointsOfSale
                long maxPointsOfSaleY2 = PointsOfSale.Max(fn => fn.encapsulate.Y2);
                if (maxPointsOfSaleY2 > topmost)
                {
                    topmost = maxPointsOfSaleY2;
                }
            }

            return topmost;
        }
        /// <summary>
        /// Returns the largest Z reach: bay Depth, FittingObj.FrontZ for each fitting and the Z2 of
        /// points of sale, never less than 0. No separate pass over positions is made here. For
        /// example, a bay of depth 600 and a fitting whose FrontZ is 650 give 650.
        /// </summary>
        public long GetFrontMost()
        {
            long frontmost = 0;

            // Check if there are any Bays
            if (Bays.Count > 0)
            {
                long maxBaysDepth = Bays.Max(fn => fn.Depth);
                if (maxBaysDepth > frontmost)
                {
                    frontmost = maxBaysDepth;
                }
            }

            // Check if there are any Fittings
            foreach (FittingObj fittingObj in Fittings)
            {
                // A foreach needs no Count guard, unlike Max, because an empty Fittings simply
                // skips the loop.
                long frontfitting2 = fittingObj.FrontZ();
                if (frontfitting2 > frontmost) { frontmost = frontfitting2; }
            }
            // Check if there are any PointsOfSale
            if (PointsOfSale.Count > 0)
            {
                // Find the maximum Z2 value for PointsOfSale
                long maxPointsOfSaleZ2 = PointsOfSale.Max(fn => fn.encapsulate.Z2);
                if (maxPointsOfSaleZ2 > frontmost)
                {
                    frontmost = maxPointsOfSaleZ2;
                }
            }

            return frontmost;
        }
        /// <summary>
        /// Writes one named field from a string value, and field names not listed are ignored.
        /// Numeric fields go through Convert.ToInt32. It throws FormatException on non-numeric text
        /// and OverflowException outside the int range, and it turns a null string into 0.
        /// </summary>
        public void UpdateSpanner1Value(string fieldName, string fieldValue)
        {
            switch (fieldName)
            {
                case "cluster":
                    cluster = fieldValue; break;
                case "noOfStores":
                    stores = Convert.ToInt32(fieldValue); break;
                case "planName":
                    name = fieldValue; break;
                case "region":
                    region = fieldValue; break;
                case "status":
                    // Only the exact string "0" maps to Existing; anything else, including an
                    // empty or null value, becomes Proposed.
                    if (fieldValue == "0")
                    {
                        status = "Existing";
                    }
                    else
                    {
                        status = "Proposed";
                    }
                    break;
                case "wtdDist":
                    weighted = Convert.ToInt32(fieldValue); break;
            } 
        }
        /// <summary>
        /// Calls Initialise3DDrawings on every bay, fitting, position and point of sale in turn,
        /// reporting progress to the main window on every tenth object. For example, with 25
        /// objects the bar is set to 0, 0.4 and 0.8, then reset to 0 when the loop ends.
        /// </summary>
        public void MakeMissing3D()
        {
            List<PhysicalObj> physicalObjs1 = PlanogramPhysicalObjects();
            // Held as a double so that loop / physCount is a floating-point division. With an
            // empty list the loop body never runs, so the zero count is never divided by.
            double physCount = physicalObjs1.Count;
            int loop = 0;
            foreach (PhysicalObj pos in physicalObjs1)
            {
                pos.Initialise3DDrawings();
                if (loop % 10 == 0) { doc.App.Main.UpdateProgressBar((double)loop / physCount); }
                loop++;
            }
            doc.App.Main.UpdateProgressBar(0);
        }

        /// <summary>
        /// The order is bays, fittings, every fitting's positions, then points of sale, so
        /// MakeMissing3D initialises objects in that order.
        /// </summary>
        public List<PhysicalObj> PlanogramPhysicalObjects()
        {
            // Make a list of all the plan obj objects that are in the init3d function and need dealing with in order to render
            List<PhysicalObj> result = [];
            result.AddRange(Bays);
            result.AddRange(Fittings);
            result.AddRange(Fittings.SelectMany(fn => fn.Positions));
            result.AddRange(PointsOfSale);
            return result;
        }
        /// <summary>
        /// Same as PlanogramPhysicalObjects but without positions.
        /// </summary>
        public List<PhysicalObj> PlanogramNonPositionPhysicalObjects()
        {
            // Make a list of all the plan obj objects that are in the init3d function and need dealing with in order to render
            List<PhysicalObj> result = [];
            result.AddRange(Bays);
            result.AddRange(Fittings);
            result.AddRange(PointsOfSale);
            return result;
        }
        /// <summary>
        /// Everything except bays, in the order fittings, positions, points of sale.
        /// </summary>
        public List<PhysicalObj> FittingsPositionsPoinsOfSale()
        {
            List<PhysicalObj> result = [];
            result.AddRange(Fittings);
            result.AddRange(Fittings.SelectMany(fn => fn.Positions));
            result.AddRange(PointsOfSale);
            return result;
        }
        /// <summary>
        /// Broad-phase search that returns every bay, fitting, position and point of sale whose
        /// bounds overlap the box from (x, y, z) to (x2, y2, z2). physicalObj itself is excluded by
        /// reference. The box need not be physicalObj's current one, so a proposed location can be
        /// tested. Edges that only touch do not count, except at the bay's rear face, where z2
        /// equal to -Thickness still matches. Results come grouped by kind, bays first.
        /// </summary>
        public List<PhysicalObj> EncapsulatesClash(PhysicalObj physicalObj, long x, long y, long z, long x2, long y2, long z2)
        {
            List<PhysicalObj> clashes = [];

            // Bays are tested in their own frame: Y from 0 to Height and Z from -Thickness to
            // Depth. Only the part below BaseHeight, or the part at negative Z, is solid. Example:
            // take a bay with Height 2000, Depth 500, BaseHeight 150 and Thickness 20. A box at y
            // 1000 to 1200, z 0 to 400 misses it, while the same box starting at z -10 matches.
            clashes.AddRange(from bay in Bays
                             where x < bay.X + bay.Width && x2 > bay.X &&
                             y < bay.Height && y2 > 0 &&
                             z < bay.Depth
                             && (y < bay.BaseHeight || z < 0) &&
                             z2 >= -bay.Thickness
                             && bay != physicalObj
                             select bay
                );
            // For fittings, positions and points of sale, the horizontal extent is X to X + Width,
            // while Y and Z come from encapsulate. The bay test above does not use encapsulate at
            // all.
            clashes.AddRange(from fn in Fittings
                             where fn.X < x2 && fn.X + fn.Width > x &&
                             fn.encapsulate.Y < y2 && fn.encapsulate.Y2 > y &&
                             fn.encapsulate.Z < z2 && fn.encapsulate.Z2 > z
                             && fn != physicalObj
                             select fn
                );
            // Positions are reached through their fitting, so a position is found only if its
            // fitting is in Fittings.
            clashes.AddRange((from fn in Fittings
                              from position in fn.Positions
                              where position.X < x2 && position.X + position.Width > x && position.encapsulate.Y < y2 && position.encapsulate.Y2 > y && position.encapsulate.Z < z2 && position.encapsulate.Z2 > z && position != physicalObj
                              select position
                              ));
            clashes.AddRange(from ps in PointsOfSale
                             where ps.X < x2 && ps.X + ps.Width > x &&
                             ps.encapsulate.Y < y2 && ps.encapsulate.Y2 > y &&
                             ps.encapsulate.Z < z2 && ps.encapsulate.Z2 > z
                    && ps != physicalObj
                             select ps
                );
            
            return clashes;
        }
        /// <summary>
        /// Tests physicalObj's own encapsulating box, so the object is compared against everything
        /// else at its current place.
        /// </summary>
        public List<PhysicalObj> EncapsulatesClash(PhysicalObj physicalObj)
        {
            long x = (physicalObj.encapsulate.X), y = (physicalObj.encapsulate.Y), z = (physicalObj.encapsulate.Z);
            long x2 = (physicalObj.encapsulate.X2), y2 = (physicalObj.encapsulate.Y2), z2 = (physicalObj.encapsulate.Z2);

            return EncapsulatesClash(physicalObj, x, y, z, x2, y2, z2);
        }
        /// <summary>
        /// The cheap box search narrows the field, then the detailed pairwise test filters those
        /// candidates, so only confirmed clashes are returned.
        /// </summary>
        public List<PhysicalObj> PhysicalObjectsClash(PhysicalObj physicalObj)
        {
            return EncapsulatesClash(physicalObj).
                    Where(obj => PhysicalObjectsClash(physicalObj, obj)).ToList();
        }
        /// <summary>
        /// Detailed test for one pair. It first rejects points of sale that do not obstruct and
        /// encapsulating boxes that are separated. It then picks a method based on which objects
        /// carry AngleDown or AngleRight. Level boxes use coordinate overlap, tilted-down objects
        /// are compared as side-view outlines, and turned-right objects are compared as plan-view
        /// outlines. The remaining mixes sample plan points against the side view.
        /// </summary>
        public Boolean PhysicalObjectsClash(PhysicalObj obj1, PhysicalObj obj2)
        {
            // Point Of Sale that doesn't have obstacles can ignore entire process
            if (obj1.typeIndex == 4 && !(((PointOfSaleObj)obj1).Obstructs))
            {
                // The cast in the condition requires every object with typeIndex 4 to be a
                // PointOfSaleObj. A point of sale whose Obstructs is false never clashes, whatever
                // the other object is.
                return false;
            }
            if (obj2.typeIndex == 4 && !(((PointOfSaleObj)obj2).Obstructs))
            {
                return false;
            }
            // First deal with most simple clashes using faster encapsulating boundries
            if (obj1.encapsulate.X >= obj2.encapsulate.X2)
            {
                // Six separation tests on the encapsulating boxes: if either box lies wholly on
                // one side of the other along any axis, there can be no clash. Because >= is used,
                // boxes sharing a face, such as X2 100 against X 100, do not clash.
                return false;
            }
            if (obj2.encapsulate.X >= obj1.encapsulate.X2)
            {
                return false;
            }
            if (obj1.encapsulate.Y >= obj2.encapsulate.Y2)
            {
                return false;
            }
            if (obj2.encapsulate.Y >= obj1.encapsulate.Y2)
            {
                return false;
            }
            if (obj1.encapsulate.Z >= obj2.encapsulate.Z2)
            {
                return false;
            }
            if (obj2.encapsulate.Z >= obj1.encapsulate.Z2)
            {
                return false;
            }
            // With all four angles zero, every object is an axis-aligned box, so interval overlap
            // on position and size decides.
            if (obj1.AngleDown == 0 && obj1.AngleRight == 0 && obj2.AngleDown == 0 && obj2.AngleRight == 0)
            {
                //obtain x first which is easy!
                if (obj1 is BayObj && obj2 is BayObj)
                {
                    // Two bays are compared on X overlap only; their heights and depths are not
                    // checked.
                    return (obj1.X < obj2.X + obj2.Width) && (obj2.X < obj1.X + obj1.Width);
                }
                if (obj1 is BayObj)
                {
                    // Uses the same bay volume as in EncapsulatesClash, a solid base below
                    // BaseHeight plus the negative-Z back, against obj2's X, Y, Z, Width, Height
                    // and Depth rather than its encapsulating box.
                    return (obj1.X < obj2.X + obj2.Width) && (obj2.X < obj1.X + obj1.Width) &&
                            (obj2.Y < obj1.Height) && (obj2.Y + obj2.Height > 0) &&
                            (obj2.Z + obj2.Depth > -((BayObj)obj1).Thickness) && (obj2.Z < obj1.Depth) &&
                            (obj2.Y < ((BayObj)obj1).BaseHeight || obj2.Z < 0);
                }
                if (obj2 is BayObj)
                {
                    // Mirror of the case above, with the bay as obj2.
                    return (obj2.X < obj1.X + obj1.Width) && (obj1.X < obj2.X + obj2.Width) &&
                            (obj1.Y < obj2.Height) && (obj1.Y + obj1.Height > 0) &&
                            (obj1.Z + obj1.Depth > -((BayObj)obj2).Thickness) && (obj1.Z < obj2.Depth) &&
                            (obj1.Y < ((BayObj)obj2).BaseHeight || obj1.Z < 0);
                }

                // General box overlap on position and size along all three axes.
                return (obj1.X < obj2.X + obj2.Width) &&
                        (obj2.X < obj1.X + obj1.Width) &&
                        (obj1.Y < obj2.Y + obj2.Height) &&
                        (obj2.Y < obj1.Y + obj1.Height) &&
                        (obj1.Z < obj2.Z + obj2.Depth) &&
                        (obj2.Z < obj1.Z + obj1.Depth);
            }
            // Normalises the order so that the angled object ends up in obj2 when the other
            // one is level. The branches below rely on obj1 being the level object.
            if ((obj1.AngleDown != 0 && obj2.AngleRight == 0) || (obj1.AngleRight != 0 && obj2.AngleDown == 0 && obj2.AngleRight == 0))
            {
                PhysicalObj temp = obj1;
                obj1 = obj2;
                obj2 = temp;
            }
            // With obj1 level and obj2 tilted down, X is rejected first, then Y using obj2's
            // encapsulate against obj1's Y to Y + Height, before the costlier side-view line
            // tests.
            if (obj1.AngleDown == 0 && obj1.AngleRight == 0 && obj2.AngleDown != 0 && obj2.AngleRight == 0)
            {
                if (obj2.X >= obj1.X + obj1.Width)
                {
                    return false;
                }
                if (obj1.X >= obj2.X + obj2.Width)
                {
                    return false;
                }
                // now do decline and getting closer upper
                if (obj2.encapsulate.Y >= obj1.Y + obj1.Height)
                {
                    return false;
                }
                // decline
                if (obj2.encapsulate.Y2 <= obj1.Y)
                {
                    return false;
                }
                // the propabilistic stuff that is left can be dealt with by flipping them sideways and viewing their side lines.
                // first initialise side tape line Intersects
                if (obj1 is BayObj)
                {
                    // Against a bay, an object wholly at or above BaseHeight and at Z 0 or more
                    // misses the solid parts. An object ending at or behind -Thickness lies wholly
                    // behind the back.
                    if (obj2.encapsulate.Y >= ((BayObj)obj1).BaseHeight && obj2.encapsulate.Z >= 0)
                    {
                        return false;
                    }
                    if (obj2.encapsulate.Z2 <= -((BayObj)obj1).Thickness)
                    {
                        return false;
                    }

                    // Any crossing between the bay's side outline and obj2's side outline is a
                    // clash. If none cross, one outline may still sit wholly inside the other,
                    // which the enclosure tests catch.
                    if (((BayObj)obj1).BaySideViewLines().
                            Any(f1 => obj2.SideViewLines().
                            Any(f2 => f2.Intersects(f1))))
                    {
                        return true;
                    }
                    // if no bay line intersections are there
                    if (((BayObj)obj1).SideViewEnclosedInBay(obj2) || obj2.SideViewEnclosed(obj1))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    // fitting 3d drawing postion get behind
                    if (obj2.encapsulate.Z >= obj1.encapsulate.Z2)
                    {
                        // For non-bay objects, separate Z ranges of the encapsulating boxes are
                        // rejected before the side outlines are compared.
                        return false;
                    }
                    // fitting 3d drawing postion get behind
                    if (obj2.encapsulate.Z2 <= obj1.encapsulate.Z)
                    {
                        return false;
                    }
                    // the propabilistic stuff that is left can be dealt with by flipping them sideways and viewing their side lines.
                    // first initialise side tape line Intersects
                    if (obj1.SideViewLines().
                            Any(f1 => obj2.SideViewLines().
                            Any(f2 => f2.Intersects(f1))))
                    {
                        return true;
                    }
                    // if no bay line intersections are there
                    return obj1.SideViewEnclosed(obj2) || obj2.SideViewEnclosed(obj1);
                }
            }
            // With obj1 level and obj2 turned right, only Y can be rejected cheaply here. After
            // that, the plan view, looking down, carries the test.
            if (obj1.AngleDown == 0 && obj1.AngleRight == 0 && obj2.AngleDown == 0 && obj2.AngleRight != 0)
            {
                // first we ignore fitting that are above the bay
                if (obj2.Y >= obj1.Y + obj1.Height)
                {
                    return false;
                }
                if (obj1.Y >= obj2.Y + obj2.Height)
                {
                    return false;
                }
                // the propabilistic stuff that is left can be dealt with by flipping them sideways and viewing their base plan lines.
                // first bay is going to be an odd ball
                if (obj1 is BayObj)
                {
                    // Below BaseHeight, obj2 can meet the bay's base, so the base outline is used;
                    // at or above it, only the bay's own plan lines apply.
                    if (obj2.Y < ((BayObj)obj1).BaseHeight)
                    {
                        if (((BayObj)obj1).BayPlanBaseLines().
                                Any(f1 => obj2.PlanViewLines().
                                Any(f2 => f2.Intersects(f1))))
                        {
                            return true;
                        }
                        // if no base line crossing confirm no inclusion
                        return ((BayObj)obj1).PlanViewEnclosedInBase(obj2) || obj2.PlanViewEnclosed(obj1);
                    }
                    else
                    {
                        // the lines across the bay now
                        if (((BayObj)obj1).BayPlanBayLines().
                                Any(f1 => obj2.PlanViewLines().
                                Any(f2 => f2.Intersects(f1))))
                        {
                            return true;
                        }
                        // if no bay line intersections are there
                        if (((BayObj)obj1).PlanViewEnclosedInBay(obj2) || obj2.PlanViewEnclosed(obj1))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
                else
                {
                    // first initialise side tape line Intersects
                    if (obj1.PlanViewLines().
                            Any(f1 => obj2.PlanViewLines().
                            Any(f2 => f2.Intersects(f1))))
                    {
                        return true;
                    }
                    // if no bay line intersections are there
                    return obj1.PlanViewEnclosed(obj2) || obj2.PlanViewEnclosed(obj1);
                }
            }
            // both nicely at angles
            if (obj1.AngleDown != 0 && obj2.AngleDown != 0)
            {
                // When both objects are tilted down, the tilt shows in side view, so the side
                // outlines are intersected and then checked for enclosure in both directions.
                if (obj1.SideViewLines().
                        Any(f1 => obj2.SideViewLines().
                        Any(f2 => f2.Intersects(f1))))
                {
                    return true;
                }
                // if no bay line intersections are there
                return obj1.SideViewEnclosed(obj2) || obj2.SideViewEnclosed(obj1);
            }
            // When both objects are turned right, the same approach is used in plan view.
            if (obj1.AngleRight != 0 && obj2.AngleRight != 0)
            {
                if (obj1.PlanViewLines().
                        Any(f1 => obj2.PlanViewLines().
                        Any(f2 => f2.Intersects(f1))))
                {
                    return true;
                }
                // if no bay line intersections are there
                return obj1.PlanViewEnclosed(obj2) || obj2.PlanViewEnclosed(obj1);
            }
            // now we are getting trickier
            // we have more perculiar cases where we still segregate objects to have angled first
            // in this case we will have a angled horizantal one hence that is first
            if (obj2.AngleDown != 0)
            {
                // swap them
                PhysicalObj temp = obj1;
                obj1 = obj2;
                obj2 = temp;
            }

            // this just checks points of lines. Angles might cross at middle which is not desired but allow it to slow my program down
            foreach (Point pnt in obj2.PlanViewLines().SelectMany(fn => fn.LinePoints()).Distinct())
            {
                // Each distinct corner of obj2's plan outline that falls inside obj1's plan
                // outline is tested further. Distinct avoids repeating a corner shared by two
                // adjacent lines.
                if (obj1.PlanPointEnclosed(pnt))
                {
                    // The plan point's Y, negated, becomes the horizontal coordinate of a vertical
                    // segment spanning obj2's height in side view; meeting any of obj1's side
                    // lines counts as a clash. Example: a point with Y 200 and obj2 at Y 50,
                    // Height 300 gives a segment at x -200 running from 50 to 350.
                    LineObj verticalSideLine = new LineObj() { x1 = -pnt.Y, x2 = -pnt.Y, y1 = obj2.Y, y2 = obj2.Y + obj2.Height };
                    // if within it might indeed be within but subject to side view test
                    if (obj1.SideViewLines().Any(fn => fn.Intersects(verticalSideLine)))
                    {
                        return true;
                    }
                }
            }
            // No sampled corner passed both tests, so the pair is treated as not clashing.
            return false;
        }
        /// <summary>
        /// Finishes dragging a fitting: it hides the drag rectangle and removes any moving block.
        /// Then, when the drop is flagged ValidDrop and exactly one fitting is selected, it turns
        /// the drag distance into one document action.
        /// </summary>
        public void DropFitting(DataObject dataObject)
        {
            doc.App.DragRectangleVisibility = "Collapsed";

            if (movingBlockInserted)
            {
                RemoveMovingBlock();
            }
            object pointOfSaleAccepted = dataObject.GetData("ValidDrop");
            // ValidDrop must be a boxed bool equal to true; a missing or non-bool value leaves the
            // fitting where it is.
            if (pointOfSaleAccepted != null && pointOfSaleAccepted is bool && (bool)pointOfSaleAccepted == true && SelectedObject.Count == 1 && SelectedObject[0] is FittingObj)
            {
                object deltaSpannerX = dataObject.GetData("DeltaSpannerX");
                object deltaSpannerY = dataObject.GetData("DeltaSpannerY");
                FittingObj moveFitting = SelectedObject[0] as FittingObj;
                if (deltaSpannerX != null && deltaSpannerY != null && deltaSpannerX is double && deltaSpannerY is double)
                {
                    // Casting truncates toward zero, so a drag of 7.9 moves by 7 and a drag of
                    // -7.9 moves by -7.
                    long deltaX = (long)((double)deltaSpannerX);
                    long deltaY = (long)((double)deltaSpannerY);
                    if (moveFitting.FittingType=="Pallet")
                    {
                        // Pallets ignore the vertical drag and are placed at Y 0, because deltaY
                        // becomes minus the current Y; for example, Y 300 gives -300.
                        deltaY = 0-moveFitting.Y;
                    }
                    // If one axis changed, a single-coordinate Change Position is created with old
                    // and new values. If both changed, Move Fitting is created. If neither
                    // changed, no action is created.
                    if (deltaX == 0 && deltaY != 0)
                    {
                        DoingObj doingObj = new DoingObj(doc)
                        {
                            doingAction = "Change Position",
                            doingReference = "Y",
                            targetObject = moveFitting,
                            long1 = moveFitting.Y,
                            long2 = moveFitting.Y + deltaY
                        };
                        doc.AddAndDo(doingObj);
                    }
                    else if (deltaY == 0L && deltaX != 0L)
                    {
                        DoingObj doingObj = new DoingObj(doc)
                        {
                            doingAction = "Change Position",
                            doingReference = "X",
                            targetObject = moveFitting,
                            long1 = moveFitting.X,
                            long2 = moveFitting.X + deltaX
                        };
                        doc.AddAndDo(doingObj);
                    }
                    else if (deltaY != 0L && deltaX != 0)
                    {
                        // referenceObject1 to referenceObject4 carry the old X, old Y, new X and
                        // new Y, in that order.
                        DoingObj doingObj = new DoingObj(doc)
                        {
                            doingAction = "Move Fitting",
                            targetObject = moveFitting,
                            referenceObject1 = moveFitting.X,
                            referenceObject2 = moveFitting.Y,
                            referenceObject3 = moveFitting.X + deltaX,
                            referenceObject4 = moveFitting.Y + deltaY
                        };
                        doc.AddAndDo(doingObj);
                    }
                }
            }
        }
        /// <summary>
        /// Resizes the selected point of sale from a drag. The Resizing data is a space-separated
        /// list of edges. Each edge is a dimension name, a sign and a drag axis, optionally
        /// followed by / or * and a trig factor of the angles, such as "Width+Horizontal" or
        /// "Depth-Vertical/CosDown". Each edge becomes a signed change, applied only if no
        /// dimension would reach zero or below.
        /// </summary>
        public void DropPointOfSaleReSize(DataObject dataObject)
        {
            doc.App.DragRectangleVisibility = "Collapsed";
            object resizeEdge = dataObject.GetData("Resizing");
            object deltaSpannerY = dataObject.GetData("Move Vertical");
            object deltaSpannerX = dataObject.GetData("Move Horizontal");
            if (resizeEdge is string && deltaSpannerY is double && deltaSpannerX is double && SelectedObject.Count > 0 && SelectedObject[0].typeIndex == 4)
            {
                string resizingEdge = (string)resizeEdge;
                double spannerX = (double)deltaSpannerX;
                double spannerY = (double)deltaSpannerY;
                PointOfSaleObj moveProduct = (SelectedObject[0] as PointOfSaleObj);
                string[] resizeEdges = resizingEdge.Split(" ");
                // clippedEdges and clippedValues are filled in step, index for index, with one
                // entry per edge that splits into two parts.
                List<string> clippedEdges = new List<string>();
                List<long> clippedValues = new List<long>();
                bool validSize = true;
                foreach (string edge in resizeEdges)
                {
                    string[] clip;
                    long sign;
                    // An edge containing '+' keeps the drag's sign; any other edge is split on '-'
                    // and the drag is negated. An edge with neither sign yields one part and is
                    // skipped.
                    if (edge.Contains('+'))
                    {
                        clip = edge.Split("+");
                        sign = 1;

                    }
                    else
                    {
                        clip = edge.Split("-");
                        sign = -1;
                    }
                    if (clip.Length > 1)
                    {
                        clippedEdges.Add(clip[0]);
                        if (clip[1].Contains('/') || clip[1].Contains('*'))
                        {
                            // The scaled case uses the horizontal drag only if the axis text
                            // contains Horizontal, otherwise the vertical one.
                            double spanner = clip[1].Contains("Horizontal") ? spannerX : spannerY;
                            double ends = 0;
                            bool dvOrMultiple = true;
                            string[] factor;
                            if (clip[1].Contains('/'))
                            {
                                factor = clip[1].Split("/");
                            }
                            else
                            {
                                factor = clip[1].Split("*");
                                dvOrMultiple = false;
                            }
                            switch (factor[1])
                            {
                                case "CosDown":
                                    ends = moveProduct.cosAngleDown; break;
                                case "CosRight":
                                    ends = moveProduct.cosAngleRight; break;
                                case "SinDown":
                                    ends = moveProduct.sinAngleDown; break;
                                case "SinRight":
                                    ends = moveProduct.sinAngleRight; break;
                                case "TanDown":
                                    ends = (moveProduct.sinAngleDown) / (moveProduct.cosAngleDown); break;
                                case "TanRight":
                                    ends = (moveProduct.sinAngleRight) / (moveProduct.cosAngleRight); break;
                            }

                            // For example, a vertical drag of 10 with "/CosDown" at a cosine of
                            // 0.5 gives 20, multiplied by the sign. The '*' branch applies the sign
                            // too. An unknown factor name leaves ends at 0, so division gives
                            // infinity and Convert.ToInt64 throws.
                            long val = dvOrMultiple ? sign * (Convert.ToInt64(spanner / ends)) : sign * Convert.ToInt64(spanner * ends);
                            clippedValues.Add(val);
                        }
                        else
                        {
                            // Unscaled edges convert the drag with Convert.ToInt64, which rounds
                            // to the nearest whole number with ties to even: 12.6 becomes 13 and
                            // 12.5 becomes 12.
                            if (clip[1] == "Horizontal")
                            {
                                clippedValues.Add(sign * Convert.ToInt64(spannerX));
                            }
                            else
                            {
                                clippedValues.Add(sign * Convert.ToInt64(spannerY));
                            }
                        }
                        // Each value must stay greater than minus the current size so that the new
                        // size stays positive; with Height 100, -99 passes and -100 fails. A
                        // failure marks the whole resize invalid, and continue moves on to the
                        // next edge.
                        switch (clip[0])
                        {
                            case "Height":
                                if (clippedValues.Last() > -moveProduct.Height)
                                {
                                    continue;
                                }
                                else
                                {
                                    validSize = false;
                                    continue;
                                }
                            case "Width":
                                if (clippedValues.Last() > -moveProduct.Width)
                                {
                                    continue;
                                }
                                else
                                {
                                    validSize = false;
                                    continue;
                                }
                            case "Depth":
                                if (clippedValues.Last() > -moveProduct.Depth)
                                {
                                    continue;
                                }
                                else
                                {
                                    validSize = false;
                                    continue;
                                }
                        }
                    }
                }

                if (clippedValues.Count == clippedEdges.Count)
                {
                    if (clippedValues.Count == 1)
                    {
                        // A single edge records the old and new size in one Change Dimension
                        // action, and validSize is recomputed here for that edge alone.
                        long original = 0;
                        switch (clippedEdges[0])
                        {
                            case "Height":
                                original = moveProduct.Height;
                                validSize = clippedValues[0] > -moveProduct.Height;
                                break;
                            case "Width":
                                original = moveProduct.Width;
                                validSize = clippedValues[0] > -moveProduct.Width;
                                break;
                            case "Depth":
                                original = moveProduct.Depth;
                                validSize = clippedValues[0] > -moveProduct.Depth;
                                break;
                        }
                        if (validSize)
                        {
                            DoingObj doingObj = new DoingObj(doc)
                            {
                                doingAction = "Change Dimension",
                                doingReference = clippedEdges[0],
                                targetObject = moveProduct,
                                long1 = original,
                                long2 = original + clippedValues[0]
                            };
                            // The action is run through DoingDo(false) and then registered with
                            // AddUndo, rather than through AddAndDo as the move handlers do.
                            doingObj.DoingDo(false);
                            doc.AddUndo(doingObj);
                        }
                    }
                    else
                    {
                        if (validSize)
                        {
                            // Several edges go into one Change Dimensions action. Its
                            // referenceObject1 is the list of changes, matched by position to the
                            // names joined with " & " in doingReference.
                            DoingObj doingObj = new DoingObj(doc)
                            {
                                doingAction = "Change Dimensions",
                                doingReference = String.Join(" & ", clippedEdges),
                                targetObject = moveProduct,
                                referenceObject1 = clippedValues
                            };
                            doingObj.DoingDo(false);
                            doc.AddUndo(doingObj);
                        }
                    }
                    if (!validSize)
                    {
                        // If any edge is invalid, nothing is applied and FormatPointOfSaleResize
                        // is called instead.
                        FormatPointOfSaleResize();
                    }
                }
            }
        }

        /// <summary>
        /// Finishes moving the selected point of sale by a rounded drag distance. Unlike
        /// DropFitting, the action stores the X and Y deltas themselves in long1 and long2, not old
        /// and new coordinates, and no ValidDrop flag is consulted.
        /// </summary>
        public void DropPointOfSaleMove(DataObject dataObject)
        {
            if (doc.App.DragRectangleVisibility != "Collapsed")
            {
                doc.App.DragRectangleVisibility = "Collapsed";
            }
            if (movingBlockInserted)
            {
                RemoveMovingBlock();
            }
            object deltaSpannerX = dataObject.GetData("DeltaSpannerX");
            object deltaSpannerY = dataObject.GetData("DeltaSpannerY");
            // Only the first selected object is moved, and it must have typeIndex 4.
            if (deltaSpannerX != null && deltaSpannerY != null && deltaSpannerX is double && deltaSpannerY is double && SelectedObject.Count > 0 && SelectedObject[0].typeIndex == 4)
            {
                // Math.Round rounds ties to even by default, so 2.5 gives 2 and 3.5 gives 4. A
                // drag that rounds to zero on both axes creates no action.
                long spannerX = Convert.ToInt64(Math.Round((double)deltaSpannerX));
                long spannerY = Convert.ToInt64(Math.Round((double)deltaSpannerY));
                if (spannerX != 0 || spannerY != 0)
                {
                    DoingObj doingObj = new DoingObj(doc)
                    {
                        doingAction = "Move Point_of_Sale",
                        targetObject = SelectedObject[0],
                        long1 = spannerX,
                        long2 = spannerY
                    };
                    doc.AddAndDo(doingObj);
                }
            }
        }

    }
}
