/*
 * Moves a product position across its fitting by snapping it against the nearest neighbouring
 * positions or the fitting's edges. It also provides pegboard helpers and a comma-delimited export
 * record for the position. Snapping reads the fitting's positions and computes one target X or Z
 * value. It submits that value as a "Change Position" DoingObj through Planogram.Doc.AddAndDo,
 * with the old value in long1 and the target in long2, instead of writing the coordinate directly.
 * The pegboard code turns stored dimensions into scaled mesh coordinates and finds the hole row
 * nearest the peg. The export fills a fixed 167-field list from the position and its product and
 * joins it with commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, System.ComponentModel.INotifyPropertyChanged
    {
        #region Movement on Table

        /// <summary>
        /// Only the four listed snap names do anything; any other string falls through the switch
        /// and leaves the position unchanged. Each case submits at most one move, so one call
        /// shifts a single axis.
        /// </summary>
        public void SnapPositionOnTable(string snap)
        {

            switch (snap)
            {
                case "Snap Left":
                    {
                        // Left neighbours end at or before this X and overlap this position's Z
                        // span strictly, so items that only touch in Z don't count.
                        if ((from psn in Fitting.Positions
                             where psn.X2 <= X && psn.Z + psn.Depth > Z && psn.Z < Z + Depth
                             select psn).Any())
                        {
                            // The target is the largest right edge among them, so the position
                            // abuts the closest left neighbour. E.g. X 500 with neighbours ending
                            // at 300 and 450 moves to 450; if X already equals 450, nothing is
                            // submitted and the fitting edge is not tried.
                            if (X > (from psn in Fitting.Positions
                                     where psn.X2 <= X && psn.Z + psn.Depth > Z && psn.Z < Z + Depth
                                     select psn.X2).Max())
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = X, long2 = (from psn in Fitting.Positions where psn.X2 <= X && psn.Z + psn.Depth > Z && psn.Z < Z + Depth select psn.X2).Max(), targetObject = this, doingReference = "X" });
                                return;
                            }
                        }
                        else if (X > fitting.X)
                        {
                            // With no left neighbour in the Z band, the position moves to the
                            // fitting's left edge, but only when it sits to the right of it.
                            Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = X, long2 = fitting.X, targetObject = this, doingReference = "X" });
                            return;
                        }

                        break;
                    }

                case "Snap Right":
                    {
                        // Right neighbours start at or after this position's right edge X2 and
                        // share its Z band, tested as in Snap Left.
                        if ((from psn in Fitting.Positions
                             where psn.X >= X2 && psn.Z + psn.Depth > Z && psn.Z < Z + Depth
                             select psn).Any())
                        {
                            if (X2 < (from psn in Fitting.Positions
                                      where psn.X >= X2 && psn.Z + psn.Depth > Z && psn.Z < Z + Depth
                                      select psn.X).Min())
                            {
                                // The stored coordinate is the left edge, so the target is the
                                // nearest neighbour's X minus this Width. E.g. Width 200, X2 300
                                // and the nearest neighbour starting at 350 give X 150.
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = X, long2 = ((from psn in Fitting.Positions where psn.X >= X2 && psn.Z + psn.Depth > Z && psn.Z < Z + Depth select psn.X).Min() - Width), targetObject = this, doingReference = "X" });
                                return;
                            };
                        }
                        else if (X2 < fitting.X2)
                        {
                            // Without a right neighbour, the right edge is aligned with the
                            // fitting's X2 by the same subtract-Width step.
                            Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = X, long2 = (fitting.X2 - Width), targetObject = this, doingReference = "X" });
                            return;
                        }

                        break;
                    }

                case "Snap Front":
                    {
                        // Front snapping works on Z and tests overlap in X instead: candidates
                        // share part of the X span and start at or beyond this far edge, Z +
                        // Depth.
                        if ((from psn in fitting.Positions
                             where psn.X2 > X && psn.X < X2 && !(psn.Z < Z + Depth)
                             select psn).Any())
                        {
                            // The target puts the far edge on the nearest candidate's Z; e.g.
                            // Depth 100 and nearest candidate Z 400 give Z 300. If Z already
                            // equals that, nothing moves and later branches are not tried.
                            if (Z != ((from psn in fitting.Positions where psn.X2 > X && psn.X < X2 && !(psn.Z < Z + Depth) select psn.Z).Min() - Depth))
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = Z, long2 = ((from psn in fitting.Positions where psn.X2 > X && psn.X < X2 && !(psn.Z < Z + Depth) select psn.Z).Min() - Depth), targetObject = this, doingReference = "Z" });
                                return;
                            }
                        }
                        else if ((from psn in fitting.Positions where psn.Z + psn.Depth > Z + Depth select psn).Any())
                        {
                            if (Z != ((from psn in fitting.Positions select psn.Z + psn.Depth).Max() - Depth))
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = Z, long2 = ((from psn in fitting.Positions select psn.Z + psn.Depth).Max() - Depth), targetObject = this, doingReference = "Z" });
                                return;
                            }
                        }
                        else if (fitting.Z + fitting.Depth > Z + Depth)
                        {
                            // Last resort: align the far edge with the fitting's own Z + Depth
                            // when the fitting extends past it.
                            if (Z != (fitting.Z + fitting.Depth - Depth))
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = Z, long2 = (fitting.Z + fitting.Depth - Depth), targetObject = this, doingReference = "Z" });
                                return;
                            }
                        }

                        break;
                    }

                case "Snap Back":
                    {
                        // Back snapping mirrors Front: candidates overlap in X and end at or
                        // before this Z.
                        if ((from psn in fitting.Positions
                             where psn.X2 > X && psn.X < X2 && !(psn.Z + psn.Depth > Z)
                             select psn).Any())
                        {
                            // Z becomes the greatest Z + Depth among them, so this near edge
                            // touches the closest one.
                            if (Z != ((from psn in fitting.Positions where psn.X2 > X && psn.X < X2 && !(psn.Z + psn.Depth > Z) select psn.Z + psn.Depth).Max()))
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = Z, long2 = ((from psn in fitting.Positions where psn.X2 > X && psn.X < X2 && !(psn.Z + psn.Depth > Z) select psn.Z + psn.Depth).Max()), targetObject = this, doingReference = "Z" });
                                return;
                            }
                        }
                        else if ((from psn in fitting.Positions where psn.Z < Z select psn).Any())
                        {
                            if (Z != (from psn in fitting.Positions select psn.Z).Min())
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = Z, long2 = (from psn in fitting.Positions select psn.Z).Min(), targetObject = this, doingReference = "Z" });
                                return;
                            }
                        }
                        else if (fitting.Z < Z)
                        {
                            if (Z != fitting.Z)
                            {
                                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", long1 = Z, long2 = (fitting.Z), targetObject = this, doingReference = "Z" });
                            }
                        }

                        break;
                    }
            }
        }

        #endregion Movement on Table

        #region Moving Pegboard Hole and Hook

        /// <summary>
        /// Each proportional point is scaled by this position's size, offset by its location, and
        /// divided by 1000 for the scene. E.g. X 2000, Width 500 and proportion X 0.5 give 2.25.
        /// The mesh's Positions are replaced with a new collection, and the cast throws if the face
        /// geometry is not a MeshGeometry3D.
        /// </summary>
        public void UpdatePegDragFacePoints(ThreeDFaceObj face)
        {
            var pointCol = new Point3DCollection();

            foreach (var point in face.proportions)
            {
                pointCol.Add(new Point3D
                {
                    X = X / 1000d + point.X * Width / 1000,
                    Y = Y / 1000d + point.Y * Height / 1000,
                    Z = Z / 1000d + point.Z * Depth / 1000
                });
            }
            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = pointCol;
        }
        /// <summary>
        /// Finds the hole row nearest the peg by counting down from TopOfFitting minus yHoleOffset
        /// in steps of yHoleSeparation.
        /// </summary>
        public int PegboardHoleYIndex()
        {
            double peg = PegboardHoleY();
            double off = fitting.TopOfFitting - fitting.yHoleOffset - peg;
            // Math.Round uses banker's rounding here, so a peg exactly halfway between rows goes
            // to the even index; rem keeps the signed miss from that row.
            int down = (int)Math.Round(off / fitting.yHoleSeparation);
            double rem = off - down * fitting.yHoleSeparation;

            // Multi boards have a second row grid starting at y2HoleOffset, and the grid whose
            // nearest row is closer wins, with ties going to the first. E.g. top 1000, peg 870,
            // separation 25: offset 20 gives 4.4, index 4, miss 10; offset 10 gives 4.8, index 5,
            // miss -5, so 5 is returned.
            if (fitting.FittingType == "Pegboard Multi")
            {
                double off2 = fitting.TopOfFitting - fitting.y2HoleOffset - peg;
                double rem2 = off2 - Math.Round(off2 / fitting.yHoleSeparation) * fitting.yHoleSeparation;
                if (Math.Abs(rem2) < Math.Abs(rem))
                {
                    return (int)Math.Round(off2 / fitting.yHoleSeparation);
                }
                else
                {
                    return down;
                }
            }
            else
            {
                return down;
            }
        }
        #endregion

        #region PSA Alpha

        /// <summary>
        /// Fields that are never assigned stay empty strings, so the record always has all 167
        /// slots and their commas.
        /// </summary>
        public String PSAString()
        {
            List<String> psaStrings = Enumerable.Repeat(String.Empty, 167).ToList();

            psaStrings[000] = "Position";
            // Commas inside the UPC and ID are escaped with a backslash so they don't split the
            // field.
            psaStrings[001] = product.UPC.Replace(",", "\\,");
            psaStrings[002] = product.ID.Replace(",", "\\,");
            psaStrings[004] = SpannerFunctions.PSADimension(X);
            psaStrings[005] = SpannerFunctions.PSADimension(Width);
            psaStrings[006] = SpannerFunctions.PSADimension(Y);
            psaStrings[007] = SpannerFunctions.PSADimension(Height);
            psaStrings[008] = SpannerFunctions.PSADimension(Z);
            psaStrings[009] = SpannerFunctions.PSADimension(Depth);
            // MerchStyle values other than Tray, Case and Other, including null, write 0.
            switch (MerchStyle)
            {
                case "Tray": psaStrings[013] = "1"; break;
                case "Case": psaStrings[013] = "2"; break;
                case "Other": psaStrings[013] = "4"; break;
                default: psaStrings[013] = "0"; break;
            }
            psaStrings[014] = LinearFacings.ToString();
            psaStrings[015] = VerticalFacings.ToString();
            psaStrings[016] = RearFacings.ToString();
            // An orientation is written as its index in SpannerFunctions.OrientationsByPSA(), or 0
            // when the list lacks it; cap and side-cap orientations use the same lookup.
            psaStrings[029] = SpannerFunctions.OrientationsByPSA().Contains(orientation) ? SpannerFunctions.OrientationsByPSA().IndexOf(orientation).ToString() : "0";
            // Cap orientation and count are written only when cap facings exist; otherwise both
            // are forced to 0.
            if (capVerticalFacings > 0)
            {
                psaStrings[024] = SpannerFunctions.OrientationsByPSA().Contains(capOrientation) ? SpannerFunctions.OrientationsByPSA().IndexOf(capOrientation).ToString() : "0";
                psaStrings[021] = capVerticalFacings.ToString();
            }
            else
            {
                psaStrings[021] = "0";
                psaStrings[024] = "0";
            }
            psaStrings[017] = SideCapLinearFacings.ToString();
            psaStrings[020] = SpannerFunctions.OrientationsByPSA().Contains(sideCapOrientation) ? SpannerFunctions.OrientationsByPSA().IndexOf(sideCapOrientation).ToString() : "0";
            psaStrings[019] = sideCapToRight ? "0" : "1";
            // MaxStack is written only when it is positive; otherwise its field stays empty.
            if (MaxStack > 0)
            {
                psaStrings[061] = MaxStack.ToString();
            }
            // The two side-cap style flags are set as a pair, one 1 and the other 0, only when
            // side-cap facings exist; with none, both stay empty.
            if (sideCapLinearFacings > 0)
            {
                if (sideCapMerchStyle == "Unit")
                {
                    psaStrings[164] = "1";
                    psaStrings[155] = "0";
                }
                else
                {
                    psaStrings[164] = "0";
                    psaStrings[155] = "1";
                }
            }


            // This runs after every other assignment, so each listed index ends as -1 whatever was
            // written to it earlier.
            var eliminating = new List<int>() { 51, 52, 53, 54,
                                                58, 59, 60, 61, 62, 63,
                                                67, 68, 69, 70, 71, 72,
                                                76, 77};
            eliminating.ForEach(i => psaStrings[i] = "-1");

            return String.Join(",", psaStrings);
        }

        #endregion

        private long fxo(PositionObj psn)
        {
            return Math.Abs(fitting.X - psn.X) - Math.Abs(fitting.TopOfFitting - psn.Y - psn.Height);
        }
    }
}
