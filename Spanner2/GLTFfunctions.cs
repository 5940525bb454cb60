/*
 * Builds a string identifier for a 3D model from the physical object it represents, choosing the
 * format by the object's type index. Bays and fittings give their index plus the model's yIndex.
 * Positions give planogram name, product ID and a merch style and orientation chosen by facing
 * type. Points of sale give their list index, and any other object gives its description.
 */
using System;
using System.Windows;

namespace Spanner2
{
    public static partial class GLTFfunctions
    {
        public static string ModelID(ThreeDModelObj threeDModel)
        {
            if (threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexBay) //BAY
            {
                return "BAY_" + ((BayObj)threeDModel.objectOf).BayIndex + "_" + threeDModel.yIndex;
            }
            else if (threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexFitting) //FITTING
            {
                return "FITTING_" + ((FittingObj)threeDModel.objectOf).Planogram.Fittings.IndexOf(((FittingObj)threeDModel.objectOf)) + "_" + threeDModel.yIndex;
            }
            else if (threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexPosition) //POSITION
            {
                var segments = new System.Collections.Generic.List<string>
                {
                    "PRODUCT",
                    ((PositionObj)threeDModel.objectOf).Planogram.Name,
                    ((PositionObj)threeDModel.objectOf).Product.ID
                };
                // Facing type 0 adds the main merch style and orientation, 1 the cap ones and 2
                // the side-cap ones; any other value adds nothing, leaving three segments.
                switch (threeDModel.facingType)
                {
                    case 0:
                        segments.Add(((PositionObj)threeDModel.objectOf).MerchStyle);
                        segments.Add(((PositionObj)threeDModel.objectOf).Orientation.ToString());
                        break;
                    case 1:
                        segments.Add(((PositionObj)threeDModel.objectOf).CapMerchStyle);
                        segments.Add(((PositionObj)threeDModel.objectOf).CapOrientation.ToString());
                        break;
                    case 2:
                        segments.Add(((PositionObj)threeDModel.objectOf).SideCapMerchStyle);
                        segments.Add(((PositionObj)threeDModel.objectOf).SideCapOrientation.ToString());
                        break;
                }
                // For example, a planogram named P, product ID 7, style S and orientation 2 join
                // to "PRODUCT_P_7_S_2".
                return string.Join("_", segments);
            }
            else if (threeDModel.objectOf.typeIndex == 4) //POINTOFSALE
            {
                // Unlike bay and fitting IDs, this one carries no yIndex.
                return "POINTOFSALE_" + ((PointOfSaleObj)threeDModel.objectOf).Planogram.PointsOfSale.IndexOf((PointOfSaleObj)threeDModel.objectOf);
            }
            else // NONE OF ABOVE
            {
                // The description is returned without a type prefix.
                return threeDModel.objectOf.ObjectDescription;
            }
        }
    }
}
