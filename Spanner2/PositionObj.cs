/*
 * Works out merchandising style, squeeze and size for a position holding a product on a fitting.
 * Each position has three facing slots: main facings, caps and side caps. Each slot has its own
 * style string ("Unit", "Tray", "Case" or "Other"), orientation code and squeeze factor, and
 * squeeze applies only to "Unit". MaxSqueeze finds how far the orientation's product dimension may
 * shrink without going under the fitting's MinimumFacingWidth; the fraction helpers and the
 * squeeze property setters turn that into a clamped factor and refresh the front-on drawings.
 * FacingHeight and FacingWidth map orientation and style to dimensions, which CalcWidth,
 * CalcHeight and the pallet methods combine with facing counts, separations and nesting.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged, defaulting the name to the calling member; the ?. skips the call
        /// when nobody has subscribed.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Lets code outside this class raise PropertyChanged, since NotifyPropertyChanged is
        /// private; nothing checks that the name matches a real property.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// Writes the chosen style field directly, skipping the dimension check, undo entry,
        /// redraw, re-merchandising and PropertyChanged that SetMerchStyle and the properties add.
        /// Any other selector, null included, falls to the default branch and sets the main
        /// merchStyle.
        /// </summary>
        public void ForceMerchStyle(string newValue, string whichMerchStyle)
        {
            switch (whichMerchStyle)
            {
                case "MerchStyle":
                    merchStyle = newValue;
                    break;
                case "CapMerchStyle":
                    capMerchStyle = newValue;
                    break;
                case "SideCapMerchStyle":
                    sideCapMerchStyle = newValue;
                    break;
                default:
                    merchStyle = newValue;
                    break;
            }
        }

        /// <summary>
        /// Changes one of the three style fields along with its side effects. The change applies
        /// only when NewStyleHasDimensions accepts the new value and it differs from
        /// ExistingMerchStyle for that slot. Otherwise nothing is written, no undo is recorded and
        /// nothing is redrawn, but the selection check at the end still runs.
        /// </summary>
        public void SetMerchStyle(string newValue, bool addUndo, string whichMerchStyle)
        {

            // Taken before any redraw or re-merchandising, so the last step can tell whether this
            // object dropped out of the selection during the update. A null Planogram counts as
            // not selected.
            bool wasSelected = Planogram != null && Planogram.SelectedObjects.Contains(this);

            if (NewStyleHasDimensions(newValue) && newValue != ExistingMerchStyle(whichMerchStyle))
            {
                if (addUndo)
                {
                    // The undo entry is built before the field is assigned, so when
                    // MerchandisingStyleDoing runs the old style is still in the field alongside
                    // newValue.
                    Planogram.Doc.AddUndo(MerchandisingStyleDoing(newValue, whichMerchStyle));
                }

                // Unlike ForceMerchStyle there is no default branch here, so an unrecognised
                // selector assigns no field.
                switch (whichMerchStyle)
                {
                    case "MerchStyle":
                        merchStyle = newValue;
                        break;
                    case "CapMerchStyle":
                        capMerchStyle = newValue;
                        break;
                    case "SideCapMerchStyle":
                        sideCapMerchStyle = newValue;
                        break;
                }

                // Brushes, face points and every drawing's image are refreshed from the new style
                // first; fitting.Merchandise(true) is called last, after all drawings have been
                // updated.
                UpdateFaceBrushes();
                UpdateFacePoints();
                foreach (FrontOnDrawingObj d in NonNullDrawings)
                {
                    d.UpdateImage();
                }
                fitting.Merchandise(true);
            }

            // If the object was selected at the start and the update left it unselected, it is
            // selected again, so a style change keeps the selection.
            if (wasSelected && !Planogram.SelectedObjects.Contains(this))
            {
                Planogram.SelectObject(this);
            }
        }

        /// <summary>
        /// The setter always asks for an undo entry and raises PropertyChanged for "CapMerchStyle",
        /// even when SetMerchStyle rejects the value and the old style stays.
        /// </summary>
        public string CapMerchStyle
        {
            get { return capMerchStyle; }
            set
            {
                SetMerchStyle(value, true, "CapMerchStyle");
                NotifyPropertyChanged("CapMerchStyle");
            }
        }

        /// <summary>
        /// As with CapMerchStyle, the undo request and PropertyChanged happen whether or not
        /// SetMerchStyle accepts the value.
        /// </summary>
        public string SideCapMerchStyle
        {
            get { return sideCapMerchStyle; }
            set
            {
                SetMerchStyle(value, true, "SideCapMerchStyle");
                NotifyPropertyChanged("SideCapMerchStyle");
            }
        }

        /// <summary>
        /// Returns the smallest factor the squeeze setters accept for a facing type: 0 means main
        /// facings, 1 means caps, and any other value means side caps. A non-"Unit" style returns
        /// 1, meaning no squeeze. Otherwise the orientation picks the product dimension, and the
        /// result is 1 - MaxSqueeze / that dimension. Example: orientation 4, product.Width 100 and
        /// MaxSqueeze 20 give 0.8. For positive dimensions it equals MaxSqueezeFaction.
        /// </summary>
        public double MinSqueezeTo(int facingType)
        {
            //clearly squeeze should only happen in unit mode, so the facing type of the product is what matters

            int thisOrientation;

            if (facingType == 0)   //linear        
            {
                if (merchStyle == "Unit")
                {
                    thisOrientation = orientation;
                }
                else
                {
                    return 1f;
                }
            }
            else if (facingType == 1)  //caps
            {
                if (capMerchStyle == "Unit")
                {
                    thisOrientation = capOrientation;
                }
                else
                {
                    return 1f;
                }
            }
            else   //sideCap
            {
                if (sideCapMerchStyle == "Unit")
                {
                    thisOrientation = sideCapOrientation;
                }
                else
                {
                    return 1f;
                }
            }

            // The same three orientation groups appear in MaxSqueezeFaction and MaxSqueeze. A code
            // moved in one list must move in all three, or this divisor would not match the
            // dimension MaxSqueeze measured.
            switch (thisOrientation)
            {
                //width orientations
                case 4:
                case 6:
                case 12:
                case 14:
                case 16:
                case 18:
                case 24:
                case 26:
                    return 1d - (double)MaxSqueeze(facingType) / product.Width;

                //height orientations  
                case 5:
                case 7:
                case 9:
                case 11:
                case 21:
                case 23:
                case 25:
                case 27:
                    return 1d - (double)MaxSqueeze(facingType) / product.Height;

                default:
                    // Every orientation not in the two lists above, 0 included, divides by
                    // product.Depth.
                    return 1d - (double)MaxSqueeze(facingType) / product.Depth;

            }

        }

        /// <summary>
        /// Returns the smallest squeeze factor allowed by the fitting's minimum facing width. If
        /// that minimum is at least the product dimension, it returns 1. Example: Width 100,
        /// SqueezeWidth 30, MinimumFacingWidth 80 gives 80 &gt;= 70, so 0.8. With
        /// MinimumFacingWidth 50 it gives 1 - 0.3 = 0.7.
        /// </summary>
        public double MaxSqueezeFaction(int facingType)
        {
            //units should never squeeze to less than the minimumFacingWidth in a fitting
            int thisOrientation;

            if (facingType == 0)   //linear        
            {
                if (merchStyle == "Unit")
                {
                    thisOrientation = orientation;
                }
                else
                {
                    return 1f;
                }
            }
            else if (facingType == 1)  //caps
            {
                if (capMerchStyle == "Unit")
                {
                    thisOrientation = capOrientation;
                }
                else
                {
                    return 1f;
                }
            }
            else   //sideCaps
            {
                if (sideCapMerchStyle == "Unit")
                {
                    thisOrientation = sideCapOrientation;
                }
                else
                {
                    return 1f;
                }
            }

            // Each group has the same three tiers as MaxSqueeze, so the result is 1 - MaxSqueeze /
            // dimension worked out as a ratio directly.
            switch (thisOrientation)
            {
                //width orientations
                case 4:
                case 6:
                case 12:
                case 14:
                case 16:
                case 18:
                case 24:
                case 26:
                    if (fitting.MinimumFacingWidth >= product.Width)
                    {
                        return 1f;
                    }
                    if (fitting.MinimumFacingWidth >= product.Width - product.SqueezeWidth && product.Width > 0)
                    {
                        return (double)fitting.MinimumFacingWidth / product.Width;  //this is the fraction of the existing width that we could squeeze this facing to
                    }
                    return 1d - ((double)product.SqueezeWidth / product.Width);

                //height orientations  
                case 5:
                case 7:
                case 9:
                case 11:
                case 21:
                case 23:
                case 25:
                case 27:
                    if (fitting.MinimumFacingWidth >= product.Height)
                    {
                        return 1f;
                    }
                    // Height example: Height 60, SqueezeHeight 10 and MinimumFacingWidth 55 give
                    // 55 >= 50, so 55 / 60 ≈ 0.917. With MinimumFacingWidth 40 the result is 1 -
                    // 10 / 60 ≈ 0.833.
                    if (fitting.MinimumFacingWidth >= product.Height - product.SqueezeHeight)
                    {
                        return (double)fitting.MinimumFacingWidth / product.Height;  //this is the fraction of the existing width that we could squeeze this facing to
                    }
                    return 1d - ((double)product.SqueezeHeight / product.Height);

                default:
                    if (fitting.MinimumFacingWidth >= product.Depth)
                    {
                        return 1f;
                    }
                    if (fitting.MinimumFacingWidth >= product.Depth - product.SqueezeDepth)
                    {
                        return (double)fitting.MinimumFacingWidth / product.Depth;  //this is the fraction of the existing width that we could squeeze this facing to
                    }
                    return 1d - ((double)product.SqueezeDepth / product.Depth);

            }
        }

        /// <summary>
        /// Returns how many product units one facing of the type may shrink. Non-"Unit" styles
        /// return 0. For the orientation's dimension D, allowance S and fitting minimum M: M &gt;=
        /// D gives 0, M &gt;= D - S gives D - M, and anything else gives S. Example: D 100, S 30, M
        /// 80 gives 20; M 50 gives 30; M 120 gives 0.
        /// </summary>
        public long MaxSqueeze(int facingType)
        {

            int thisOrientation;

            if (facingType == 0)   //linear
            {
                if (merchStyle == "Unit")
                {
                    thisOrientation = orientation;
                }
                else  //squeeze never applies to tray/case
                {
                    return 0;
                }
            }
            else if (facingType == 1) //caps
            {
                if (capMerchStyle == "Unit")
                {
                    thisOrientation = capOrientation;
                }
                else  //squeeze never applies to tray/case
                {
                    return 0;
                }
            }
            else  //sCaps
            {
                if (sideCapMerchStyle == "Unit")
                {
                    thisOrientation = sideCapOrientation;
                }
                else  //squeeze never applies to tray/case
                {
                    return 0;
                }
            }

            switch (thisOrientation)
            {
                //width orientations
                case 4:
                case 6:
                case 12:
                case 14:
                case 16:
                case 18:
                case 24:
                case 26:
                    if (fitting.MinimumFacingWidth >= product.Width)
                    {
                        return 0;
                    }
                    if (fitting.MinimumFacingWidth >= product.Width - product.SqueezeWidth)
                    {
                        // In this tier D - M is no larger than S, so the shrink stops exactly at
                        // the fitting minimum instead of using the full allowance.
                        return product.Width - fitting.MinimumFacingWidth;
                    }
                    return product.SqueezeWidth;
                //height orientations  
                case 5:
                case 7:
                case 9:
                case 11:
                case 21:
                case 23:
                case 25:
                case 27:
                    if (fitting.MinimumFacingWidth >= product.Height)
                    {
                        return 0;
                    }
                    if (fitting.MinimumFacingWidth >= product.Height - product.SqueezeHeight)
                    {
                        return product.Height - fitting.MinimumFacingWidth;
                    }
                    return product.SqueezeHeight;

                default:
                    if (fitting.MinimumFacingWidth >= product.Depth)
                    {
                        return 0;
                    }
                    if (fitting.MinimumFacingWidth >= product.Depth - product.SqueezeDepth)
                    {
                        return product.Depth - fitting.MinimumFacingWidth;
                    }
                    return product.SqueezeDepth;
            }

        }

        /// <summary>
        /// Gives the squeeze available over main facings and side caps as a fraction of their
        /// combined width; caps play no part. Returns 0 when both counts are below one. Example: 4
        /// facings of width 100, MaxSqueeze(0) 20 and no side caps give 80 / 400 = 0.2.
        /// </summary>
        public double MaxSqueezeFraction()
        {

            if (linearFacings < 1 && sideCapLinearFacings < 1)
            {
                return 0f;
            }

            // The denominator uses FacingWidth, not SqueezedFacingWidth, for both facing types.
            return (double)TotalPossibleSqueeze() / (FacingWidth((int)FacingTypes.Facing) * linearFacings + FacingWidth((int)FacingTypes.SideCap) * sideCapLinearFacings);

        }

        /// <summary>
        /// Multiplies MaxSqueeze by the facing count for main facings and side caps and adds the
        /// two. Example: 3 facings at 20 plus 2 side caps at 15 give 90. With no side caps only the
        /// first term is computed.
        /// </summary>
        public long TotalPossibleSqueeze()
        {
            if (sideCapLinearFacings == 0)
            {
                return linearFacings * MaxSqueeze(0);
            }
            else
            {
                return linearFacings * MaxSqueeze(0) + sideCapLinearFacings * MaxSqueeze(2);
            }

        }

        /// <summary>
        /// Sets main facings, and side caps when any exist, to the lowest factor allowed. It goes
        /// through the property setters so the drawings are refreshed. Caps are not touched.
        /// </summary>
        public void SqueezeToMax()
        {
            SqueezeFacing = MaxSqueezeFaction(0);
            if (sideCapLinearFacings > 0)
            {
                SqueezeSideCap = MaxSqueezeFaction(2);
            }
        }

        /// <summary>
        /// Moves between no squeeze and full squeeze: fraction 0 gives 1 and fraction 1 gives the
        /// MaxSqueezeFaction value. Example: a floor of 0.8 and fraction 0.5 give 1 - 0.5 * 0.2 =
        /// 0.9. Results outside that range are pulled back by the setters: below the floor up to
        /// MinSqueezeTo, above 1 down to 1.
        /// </summary>
        public void SqueezeFractionOfMax(double fraction)
        {
            SqueezeFacing = 1 - (fraction * (1 - MaxSqueezeFaction(0)));
            if (sideCapLinearFacings > 0)
            {
                SqueezeSideCap = 1 - (fraction * (1f - MaxSqueezeFaction(2)));
            }
        }

        /// <summary>
        /// Returns the stored factor for index 0, 1 or 2 without checking the style. Any other
        /// index returns 1.
        /// </summary>
        public double FacingTypeSqueeze(int facingTypeIndex)
        {
            //only increments on Unit facings have been squeezed
            switch (facingTypeIndex)
            {
                case 0:
                    return squeezeFacing;
                case 1:
                    return squeezeCap;
                case 2:
                    return squeezeSideCap;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Writes the field directly, so there is no clamp to MinSqueezeTo and no drawing refresh;
        /// the only bound is a floor of 1 - MaxSqueezeFraction(). Example: MaxSqueezeFraction 0.2
        /// and val 0.7 store 0.8, while val 0.9 is stored unchanged.
        /// </summary>
        public void SetSqueezeFacingTo(double val)
        {
            squeezeFacing = Math.Max(1f - MaxSqueezeFraction(), val);
        }

        /// <summary>
        /// Factor applied to main-facing width. The setter has three outcomes, each followed by
        /// refreshing width and x of every drawing with facingType 0. An in-range "Unit" value that
        /// differs from the stored one is kept. A "Unit" value below MinSqueezeTo(0) is raised to
        /// it. Any value for a non-"Unit" style, or above 1, resets to 1. A "Unit" value equal to
        /// the stored one and not above 1 changes nothing.
        /// </summary>
        public double SqueezeFacing
        {
            get { return squeezeFacing; }
            set
            {

                if (merchStyle == "Unit" && value >= MinSqueezeTo(0) && value <= 1f && squeezeFacing != value)
                {
                    squeezeFacing = value;
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 0))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
                else if (merchStyle == "Unit" && value < MinSqueezeTo(0) && squeezeFacing != value)
                {
                    // Example: MinSqueezeTo(0) 0.8 and value 0.5 store 0.8.
                    squeezeFacing = MinSqueezeTo(0);
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 0))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
                else if (merchStyle != "Unit" || value > 1f)
                {
                    squeezeFacing = 1f;
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 0))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
            }
        }

        public double SqueezeCap
        {
            get { return squeezeCap; }
            set
            {
                // Applies the same three branches as SqueezeFacing to caps, for drawings of facing
                // type 1. The condition reads capMerchStyle.
                if (capMerchStyle == "Unit" && value >= MinSqueezeTo(1) && value <= 1f && squeezeCap != value)
                {
                    squeezeCap = value;
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 1))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
                else if (capMerchStyle == "Unit" && value < MinSqueezeTo(1) && squeezeCap != value)
                {
                    // Example: MinSqueezeTo(1) 0.75 and value 0.6 store 0.75 for the caps.
                    squeezeCap = MinSqueezeTo(1);
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 1))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
                else if (capMerchStyle != "Unit" || value > 1f)
                {
                    squeezeCap = 1f;
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 1))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
            }
        }

        public double SqueezeSideCap
        {
            get { return squeezeSideCap; }
            set
            {
                // Applies the same three branches as SqueezeFacing to side caps, for drawings of
                // facing type 2. The condition reads sideCapMerchStyle.
                if (sideCapMerchStyle == "Unit" && value >= MinSqueezeTo(2) && value <= 1f && squeezeSideCap != value)
                {
                    squeezeSideCap = value;
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 2))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
                else if (sideCapMerchStyle == "Unit" && value < MinSqueezeTo(2) && squeezeSideCap != value)
                {
                    // Example: MinSqueezeTo(2) 0.9 and value 0.7 store 0.9 for the side caps.
                    squeezeSideCap = MinSqueezeTo(2);
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 2))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
                else if (sideCapMerchStyle != "Unit" || value > 1f)
                {
                    squeezeSideCap = 1f;
                    foreach (FrontOnDrawingObj d in frontOnDrawings.Where(fn => fn.facingType == 2))
                    {
                        d.UpdateWidth();
                        d.UpdateX();
                    }
                }
            }
        }

        /// <summary>
        /// Height of the whole position. Pallet fittings use CalcPalletHeight. Otherwise the stack
        /// is the facing height times the vertical facings, less one nest amount when there are two
        /// or more layers. Side caps with both linear and vertical facings make it the taller of
        /// the two stacks. Caps are added on top only when their vertical, linear and rear counts
        /// are all non-zero.
        /// </summary>
        public long CalcHeight()
        {
            if (fitting.FittingType == "Pallet")
            {
                return CalcPalletHeight();
            }
            else
            {
                long totalHeight;
                if (SideCapLinearFacings == 0 || sideCapVerticalFacings == 0)
                {
                    // Example: facing height 30, 4 layers and FacingTypeNest(0) 5 give 115. One
                    // layer gives 30 with no nest taken off.
                    totalHeight = FacingHeight() * VerticalFacings - (VerticalFacings > 1 ? FacingTypeNest(0) : 0);
                }
                else
                {
                    totalHeight = Math.Max(FacingHeight() * VerticalFacings - (VerticalFacings > 1 ? FacingTypeNest(0) : 0),
                                 FacingHeight((int)FacingTypes.SideCap) * SideCapVerticalFacings - (SideCapVerticalFacings > 1 ? FacingTypeNest(2) : 0));
                }
                if (CapVerticalFacings == 0 || capLinearFacings == 0 || capRearFacings == 0)
                {
                    // For any MerchandiseAngle other than 9000, the facing depth times the
                    // absolute sine is added, and Convert.ToInt64 rounds the sum to the nearest
                    // whole unit.
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return totalHeight;
                    }
                    return System.Convert.ToInt64(totalHeight + FacingDepth() * System.Math.Abs(fitting.sinMerchandiseAngle));
                }
                else
                {
                    // FacingHeight for caps is already scaled by cos, so the sum is not scaled
                    // again.
                    long capHeight = totalHeight + CapVerticalFacings * FacingHeight((int)FacingTypes.Cap);
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return capHeight;
                    }
                    return System.Convert.ToInt64(capHeight + FacingDepth() * System.Math.Abs(fitting.sinMerchandiseAngle));
                }
            }
        }

        /// <summary>
        /// Main facing height from the table, multiplied by fitting.cosMerchandiseAngle and
        /// rounded, except when MerchandiseAngle is 9000, where the raw value is returned.
        /// </summary>
        public long FacingHeight()
        {

            if (fitting.MerchandiseAngle == 9000)
            {
                return FacingHeight(orientation, merchStyle);
            }
            return System.Convert.ToInt64(FacingHeight(orientation, merchStyle) * fitting.cosMerchandiseAngle);

        }

        /// <summary>
        /// FrontOn returns this object's own Height, not a product dimension. Facing, Cap and
        /// SideCap use their own orientation and style with the same cosine scaling as
        /// FacingHeight(). Any other index behaves like Facing.
        /// </summary>
        public long FacingHeight(int facingTypeIndex)
        {

            switch (facingTypeIndex)
            {
                case (int)FacingTypes.FrontOn:
                    return Height;
                case (int)FacingTypes.Facing:
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return FacingHeight(orientation, merchStyle);
                    }
                    return System.Convert.ToInt64(FacingHeight(orientation, merchStyle) * fitting.cosMerchandiseAngle);
                case (int)FacingTypes.Cap:
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return FacingHeight(capOrientation, capMerchStyle);
                    }
                    return System.Convert.ToInt64(FacingHeight(capOrientation, capMerchStyle) * fitting.cosMerchandiseAngle);
                case (int)FacingTypes.SideCap:
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return FacingHeight(sideCapOrientation, sideCapMerchStyle);
                    }
                    return System.Convert.ToInt64(FacingHeight(sideCapOrientation, sideCapMerchStyle) * fitting.cosMerchandiseAngle);
                default:
                    if (fitting.MerchandiseAngle == 9000)
                    {
                        return FacingHeight(orientation, merchStyle);
                    }
                    return System.Convert.ToInt64(FacingHeight(orientation, merchStyle) * fitting.cosMerchandiseAngle);
            }

        }

        /// <summary>
        /// Orientation code 4 replaces the facing's own orientation. In FacingHeight's table that
        /// code picks each style's plain height (product.Height, TrayHeight, CaseHeight or
        /// OtherHeight). No angle scaling is applied, and indices other than Cap or SideCap use the
        /// main style.
        /// </summary>
        public long UnOrientedFacingHeight(int facingTypeIndex)
        {
            switch (facingTypeIndex)
            {
                case (int)FacingTypes.Facing:
                    return FacingHeight(4, merchStyle);
                case (int)FacingTypes.Cap:
                    return FacingHeight(4, capMerchStyle);
                case (int)FacingTypes.SideCap:
                    return FacingHeight(4, sideCapMerchStyle);
                default:
                    return FacingHeight(4, merchStyle);
            }
        }

        /// <summary>
        /// Unlike FacingHeight(int) for caps, this returns the table value without cosine scaling,
        /// whatever the merchandise angle.
        /// </summary>
        public long CapFacingHeight()
        {
            return FacingHeight(capOrientation, capMerchStyle);
        }

        /// <summary>
        /// Like CapFacingHeight, this skips the cosine scaling that FacingHeight(int) applies to
        /// side caps.
        /// </summary>
        public long SideCapFacingHeight()
        {
            return FacingHeight(sideCapOrientation, sideCapMerchStyle);
        }

        /// <summary>
        /// Looks up a facing's height. The style picks the dimension set (unit, tray, case or
        /// other) and the orientation code picks which of its three dimensions is returned. The
        /// orientation-to-dimension mapping is the same in all four blocks, so a change to one
        /// needs the same change in the others. Codes 0 and 4 map alike. Codes 1 to 3, negative
        /// codes, codes above 27 and any unknown style return 0.
        /// </summary>
        public long FacingHeight(int facingOrientation, string facingMerchStyle)
        {
            switch (facingMerchStyle)
            {
                case "Unit":
                    switch (facingOrientation)
                    {
                        case 0:
                            return product.Height;
                        case 4:
                            return product.Height;
                        case 5:
                            return product.Width;
                        case 6:
                            return product.Height;
                        case 7:
                            return product.Width;
                        case 8:
                            return product.Height;
                        case 9:
                            return product.Depth;
                        case 10:
                            return product.Height;
                        case 11:
                            return product.Depth;
                        case 12:
                            return product.Depth;
                        case 13:
                            return product.Width;
                        case 14:
                            return product.Depth;
                        case 15:
                            return product.Width;
                        case 16:
                            return product.Depth;
                        case 17:
                            return product.Width;
                        case 18:
                            return product.Depth;
                        case 19:
                            return product.Width;
                        case 20:
                            return product.Height;
                        case 21:
                            return product.Depth;
                        case 22:
                            return product.Height;
                        case 23:
                            return product.Depth;
                        case 24:
                            return product.Height;
                        case 25:
                            return product.Width;
                        case 26:
                            return product.Height;
                        case 27:
                            return product.Width;
                    }
                    // Reached only for an orientation code with no case above; the method then
                    // returns 0.
                    break;
                case "Tray":
                    switch (facingOrientation)
                    {
                        case 0:
                            return product.TrayHeight;
                        case 4:
                            return product.TrayHeight;
                        case 5:
                            return product.TrayWidth;
                        case 6:
                            return product.TrayHeight;
                        case 7:
                            return product.TrayWidth;
                        case 8:
                            return product.TrayHeight;
                        case 9:
                            return product.TrayDepth;
                        case 10:
                            return product.TrayHeight;
                        case 11:
                            return product.TrayDepth;
                        case 12:
                            return product.TrayDepth;
                        case 13:
                            return product.TrayWidth;
                        case 14:
                            return product.TrayDepth;
                        case 15:
                            return product.TrayWidth;
                        case 16:
                            return product.TrayDepth;
                        case 17:
                            return product.TrayWidth;
                        case 18:
                            return product.TrayDepth;
                        case 19:
                            return product.TrayWidth;
                        case 20:
                            return product.TrayHeight;
                        case 21:
                            return product.TrayDepth;
                        case 22:
                            return product.TrayHeight;
                        case 23:
                            return product.TrayDepth;
                        case 24:
                            return product.TrayHeight;
                        case 25:
                            return product.TrayWidth;
                        case 26:
                            return product.TrayHeight;
                        case 27:
                            return product.TrayWidth;
                    }
                    break;
                case "Case":
                    switch (facingOrientation)
                    {
                        case 0:
                            return product.CaseHeight;
                        case 4:
                            return product.CaseHeight;
                        case 5:
                            return product.CaseWidth;
                        case 6:
                            return product.CaseHeight;
                        case 7:
                            return product.CaseWidth;
                        case 8:
                            return product.CaseHeight;
                        case 9:
                            return product.CaseDepth;
                        case 10:
                            return product.CaseHeight;
                        case 11:
                            return product.CaseDepth;
                        case 12:
                            return product.CaseDepth;
                        case 13:
                            return product.CaseWidth;
                        case 14:
                            return product.CaseDepth;
                        case 15:
                            return product.CaseWidth;
                        case 16:
                            return product.CaseDepth;
                        case 17:
                            return product.CaseWidth;
                        case 18:
                            return product.CaseDepth;
                        case 19:
                            return product.CaseWidth;
                        case 20:
                            return product.CaseHeight;
                        case 21:
                            return product.CaseDepth;
                        case 22:
                            return product.CaseHeight;
                        case 23:
                            return product.CaseDepth;
                        case 24:
                            return product.CaseHeight;
                        case 25:
                            return product.CaseWidth;
                        case 26:
                            return product.CaseHeight;
                        case 27:
                            return product.CaseWidth;
                    }
                    break;
                case "Other":
                    switch (facingOrientation)
                    {
                        case 0:
                            return product.OtherHeight;
                        case 4:
                            return product.OtherHeight;
                        case 5:
                            return product.OtherWidth;
                        case 6:
                            return product.OtherHeight;
                        case 7:
                            return product.OtherWidth;
                        case 8:
                            return product.OtherHeight;
                        case 9:
                            return product.OtherDepth;
                        case 10:
                            return product.OtherHeight;
                        case 11:
                            return product.OtherDepth;
                        case 12:
                            return product.OtherDepth;
                        case 13:
                            return product.OtherWidth;
                        case 14:
                            return product.OtherDepth;
                        case 15:
                            return product.OtherWidth;
                        case 16:
                            return product.OtherDepth;
                        case 17:
                            return product.OtherWidth;
                        case 18:
                            return product.OtherDepth;
                        case 19:
                            return product.OtherWidth;
                        case 20:
                            return product.OtherHeight;
                        case 21:
                            return product.OtherDepth;
                        case 22:
                            return product.OtherHeight;
                        case 23:
                            return product.OtherDepth;
                        case 24:
                            return product.OtherHeight;
                        case 25:
                            return product.OtherWidth;
                        case 26:
                            return product.OtherHeight;
                        case 27:
                            return product.OtherWidth;
                    }
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Width of the whole position. Pallet fittings delegate to CalcPalletWidth. Otherwise it
        /// adds a gap of MinimumSeparation plus SpreadFacingsGap between each neighbouring pair of
        /// facings, counting main facings and side caps together. To that it adds the width of the
        /// main facings and, when present, the side caps. Caps add no width here.
        /// </summary>
        public long CalcWidth()
        {
            if (fitting != null && fitting.FittingType == "Pallet")
            {
                return CalcPalletWidth();
            }
            // Each block is the larger of n times the squeezed width and n times
            // MinimumFacingWidth less twice the halved shortfall, halved by integer division.
            // Example: 3 facings squeezed to 70 with a minimum of 80 give max(210, 240 - 2 * 5) =
            // 230; a squeezed width of 90 gives max(270, 240) = 270. Gap example: 3 facings and 1
            // side cap with separation 5 and no spread gap add 3 * 5 = 15.
            return (fitting.MinimumSeparation + fitting.SpreadFacingsGap) * (LinearFacings + SideCapLinearFacings - 1) +
                Math.Max(LinearFacings * (SqueezedFacingWidth((int)FacingTypes.Facing)), LinearFacings * fitting.MinimumFacingWidth - 2 * Math.Max(0, (fitting.MinimumFacingWidth - SqueezedFacingWidth((int)FacingTypes.Facing)) / 2)) +
                (SideCapLinearFacings > 0 ? Math.Max(SideCapLinearFacings * (SqueezedFacingWidth((int)FacingTypes.SideCap)), SideCapLinearFacings * fitting.MinimumFacingWidth - 2 * Math.Max(0, (fitting.MinimumFacingWidth - SqueezedFacingWidth((int)FacingTypes.SideCap)) / 2)) : 0);

        }

        /// <summary>
        /// Pallet width by fitting.Flow. Row/Column and Split Row take the wider of the main and
        /// side-cap runs, each with MinimumSeparation between neighbours. Split Column and Pinwheel
        /// put both side by side with one separation per pair. Brick uses BrickUnit, and any other
        /// flow counts main facings only. Example: width 40, 3 facings and separation 2 give 124.
        /// </summary>
        public long CalcPalletWidth()
        {
            switch (fitting.Flow)
            {
                case "Row/Column":
                case "Split Row":
                    return Math.Max(FacingWidth((int)FacingTypes.Facing) * linearFacings + (linearFacings - 1) * fitting.MinimumSeparation,
                    FacingWidth((int)FacingTypes.SideCap) * sideCapLinearFacings + (sideCapLinearFacings - 1) * fitting.MinimumSeparation);
                case "Split Column":
                case "Pinwheel":
                    return FacingWidth((int)FacingTypes.Facing) * linearFacings + FacingWidth((int)FacingTypes.SideCap) * sideCapLinearFacings +
                     (linearFacings + sideCapLinearFacings - 1) * fitting.MinimumSeparation;
                case "Brick":
                    // Example: BrickUnit 25 with 3 facings and at least one side cap gives 25 * (6
                    // + 1) = 175. Without side caps it gives 150.
                    return BrickUnit * (linearFacings * 2 + (sideCapLinearFacings > 0 ? 1 : 0));
                default:
                    return FacingWidth((int)FacingTypes.Facing) * linearFacings + (linearFacings - 1) * fitting.MinimumSeparation;
            }
        }

        /// <summary>
        /// Cell size for brick flow. It is the largest of half the main facing width, the side-cap
        /// width, the main facing depth and half the side-cap depth; halves are rounded down.
        /// Example: widths 50 and 20 with depths 30 and 70 give max(25, 20, 30, 35) = 35.
        /// </summary>
        public long BrickUnit
        {
            get
            {
                return Math.Max(Math.Max(FacingWidth((int)FacingTypes.Facing) / 2, FacingWidth((int)FacingTypes.SideCap)),
                Math.Max(FacingDepth((int)FacingTypes.Facing), FacingDepth((int)FacingTypes.SideCap) / 2));
            }
        }

        /// <summary>
        /// Pallet height stacks main facings only, with no caps and no angle scaling. Block flow
        /// with zero EdgeSeparation takes one nest amount off once when there are two or more
        /// layers. Every other case adds EdgeSeparation between layers. Example: height 30 and 4
        /// layers with EdgeSeparation 2 give 120 + 6 = 126.
        /// </summary>
        public long CalcPalletHeight()
        {
            if (fitting.Flow == "Block" && fitting.EdgeSeparation == 0)
            {
                if (verticalFacings <= 1)
                {
                    return FacingHeight((int)FacingTypes.Facing);
                }
                return FacingHeight((int)FacingTypes.Facing) * verticalFacings - FacingTypeNest((int)FacingTypes.Facing);
            }
            else
            {
                return FacingHeight((int)FacingTypes.Facing) * verticalFacings + (verticalFacings - 1) * fitting.EdgeSeparation;
            }
        }

        /// <summary>
        /// Pallet depth by flow. Row/Column and Split Column take the deeper of the main and
        /// side-cap runs, each with BackSeparation between neighbours. Split Row and Pinwheel add
        /// the two end to end. Brick has its own rules, and any other flow counts main rear facings
        /// only.
        /// </summary>
        public long CalcPalletDepth()
        {
            switch (fitting.Flow)
            {
                case "Row/Column":
                case "Split Column":
                    return Math.Max(FacingDepth((int)FacingTypes.Facing) * rearFacings + (rearFacings - 1) * fitting.BackSeparation,
                    FacingDepth((int)FacingTypes.SideCap) * sideCapRearFacings + (sideCapRearFacings - 1) * fitting.BackSeparation);
                case "Split Row":
                case "Pinwheel":
                    return FacingDepth((int)FacingTypes.Facing) * rearFacings + FacingDepth((int)FacingTypes.SideCap) * sideCapRearFacings +
                     (rearFacings + sideCapRearFacings - 1) * fitting.BackSeparation;
                case "Brick":
                    // With fewer than two main facings and no side caps, brick depth is two facing
                    // depths plus one separation, whatever rearFacings holds.
                    if( linearFacings < 2 && sideCapLinearFacings < 1)
                    {
                        return FacingDepth((int)FacingTypes.Facing) * 2 + fitting.BackSeparation;
                    }
                    long depthFacing = FacingDepth((int)FacingTypes.Facing);
                    long depthSideCap = FacingDepth((int)FacingTypes.SideCap);
                    long calcUnit = Math.Max(depthFacing, depthSideCap / 2);
                    // The zero test comes first so the modulo never divides by zero. Example with
                    // linearFacings 2: rearFacings 5 is not a multiple and exceeds 4, so it
                    // returns calcUnit * 5 plus 3 separations. Rear 4 gives 3 separations and rear
                    // 3 gives 2.
                    if (linearFacings == 0 || rearFacings % linearFacings == 0)
                    {
                        return calcUnit * rearFacings + (rearFacings - 1) * fitting.BackSeparation;
                    }
                    else if (rearFacings > linearFacings * 2)
                    {
                        return calcUnit * rearFacings + (rearFacings - 2) * fitting.BackSeparation;
                    }
                    return calcUnit * rearFacings + (rearFacings - 1) * fitting.BackSeparation;
                default:
                    return FacingDepth((int)FacingTypes.Facing) * rearFacings + (rearFacings - 1) * fitting.BackSeparation;
            }

        }

        /// <summary>
        /// Shortcut for the main orientation and style, equal to FacingWidth(int) for the main
        /// facing index.
        /// </summary>
        public long FacingWidth()
        {
            return FacingWidth(orientation, merchStyle);
        }

        /// <summary>
        /// Ratio of the facing width under toMerchStyle to the width under fromMerchStyle, both
        /// with the main orientation. Example: widths of 50 for "Unit" and 200 for "Case" give 4.0
        /// from "Unit" to "Case". The division is done in double, so a zero from-width yields
        /// infinity or NaN instead of throwing.
        /// </summary>
        public double FacingMerchStylesWidthsRatio(string fromMerchStyle, string toMerchStyle)
        {
            long fromFacingWidth = FacingWidth(orientation, fromMerchStyle);
            return (double)FacingWidth(orientation, toMerchStyle) / fromFacingWidth;
        }

        /// <summary>
        /// FrontOn returns this object's own Width. Cap and SideCap use their own orientation and
        /// style, and every other index falls back to the main facing. Unlike FacingHeight(int), no
        /// angle scaling is applied.
        /// </summary>
        public long FacingWidth(int facingTypeIndex)
        { //facingOrientationType = -1: FrontOn, 0: Facing, 1: cap, 2: sideCap

            if (facingTypeIndex == (int)FacingTypes.FrontOn)
            {
                return Width;
            }
            else if (facingTypeIndex == (int)FacingTypes.Cap)
            {
                return FacingWidth(capOrientation, capMerchStyle);
            }
            else if (facingTypeIndex == (int)FacingTypes.SideCap)
            {
                return FacingWidth(sideCapOrientation, sideCapMerchStyle);
            }
            else
            {
                return FacingWidth(orientation, merchStyle);
            }
        }

        /// <summary>
        /// Width one facing takes up. Only a "Unit" style with a factor other than 1 is scaled, and
        /// the cast to long truncates: factor 0.85 and width 47 give 39.95, stored as 39. Other
        /// styles return the full width, and FrontOn returns Width.
        /// </summary>
        public long SqueezedFacingWidth(int facingTypeIndex)
        { //facingOrientationType = -1: FrontOn, 0: Facing, 1: cap, 2: sideCap

            //note: tray/case orientations don't squeeze

            if (facingTypeIndex == (int)FacingTypes.FrontOn)
            {
                return Width;
            }
            else if (facingTypeIndex == (int)FacingTypes.Cap)
            {
                if (squeezeCap != 1f && capMerchStyle == "Unit")
                {
                    return (long)(squeezeCap * FacingWidth(capOrientation, capMerchStyle));
                }
                else
                {
                    return FacingWidth(capOrientation, capMerchStyle);
                }
            }
            else if (facingTypeIndex == (int)FacingTypes.SideCap)
            {
                if (squeezeSideCap != 1f && sideCapMerchStyle == "Unit")
                {
                    return (long)(squeezeSideCap * FacingWidth(sideCapOrientation, sideCapMerchStyle));
                }
                else
                {
                    return FacingWidth(sideCapOrientation, sideCapMerchStyle);
                }
            }
            else
            {
                if (squeezeFacing != 1f && merchStyle == "Unit")
                {
                    return (long)(squeezeFacing * FacingWidth(orientation, merchStyle));
                }
                else
                {
                    return FacingWidth(orientation, merchStyle);
                }
            }

        }

        /// <summary>
        /// Width with orientation code 4 in place of the facing's own orientation, using that
        /// facing type's style. Indices other than Cap or SideCap use the main style.
        /// </summary>
        public long UnOrientedFacingWidth(int facingTypeIndex)
        {
            switch (facingTypeIndex)
            {
                case (int)FacingTypes.Facing:
                    return FacingWidth(4, merchStyle);
                case (int)FacingTypes.Cap:
                    return FacingWidth(4, capMerchStyle);
                case (int)FacingTypes.SideCap:
                    return FacingWidth(4, sideCapMerchStyle);
                default:
                    return FacingWidth(4, merchStyle);
            }
        }

        /// <summary>
        /// Picks the style for the facing type: 0 main, 1 caps, and every other index, negatives
        /// included, the side-cap style.
        /// </summary>
        public long UnOrientedSqueezedFacingWidth(int facingTypeIndex)
        {
            //these are width, squeezed, regardless of the current orientation of the facing

            string thisMerchStyle;

            if (facingTypeIndex == 0)
            {
                thisMerchStyle = merchStyle;
            }
            else if (facingTypeIndex == 1)
            {
                thisMerchStyle = capMerchStyle;
            }
            else
            {
                thisMerchStyle = sideCapMerchStyle;
            }

            return UnOrientedSqueezedFacingWidth(thisMerchStyle, facingTypeIndex);

        }

        /// <summary>
        /// For "Unit", the factor scales product.Width only when that facing type's current
        /// orientation is in the width group MaxSqueeze also uses; otherwise the full product.Width
        /// comes back. Tray, Case and Other return their width unsqueezed. An unknown style, or a
        /// "Unit" index outside 0 to 2, returns 0. Example: squeezeFacing 0.8, orientation 6 and
        /// product.Width 50 give 40.
        /// </summary>
        public long UnOrientedSqueezedFacingWidth(string facingMerchStyle, int facingTypeIndex)
        {
            //this is given merchStyle to enable comparing proposed orientations

            switch (facingMerchStyle)
            {
                case "Unit":

                    int[] cases = { 4, 6, 12, 14, 16, 18, 24, 26 }; //n.b. this proc is only called to determine squeeze

                    switch (facingTypeIndex)
                    {
                        case 0:
                            if (squeezeFacing != 1f && Array.IndexOf(cases, orientation) != -1)
                            {
                                return (long)(squeezeFacing * product.Width);
                            }
                            else
                            {
                                return product.Width;
                            }
                        case 1:
                            if (squeezeCap != 1f && Array.IndexOf(cases, capOrientation) != -1)
                            {
                                return (long)(squeezeCap * product.Width);
                            }
                            else
                            {
                                return product.Width;
                            }
                        case 2:
                            if (squeezeSideCap != 1f && Array.IndexOf(cases, sideCapOrientation) != -1)
                            {
                                return (long)(squeezeSideCap * product.Width);
                            }
                            else
                            {
                                return product.Width;
                            }
                    }
                    break;
                case "Tray":
                    return product.TrayWidth;
                case "Case":
                    return product.CaseWidth;
                case "Other":
                    return product.OtherWidth;
            }

            return 0;

        }

        /// <summary>
        /// Picks the style as the width version does: 0 main, 1 caps, and any other index the
        /// side-cap style.
        /// </summary>
        public long UnOrientedSqueezedFacingHeight(int facingTypeIndex)
        {

            //these are height, squeezed, regardless of the current orientation of the facing

            string thisMerchStyle;

            if (facingTypeIndex == 0)
            {
                thisMerchStyle = merchStyle;
            }
            else if (facingTypeIndex == 1)
            {
                thisMerchStyle = capMerchStyle;
            }
            else
            {
                thisMerchStyle = sideCapMerchStyle;
            }

            return UnOrientedSqueezedFacingHeight(thisMerchStyle, facingTypeIndex);

        }

        /// <summary>
        /// Height version: the factor scales product.Height only when the current orientation is in
        /// MaxSqueeze's height group. Non-"Unit" styles return their height unsqueezed, and unknown
        /// styles or indices return 0. Example: squeezeCap 0.9, capOrientation 5 and product.Height
        /// 120 give 108.
        /// </summary>
        public long UnOrientedSqueezedFacingHeight(string facingMerchStyle, int facingTypeIndex)
        {

            //this is given merchStyle to enable comparing proposed orientations

            switch (facingMerchStyle)
            {
                case "Unit":

                    int[] cases = { 5, 7, 9, 11, 21, 23, 25, 27 };  //n.b. this proc is only called to determine squeeze

                    switch (facingTypeIndex)
                    {
                        case 0:
                            if (squeezeFacing != 1f && Array.IndexOf(cases, orientation) != -1)
                            {
                                return (long)(squeezeFacing * product.Height);
                            }
                            else
                            {
                                return product.Height;
                            }
                        case 1:
                            if (squeezeCap != 1f && Array.IndexOf(cases, capOrientation) != -1)
                            {
                                return (long)(squeezeCap * product.Height);
                            }
                            else
                            {
                                return product.Height;
                            }
                        case 2:
                            if (squeezeSideCap != 1f && Array.IndexOf(cases, sideCapOrientation) != -1)
                            {
                                return (long)(squeezeSideCap * product.Height);
                            }
                            else
                            {
                                return product.Height;
                            }
                    }
                    break;
                case "Tray":
                    return product.TrayHeight;
                case "Case":
                    return product.CaseHeight;
                case "Other":
                    return product.OtherHeight;
            }

            return 0;

        }

        /// <summary>
        /// Picks the style as the width and height versions do, with any index other than 0 or 1
        /// using the side-cap style.
        /// </summary>
        public long UnOrientedSqueezedFacingDepth(int facingTypeIndex)
        {

            //these are Depth, squeezed, regardless of the current orientation of the facing

            string thisMerchStyle;

            if (facingTypeIndex == 0)
            {
                thisMerchStyle = merchStyle;
            }
            else if (facingTypeIndex == 1)
            {
                thisMerchStyle = capMerchStyle;
            }
            else
            {
                thisMerchStyle = sideCapMerchStyle;
            }

            return UnOrientedSqueezedFacingDepth(thisMerchStyle, facingTypeIndex);

        }

        /// <summary>
        /// Depth version with its own list of eight codes, all of which fall in MaxSqueeze's depth
        /// branch. Codes such as 0 also land in that branch but are not listed, so here they return
        /// product.Depth unscaled. Example: squeezeSideCap 0.5, sideCapOrientation 8 and Depth 30
        /// give 15.
        /// </summary>
        public long UnOrientedSqueezedFacingDepth(string facingMerchStyle, int facingTypeIndex)
        {

            //this is given merchStyle to enable comparing proposed orientations

            switch (facingMerchStyle)
            {
                case "Unit":

                    int[] cases = { 8, 10, 13, 15, 17, 19, 20, 22 };  //n.b. this proc is only called to determine squeeze

                    switch (facingTypeIndex)
                    {
                        case 0:
                            if (squeezeFacing != 1f && Array.IndexOf(cases, orientation) != -1)
                            {
                                return (long)(squeezeFacing * product.Depth);
                            }
                            else
                            {
                                return product.Depth;
                            }
                        case 1:
                            if (squeezeCap != 1f && Array.IndexOf(cases, capOrientation) != -1)
                            {
                                return (long)(squeezeCap * product.Depth);
                            }
                            else
                            {
                                return product.Depth;
                            }
                        case 2:
                            if (squeezeSideCap != 1f && Array.IndexOf(cases, sideCapOrientation) != -1)
                            {
                                return (long)(squeezeSideCap * product.Depth);
                            }
                            else
                            {
                                return product.Depth;
                            }
                    }
                    break;
                case "Tray":
                    return product.TrayDepth;
                case "Case":
                    return product.CaseDepth;
                case "Other":
                    return product.OtherDepth;
            }

            return 0;

        }

        /// <summary>
        /// Gives the same value FacingWidth(int) returns for the cap index, without the dispatch.
        /// </summary>
        public long CapFacingWidth()
        {
            return FacingWidth(capOrientation, capMerchStyle);
        }

        /// <summary>
        /// Gives the same value FacingWidth(int) returns for the side-cap index, without the
        /// dispatch.
        /// </summary>
        public long SideCapFacingWidth()
        {
            return FacingWidth(sideCapOrientation, sideCapMerchStyle);
        }

    }
}
