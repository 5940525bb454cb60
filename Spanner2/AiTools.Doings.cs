/*
 * Turns a property name and a value from an AI tool call into a DoingObj that describes one edit
 * to a document, product, planogram or placed object, without applying the edit.
 * PropertyChangeDoing picks a case by property name and by the runtime types of the item and the
 * value. It converts the value to the stored form (scaled integers, list indexes, colour strings)
 * and compares it with the current value. A product colour is sent back through the same method
 * under another name, and names with no typed case are handled by reflection. ManualRowsDoing
 * separately builds a row move for a position on a manual-flow pegboard or chest fitting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Spanner2;

public static partial class AiTools
{
    #region doing methods

    /// <summary>
    /// Every branch follows the same result rules. Null rejects the request. A "NO CHANGE" DoingObj
    /// with a null document reports that the value already matches. Any other DoingObj names the
    /// owning document, the target and the old and new values, in the slots its doingAction uses.
    /// </summary>
    public static DoingObj PropertyChangeDoing(object item, string aiPropertyName, object targetValue)
    {
        // Cases are tried from top to bottom, so the typed cases with when guards must stay above
        // the catch-all list near the end. That list sends a known name whose guard failed to null
        // instead of into the reflection default.
        switch (aiPropertyName)
        {
            // Index changes are not accepted through this path.
            case "Index" or "NewIndex":
                return null;
            case "Comments" when item is DocumentObj:
                DocumentObj document;
                // Plain string equality decides NO CHANGE, so text that differs only in case or
                // whitespace counts as a change. A value that is not a string breaks out and
                // returns null.
                if ((document = item as DocumentObj) != null && targetValue is string comments)
                    return comments == document.Comments
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        :
                        new DoingObj(document)
                        {
                            doingAction = "Change Document Comments", targetObject = document,
                            referenceObject1 = document.Comments, referenceObject2 = comments
                        };
                break;
            case "Matches":
            {
                ProductObj product;
                // The is-or pattern binds tighter than &&, so this accepts a product with either
                // an object array or a single string; anything else ends with null.
                if ((product = item as ProductObj) != null && targetValue is object[] or string)
                {
                    object[] objArr = targetValue as object[];
                    // A single string becomes a one-element sequence. Array elements are turned
                    // into text with the invariant culture, so a number 1.5 becomes "1.5" whatever
                    // the machine culture.
                    IEnumerable<string> original = objArr == null
                        ? [(string)targetValue]
                        : objArr.Select(c => Convert.ToString(c, CultureInfo.InvariantCulture));
                    // Blank entries are dropped and the rest trimmed before any prefix test, so "
                    // add: X " still counts as an add.
                    List<string> targetValue1 = original.Where(c => !string.IsNullOrWhiteSpace(c))
                        .Select(c => c.Trim()).ToList();
                    List<string> originalMatches
                        = product.Matches == null ? [] : product.Matches.ToList();
                    List<string> joinedMatches;
                    // One add: or remove: entry anywhere switches the whole list to edit mode.
                    // Without any such entry, the cleaned input replaces the current matches.
                    if (targetValue1.Any(c
                            => c.StartsWith("add:", StringComparison.OrdinalIgnoreCase) ||
                               c.StartsWith("remove:", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Edit mode starts from the existing matches with blanks and duplicates
                        // removed, then applies the entries in order, treating a bare entry as an
                        // add. Example: existing [A, B, A] with input ["add: C", "remove: A", "D"]
                        // gives [B, C, D].
                        joinedMatches = originalMatches.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()
                            .ToList();
                        foreach (string str in targetValue1)
                            if (str.StartsWith("remove:", StringComparison.OrdinalIgnoreCase))
                            {
                                // Seven is the length of "remove:". Removal uses exact,
                                // case-sensitive equality, so "remove: a" leaves "A" in place.
                                string removeCode = str.Substring(7).Trim();
                                joinedMatches.RemoveAll(s => s == removeCode);
                            }
                            else
                            {
                                // Four is the length of "add:". An entry that is empty after the
                                // prefix, or already present, is skipped, so the list never gains
                                // a duplicate.
                                string match = str.StartsWith("add:", StringComparison.OrdinalIgnoreCase)
                                    ? str.Substring(4).Trim()
                                    : str;
                                if (match.Length > 0 && !joinedMatches.Contains(match))
                                    joinedMatches.Add(match);
                            }
                    }
                    else
                        joinedMatches = targetValue1.Distinct().ToList();

                    // SequenceEqual is order-sensitive and compares against the raw current list.
                    // Reordering counts as a change, and so does edit mode dropping a stored
                    // duplicate.
                    return originalMatches.SequenceEqual(joinedMatches)
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(product.Doc)
                        {
                            doingAction = "Change Product Matches", targetObject = product,
                            referenceObject1 = originalMatches, referenceObject2 = joinedMatches
                        };
                }

                break;
            }
            case "Rotations":
            {
                if (targetValue is double[][] && item is PlanogramObj planogram)
                {
                    // Only inner arrays with at least four numbers are kept, and each becomes five
                    // longs with a fixed 0 in the second slot. The second input is scaled by 100
                    // and the others by 1000, so [1.5, 2, 0.25, 3] becomes [1500, 0, 200, 250,
                    // 3000].
                    List<List<long>> OriRotations = (targetValue as double[][])
                        .Where(ds => ds.Length > 3).Select(ds => new List<long>
                        {
                            Convert.ToInt64(ds[0] * 1000),
                            0,
                            Convert.ToInt64(ds[1] * 100),
                            Convert.ToInt64(ds[2] * 1000),
                            Convert.ToInt64(ds[3] * 1000)
                        }).ToList();
                    PlanogramObj plano = item as PlanogramObj;
                    // The tuple holds the property name, a new list built from each current
                    // rotation, and the new lists. There is no equality check, so this case never
                    // returns NO CHANGE.
                    Tuple<string, object, object> booBoo = new Tuple<string, object, object>("Rotations",
                        plano.Rotations.Select(r => r.ToList()).ToList(), OriRotations);
                    return new DoingObj(plano.Doc)
                    {
                        doingAction = "Change Planogram Details", targetObject = plano,
                        referenceObject1 = new List<Tuple<string, object, object>> { booBoo }
                    };
                }

                break;
            }
            case "ViewPoints" when targetValue is double[][] && item is PlanogramObj:
            {
                // Inner arrays need at least seven numbers. Every number is scaled by 1000 and
                // rounded by Convert.ToInt64, which rounds halves to even.
                List<List<long>> OriViewPoints = (targetValue as double[][])
                    .Where(ds => ds.Length > 6).Select(ds => ds.Select(d => Convert.ToInt64(d * 1000)).ToList())
                    .ToList();
                // The seventh value is then divided by 10 with integer division, for a net scale
                // of 100 truncated toward zero: 1.234 becomes 1234 and then 123.
                for (int i = 0; i < OriViewPoints.Count; i++)
                    OriViewPoints[i][6] = OriViewPoints[i][6] / 10;
                PlanogramObj planogram = item as PlanogramObj;
                // The new value is built as text, with numbers joined by colons within a viewpoint
                // and viewpoints joined by dots. The dots cannot be read as decimals because every
                // number is already an integer. As with Rotations, no equality check is made.
                Tuple<string, object, object> booBoo = new Tuple<string, object, object>("ViewPoints",
                    planogram.ViewPointsStrings,
                    string.Join(".",
                        OriViewPoints.Select(vp => string.Join(":",
                            vp.Select(lng => lng.ToString(CultureInfo.InvariantCulture))))));
                return new DoingObj(planogram.Doc)
                {
                    doingAction = "Change Planogram Details", targetObject = planogram,
                    referenceObject1 = new List<Tuple<string, object, object>> { booBoo }
                };
            }
            case "SelectedChannel" when targetValue is string && item is PlanogramObj:
            {
                // IndexOf returns -1 for a name that is not in the list, and that -1 is compared
                // and carried as the new index.
                int index = ((PlanogramObj)item).Doc.Outlets.IndexOf((string)targetValue);
                return ((PlanogramObj)item).SelectedChannelIndex == index
                    ? new DoingObj(null) { doingAction = "NO CHANGE" }
                    : new DoingObj(((PlanogramObj)item).Doc)
                    {
                        doingAction = "Change Planogram Channel", targetObject = item,
                        index1 = ((PlanogramObj)item).SelectedChannelIndex, index2 = index
                    };
            }
            case "SelectedOutlet" when targetValue is string && item is PlanogramObj:
            {
                int index = ((PlanogramObj)item).Doc.Outlets.IndexOf((string)targetValue);
                return ((PlanogramObj)item).SelectedOutletIndex == index
                    ? new DoingObj(null) { doingAction = "NO CHANGE" }
                    : new DoingObj(((PlanogramObj)item).Doc)
                    {
                        // index1 keeps the current outlet index and index2 the looked-up one,
                        // which is -1 when the name was not found.
                        doingAction = "Change Planogram Outlet", targetObject = item,
                        index1 = ((PlanogramObj)item).SelectedOutletIndex, index2 = index
                    };
            }
            case "X" or "Y" or "Z" when item is PhysicalObj && targetValue is double:
            {
                PhysicalObj physical = item as PhysicalObj;
                // The when guard covers all three names. A value is scaled by 1000 and rounded
                // half to even, so 1.25 becomes 1250 and is compared with the stored long.
                long originalValue1 = aiPropertyName == "X" ? physical.X :
                    aiPropertyName == "Y" ? physical.Y : physical.Z;
                long value = Convert.ToInt64((double)targetValue * 1000);
                return originalValue1 == value
                    ? new DoingObj(null) { doingAction = "NO CHANGE" }
                    : new DoingObj(physical.Planogram.Doc)
                    {
                        doingAction = "Change Position", doingReference = aiPropertyName, targetObject = item,
                        long1 = originalValue1, long2 = value
                    };
            }
            case "Angle":
            {
                if (item is FittingObj fitting && targetValue is double)
                {
                    // Angle maps to AngleDown scaled by 100, so 12.5 becomes 1250. The unchanged
                    // AngleRight goes in referenceObject3, so the action carries both angles.
                    int originalValue = fitting.AngleDown;
                    int obj = Convert.ToInt32((double)targetValue * 100);
                    return originalValue == obj
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(fitting.Planogram.Doc)
                        {
                            doingAction = "Change Angle", doingReference = "Angle Down",
                            targetObject = item,
                            referenceObject1 = originalValue, referenceObject2 = obj,
                            referenceObject3 = fitting.AngleRight
                        };
                }

                break;
            }
            case "MerchandiseAngle":
            {
                if (item is FittingObj fitting && targetValue is double)
                {
                    int originalValue = fitting.MerchandiseAngle;
                    // The value is scaled by -100, which flips the sign: input 5 becomes -500. A
                    // stored -500 with input 5 therefore reports NO CHANGE.
                    int obj = Convert.ToInt32((double)targetValue * -100);
                    return originalValue == obj
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(fitting.Planogram.Doc)
                        {
                            doingAction = "Change Angle", doingReference = "Merchandising Angle",
                            targetObject = item,
                            referenceObject1 = originalValue, referenceObject2 = obj, referenceObject3 = 0
                        };
                }

                break;
            }
            case "ArmAngle":
            {
                if (item is FittingObj fitting && targetValue is double)
                {
                    int originalValue = fitting.ArmAngle;
                    // Arm angle uses the same scaling by 100 with no sign change. The third slot
                    // is 0 because there is no partner angle to carry.
                    int newValue = Convert.ToInt32((double)targetValue * 100);
                    return originalValue == newValue
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(fitting.Planogram.Doc)
                        {
                            doingAction = "Change Angle", doingReference = "Arm Angle",
                            targetObject = item,
                            referenceObject1 = originalValue, referenceObject2 = newValue, referenceObject3 = 0
                        };
                }

                break;
            }
            case "AngleX":
            {
                // AngleX and AngleY apply to point-of-sale items and map to AngleDown and
                // AngleRight respectively. Each passes the other, unchanged angle as
                // referenceObject3.
                if (item is PointOfSaleObj fitting && targetValue is double)
                {
                    int originalValue = fitting.AngleDown;
                    int newValue = Convert.ToInt32((double)targetValue * 100);
                    return originalValue == newValue
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(fitting.Planogram.Doc)
                        {
                            doingAction = "Change Angle", doingReference = "Angle Down",
                            targetObject = item,
                            referenceObject1 = originalValue, referenceObject2 = newValue,
                            referenceObject3 = fitting.AngleRight
                        };
                }

                break;
            }
            case "AngleY":
            {
                if (item is PointOfSaleObj fitting && targetValue is double)
                {
                    int originalValue = fitting.AngleRight;
                    int newValue = Convert.ToInt32((double)targetValue * 100);
                    return originalValue == newValue
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(fitting.Planogram.Doc)
                        {
                            doingAction = "Change Angle", doingReference = "Angle Right",
                            targetObject = item,
                            referenceObject1 = originalValue, referenceObject2 = newValue,
                            referenceObject3 = fitting.AngleDown
                        };
                }

                break;
            }
            case "LegDisplay":
            {
                // Only these four exact, case-sensitive names are accepted; "legs" or any other
                // text breaks out to null.
                if (item is FittingObj && targetValue is string &&
                    ((string)targetValue == "Legs" || (string)targetValue == "None" || (string)targetValue == "Block" ||
                     (string)targetValue == "Sides"))
                    return ((FittingObj)item).LegDisplay == (string)targetValue
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(((FittingObj)item).Planogram.Doc)
                        {
                            // The first reference slot holds the current value, and the second
                            // holds the new value.
                            doingAction = "Change Leg Display", targetObject = item,
                            referenceObject1 = ((FittingObj)item).LegDisplay, referenceObject2 = (string)targetValue
                        };
                break;
            }
            case "BaseColor" or "BaseBorderColor" when item is BayObj && targetValue is string:
            {
                try
                {
                    // ColorConverter parses named colours and hex forms, and text it cannot parse
                    // throws; the catch lets the case end with null. Color.ToString gives the
                    // #AARRGGBB form, so "Red" becomes "#FFFF0000", and the stored string must be
                    // in exactly that form for NO CHANGE.
                    object source = ColorConverter.ConvertFromString((string)targetValue);
                    if (source != null && source is Color)
                    {
                        Color editColour = (Color)source;
                        string originalColour =
                            aiPropertyName == "BaseColor" ? ((BayObj)item).BaseColour : ((BayObj)item).BaseBorderColour;
                        string newColour = editColour.ToString();
                        return originalColour == newColour
                            ? new DoingObj(null) { doingAction = "NO CHANGE" }
                            : new DoingObj(((BayObj)item).Planogram.Doc)
                            {
                                // doingReference uses the "Colour" spelling, turning BaseColor
                                // into BaseColour.
                                doingAction = "Change Colour", targetObject = item,
                                doingReference = aiPropertyName.Replace("Color", "Colour"),
                                referenceObject1 = originalColour,
                                referenceObject2 = newColour
                            };
                    }
                }
                catch (Exception ex)
                {
                }

                break;
            }
            case "RiserColour" or "RiserBorderColour" when item is FittingObj && targetValue is string:
            {
                try
                {
                    // The riser names already use the "Colour" spelling, so Replace leaves the
                    // reference as it is. Parsing and comparison work as in the bay colour case.
                    object source = ColorConverter.ConvertFromString((string)targetValue);
                    if (source != null && source is Color)
                    {
                        Color editColour = (Color)source;
                        string originalColour =
                            aiPropertyName == "RiserColour"
                                ? ((FittingObj)item).RiserColour
                                : ((FittingObj)item).RiserBorderColour;
                        string newColour = editColour.ToString();
                        return originalColour == newColour
                            ? new DoingObj(null) { doingAction = "NO CHANGE" }
                            : new DoingObj(((FittingObj)item).Planogram.Doc)
                            {
                                doingAction = "Change Colour",
                                doingReference = aiPropertyName.Replace("Color", "Colour"), targetObject = item,
                                referenceObject1 = originalColour,
                                referenceObject2 = newColour
                            };
                    }
                }
                catch (Exception ex)
                {
                }

                break;
            }
            case "Color" or "BorderColor" when item is ProductObj:
                // A product is sent back through this method as "Colour" or "BorderColour",
                // whatever the value type. Those names match no typed case, so the reflection
                // default handles them, including its colour check for names containing "Colour".
                return PropertyChangeDoing(item, aiPropertyName.Replace("Color", "Colour"), targetValue);
            case "Color" or "BorderColor" when item is PhysicalObj && targetValue is string:
            {
                try
                {
                    object source = ColorConverter.ConvertFromString((string)targetValue);
                    if (source != null && source is Color)
                    {
                        Color editColour = (Color)source;
                        // For a physical item, Color maps to Colour and BorderColor to
                        // BorderColour, with the same #AARRGGBB comparison as above.
                        string originalColour = aiPropertyName == "Color"
                            ? ((PhysicalObj)item).Colour
                            : ((PhysicalObj)item).BorderColour;
                        string newColour = editColour.ToString();
                        return originalColour == newColour
                            ? new DoingObj(null) { doingAction = "NO CHANGE" }
                            : new DoingObj(((PhysicalObj)item).Planogram.Doc)
                            {
                                doingAction = "Change Colour",
                                doingReference = aiPropertyName.Replace("Color", "Colour"), targetObject = item,
                                referenceObject1 = originalColour,
                                referenceObject2 = newColour
                            };
                    }
                }
                catch (Exception ex)
                {
                }

                break;
            }
            case "Text" when item is PointOfSaleObj && targetValue is string:
            {
                string origional = ((PointOfSaleObj)item).Txt;
                // Exact string equality decides NO CHANGE. The old text goes in referenceObject1
                // and the new text in referenceObject2.
                return origional == (string)targetValue
                    ? new DoingObj(null) { doingAction = "NO CHANGE" }
                    : new DoingObj(((PointOfSaleObj)item).Planogram.Doc)
                    {
                        doingAction = "Change Point_of_Sale Text", targetObject = item, referenceObject1 = origional,
                        referenceObject2 = (string)targetValue
                    };
            }
            case "LinearFacings" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                // Convert.ToInt32 rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. Zero or
                // less is rejected with null before the equality check. Building the change is
                // left to the position's own method.
                int value = Convert.ToInt32((double)targetValue);
                return value <= 0
                    ? null
                    : value == position.LinearFacings
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : position.LinearFacingsDoing(value);
            }
            case "VerticalFacings" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                // This uses the same rule as linear facings: the rounded count must be at least
                // one, or the result is null.
                int VerticalFacings = Convert.ToInt32((double)targetValue);
                return VerticalFacings <= 0
                    ? null
                    : position.VerticalFacings == VerticalFacings
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : position.VerticalFacingsDoing(VerticalFacings);
            }
            case "RearFacings" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                int RearFacings = Convert.ToInt32((double)targetValue);
                return RearFacings <= 0
                    ? null
                    : position.RearFacings == RearFacings
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : position.RearFacingsDoing(RearFacings);
            }
            case "MaxStack" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                // Stack, back and cap limits accept zero and reject only negatives. For example,
                // 0.4 rounds to 0 and is accepted.
                int MaxStack = Convert.ToInt32((double)targetValue);
                return MaxStack < 0
                    ? null
                    : position.MaxStack == MaxStack
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : position.SetMaxStack(MaxStack);
            }
            case "MaxBack" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                int MaxBack = Convert.ToInt32((double)targetValue);
                return MaxBack < 0
                    ? null
                    : position.MaxBack == MaxBack
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : position.SetMaxBack(MaxBack);
            }
            case "MaxCaps" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                int MaxCaps = Convert.ToInt32((double)targetValue);
                return MaxCaps < 0
                    ? null
                    : position.MaxCaps == MaxCaps
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : position.SetMaxCaps(MaxCaps);
            }
            case "SideCapLinearFacings" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                int SideCapLinearFacings = Convert.ToInt32((double)targetValue);
                // Side cap linear facings accept zero. The doing also carries the fitting's
                // PositionsDetails result alongside the old and new counts.
                return SideCapLinearFacings < 0
                    ? null
                    : position.SideCapLinearFacings == SideCapLinearFacings
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(position.Planogram.Doc)
                        {
                            doingAction = "Change Side Cap Linear Facings",
                            referenceObject1 = position.SideCapLinearFacings,
                            referenceObject2 = SideCapLinearFacings,
                            targetObject = position, positionsDetails = position.Fitting.PositionsDetails()
                        };
            }
            case "SideCapRearFacings" when item is PositionObj && targetValue is double:
            {
                PositionObj position = item as PositionObj;
                int SideCapRearFacings = Convert.ToInt32((double)targetValue);
                // The equality test runs before validation, so a matching value reports NO CHANGE
                // even for a negative value or a fitting that is not a "Pallet". Otherwise either
                // of those returns null.
                if (position.SideCapRearFacings == SideCapRearFacings)
                    return new DoingObj(null) { doingAction = "NO CHANGE" };
                return SideCapRearFacings < 0 || position.Fitting.FittingType != "Pallet"
                    ? null
                    : new DoingObj(position.Planogram.Doc)
                    {
                        doingAction = "Change Side Cap Rear Facings",
                        referenceObject1 = position.SideCapRearFacings,
                        referenceObject2 = SideCapRearFacings,
                        targetObject = position, positionsDetails = position.Fitting.PositionsDetails()
                    };
            }
            case "SideCapToRight" when item is PositionObj && targetValue is bool:
            {
                PositionObj position = item as PositionObj;
                bool SideCapToRight = (bool)targetValue;
                // Only the new placement flag is carried; for a bool, the old value is its
                // negation.
                return SideCapToRight != position.SideCapToRight
                    ? new DoingObj(position.Planogram.Doc)
                    {
                        doingAction = "Change Side Cap Placement", referenceObject1 = SideCapToRight,
                        targetObject = position
                    }
                    : new DoingObj(null) { doingAction = "NO CHANGE" };
            }
            case "MerchStyle" or "SideCapMerchStyle" or "CapMerchStyle" when item is PositionObj && targetValue is string:
            {
                // The value is matched as a case-insensitive prefix, in the order listed, so
                // "trays" and "Tray pack" both give "Tray". Text that starts with none of the four
                // breaks out to null. The property name is passed on so it selects which style is
                // compared and changed.
                string strVal = new[] { "Unit", "Tray", "Case", "Other" }.FirstOrDefault(ms
                    => ((string)targetValue).StartsWith(ms, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(strVal))
                    return strVal == ((PositionObj)item).ExistingMerchStyle(aiPropertyName)
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : ((PositionObj)item).MerchandisingStyleDoing(strVal, aiPropertyName);
                break;
            }
            case "CapOrientation" or "Orientation" or "SideCapOrientation" when item is PositionObj &&
                                                                                targetValue is string:
            {
                // The order of faces defines the code: (face index + 1) * 4 + quarter turns, which
                // ranges from 4 for Front to 27 for Back turned three times.
                string[] faces = new[] { "Front", "Right", "Top", "Bottom", "Left", "Back" };
                string faceMatch = faces.FirstOrDefault(f
                    => ((string)targetValue).StartsWith(f, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(faceMatch))
                {
                    // Text after the face name must be an integer rotation, and empty text means
                    // 0. "Back 90" parses, but "Backwards" leaves "wards", which fails and breaks
                    // out to null.
                    string numPart = ((string)targetValue).Substring(faceMatch.Length).Trim();
                    if (numPart.Length == 0) numPart = "0";
                    if (int.TryParse(numPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rotation))
                    {
                        // The rotation is normalised into 0 to 359, divided by 90, rounded half to
                        // even and wrapped with % 4. Worked cases: "Right 90" gives 1 and target
                        // 9; "Top -90" gives 270, so 3 and target 15; 315 gives 3.5, which rounds
                        // to 4 and wraps to 0; 45 gives 0.5, which rounds to 0.
                        int rotInt = (int)Math.Round(((rotation % 360) + 360) % 360 / 90.0) % 4;
                        int target = (Array.IndexOf(faces, faceMatch) + 1) * 4 + rotInt;
                        int existing = ((PositionObj)item).FacingTypeOrientation(aiPropertyName);
                        return target != existing
                            ? ((PositionObj)item).SetAnOrientation(aiPropertyName, target)
                            : new DoingObj(null) { doingAction = "NO CHANGE" };
                    }
                }

                break;
            }
            case "PositionCover" when item is FittingObj && targetValue is double:
            {
                // The fraction is scaled by 10000 and clamped to the range 5000 to 10000: 0.75
                // gives 7500, 0.3 gives 5000 and 1.2 gives 10000. The old and new covers travel in
                // index1 and index2.
                int newCover = Math.Min(10000, Math.Max(5000, Convert.ToInt32((double)targetValue * 10000)));
                return newCover != ((FittingObj)item).PositionCover
                    ? new DoingObj(((FittingObj)item).Planogram.Doc)
                        {
                            doingAction = "Change Dimension", index1 = ((FittingObj)item).PositionCover,
                            index2 = newCover,
                            targetObject = item, doingReference = "Position Cover",
                            positionsDetails = ((FittingObj)item).PositionsDetails()
                        }
                    : new DoingObj(null) { doingAction = "NO CHANGE" };
            }
            // These row and cap settings are not changed through this method. Returning null here
            // also keeps them out of the reflection default.
            case "NormalRow" or "SqueezeCap" or "CapRearFacings" or "SqueezeSideCap" or "CapLinearFacings" or "RowX"
                or "RowY" or "SqueezeFacing" or "CapVerticalFacings" or "SideCapVerticalFacings":
                return null;
            // Changing the fitting type is not offered here.
            case "FittingType":
                return null;
            case "Flow" when item is FittingObj && targetValue is string:
            {
                string newValue = targetValue as string;
                // An empty string breaks out to null. Any other text is accepted without checking
                // it against a set of known flows.
                if (!string.IsNullOrEmpty(newValue))
                    return newValue == ((FittingObj)item).Flow
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(((FittingObj)item).Planogram.Doc)
                        {
                            doingAction = "Change Flow", targetObject = item,
                            referenceObject1 = ((FittingObj)item).Flow,
                            referenceObject2 = newValue, positionsDetails = ((FittingObj)item).PositionsDetails()
                        };
                break;
            }
            // A listed name reaches this point only when its typed case above rejected the item
            // type or the value type. Returning null keeps the reflection default from building a
            // generic change for it.
            case "ViewPoints" or "SelectedChannel" or "SelectedOutlet" or "X" or "Y" or "Z" or "BaseColor"
                or "BaseBorderColor" or "RiserColour" or "RiserBorderColour" or "Color" or "BorderColor" or "Text"
                or "LinearFacings" or "VerticalFacings" or "RearFacings" or "MaxStack" or "MaxBack" or "MaxCaps"
                or "SideCapLinearFacings" or "SideCapRearFacings" or "SideCapToRight" or "MerchStyle"
                or "SideCapMerchStyle" or "CapMerchStyle" or "CapOrientation" or "Orientation"
                or "SideCapOrientation" or "PositionCover" or "Flow":
                return null;
            default:
            {
                // Any other name is looked up by reflection as a public property of the item's
                // runtime type, matched case-sensitively. An unknown name returns null.
                PropertyInfo whatProperty = item.GetType().GetProperty(aiPropertyName);
                if (whatProperty == null)
                    return null;
                string targetColor = targetValue as string;
                // A string aimed at a property whose name contains "Colour" must parse as a
                // colour; any other result, or a parse exception, returns null. The original text,
                // not a normalised form, is what is compared and carried later.
                if (targetColor != null && whatProperty.Name.Contains("Colour"))
                {
                    try
                    {
                        if (!(ColorConverter.ConvertFromString(targetColor) is Color))
                            return null;
                    }
                    catch
                    {
                        return null;
                    }
                }

                object originalValue = whatProperty.GetValue(item);
                DocumentObj doc;
                // A double for a long property of a physical item is scaled by 1000, so 0.6
                // becomes 600, and is recorded as a dimension change. This test runs before the
                // product branch and the generic branches.
                if (targetValue is double && whatProperty.PropertyType.Name == "Int64" && item is PhysicalObj)
                {
                    long origLong = (long)whatProperty.GetValue(item);
                    long newLong = Convert.ToInt64((double)targetValue * 1000);
                    return origLong == newLong
                        ? new DoingObj(null) { doingAction = "NO CHANGE" }
                        : new DoingObj(((PhysicalObj)item).Planogram.Doc)
                        {
                            doingAction = "Change Dimension", targetObject = item, doingReference = aiPropertyName,
                            long1 = origLong, long2 = newLong
                        };
                }

                ProductObj product = item as ProductObj;
                // Product numbers take this branch only for properties with a setter. A product
                // property that is neither long nor int, or has no setter, falls through to the
                // generic comparisons.
                if (product != null && targetValue is double)
                {
                    double newValue = (double)targetValue;
                    if (whatProperty.SetMethod != null)
                    {
                        if (whatProperty.PropertyType.Name == "Int64" || whatProperty.PropertyType.Name == "Int32")
                        {
                            if (whatProperty.PropertyType.Name == "Int64")
                            {
                                long origLong = (long)whatProperty.GetValue(product);
                                long newLong = Convert.ToInt64(newValue * 1000);
                                // Long product values are scaled by 1000 and must be positive,
                                // except that zero is allowed for names starting with "Nest". For
                                // example, 0.0004 becomes 0, which is rejected unless the name
                                // starts with Nest.
                                if (newLong < 0L || newLong == 0L && !aiPropertyName.StartsWith("Nest"))
                                    return null;
                                return origLong == newLong
                                    ? new DoingObj(null) { doingAction = "NO CHANGE" }
                                    : new DoingObj(product.Doc)
                                    {
                                        doingAction = "Change Product Dimension",
                                        doingReference = aiPropertyName,
                                        referenceObject1 = whatProperty, targetObject = product,
                                        long1 = origLong, long2 = newLong
                                    };
                            }

                            // Int product values are rounded, not scaled, and zero is allowed only
                            // when the name contains "MaxStack". The PropertyInfo goes in
                            // referenceObject1, so the change names its property.
                            int origInt = (int)whatProperty.GetValue(product);
                            int newInt = Convert.ToInt32(newValue);
                            if (newInt < 0 || newInt == 0 && !aiPropertyName.Contains("MaxStack"))
                                return null;
                            return origInt == newInt
                                ? new DoingObj(null) { doingAction = "NO CHANGE" }
                                : new DoingObj(product.Doc)
                                {
                                    doingAction = "Change Product Configuration", doingReference = aiPropertyName,
                                    referenceObject1 = whatProperty,
                                    targetObject = product, index1 = origInt, index2 = newInt
                                };
                        }
                    }
                }

                if (targetValue != null)
                {
                    // The owning document is chosen by the item's type, and an item that is none
                    // of these three is cast to DocumentObj itself.
                    if (item is PhysicalObj)
                        doc = ((PhysicalObj)item).Planogram.Doc;
                    else if (item is ProductObj)
                        doc = ((ProductObj)item).Doc;
                    else if (item is PlanogramObj)
                        doc = ((PlanogramObj)item).Doc;
                    else
                        doc = (DocumentObj)item;
                    // Only simple type names are compared, so a string for a string property or a
                    // bool for a bool property passes, while a double for a long property does
                    // not. Equality uses object.Equals on the boxed values.
                    if (targetValue.GetType().Name == whatProperty.PropertyType.Name)
                    {
                        object originalValue1 = whatProperty.GetValue(item);
                        return Equals(originalValue1, targetValue)
                            ? new DoingObj(null) { doingAction = "NO CHANGE" }
                            : new DoingObj(doc)
                            {
                                doingAction = "AI Property Change", targetObject = item,
                                referenceObject1 = whatProperty,
                                referenceObject2 = originalValue1, referenceObject3 = targetValue
                            };
                    }

                    // A double aimed at an int property is rounded half to even, so 2.5 gives 2
                    // and 3.5 gives 4.
                    if (targetValue is double && whatProperty.PropertyType.Name == "Int32")
                    {
                        int origInt = (int)whatProperty.GetValue(item);
                        int newInt = Convert.ToInt32((double)targetValue);
                        return origInt == newInt
                            ? new DoingObj(null) { doingAction = "NO CHANGE" }
                            : new DoingObj(doc)
                            {
                                doingAction = "AI Property Change", targetObject = item,
                                referenceObject1 = whatProperty,
                                referenceObject2 = origInt, referenceObject3 = newInt
                            };
                    }
                }

                break;
            }
        }

        // Cases that break out, and a null or unmatched value in the default case, end here with
        // null.
        return null;
    }

    /// <summary>
    /// Builds a move of a position onto a row of the target fitting from named values. Each value
    /// passes through ExtractJsonElement and is used only when that yields a double, or a bool for
    /// NormalRow. The position's current rows and the fitting's MidX are the defaults for anything
    /// not supplied.
    /// </summary>
    private static DoingObj ManualRowsDoing(PositionObj position, FittingObj target,
        Dictionary<string, object> properties, bool justAdded)
    {
        // Only manual-flow fittings qualify, and any null argument or an empty fitting type
        // returns null.
        if (position == null || target == null || properties == null || target.Flow != "Manual" ||
            string.IsNullOrEmpty(target.FittingType)) return null;
        // Any fitting type starting with "Pegboard" counts as a pegboard; the only other type
        // accepted is exactly "Chest".
        bool isPegboard = target.FittingType.StartsWith("Pegboard");
        if (!isPegboard && target.FittingType != "Chest") return null;
        // At least one of RowX, RowY or RowZ must be present; NormalRow or X alone produces no
        // move.
        if (!properties.Keys.Any(k => k == "RowX" || k == "RowY" || k == "RowZ")) return null;
        int newRowX = position.RowX;
        int newRowY = position.RowY;
        // A just-added position starts as a normal row whatever its stored flag, although an
        // explicit NormalRow value in the properties still overrides it.
        bool newNormalRow = justAdded || position.NormalRow;
        long newX = target.MidX;
        foreach (var kv in properties)
        {
            // Values that do not extract to the expected type are ignored and leave their defaults
            // in place.
            switch (kv.Key)
            {
                case "RowX" when ExtractJsonElement(kv.Value) is double rowX:
                    newRowX = Convert.ToInt32(rowX);
                    break;
                case "RowY" when ExtractJsonElement(kv.Value) is double rowY:
                    newRowY = Convert.ToInt32(rowY);
                    break;
                // On a chest, RowZ supplies the second row index; a pegboard ignores RowZ.
                case "RowZ" when !isPegboard && ExtractJsonElement(kv.Value) is double rowZ:
                    newRowY = Convert.ToInt32(rowZ);
                    break;
                case "NormalRow" when ExtractJsonElement(kv.Value) is bool normalRow:
                    newNormalRow = normalRow;
                    break;
                // X is scaled by 1000 and used only on a chest, so 0.35 becomes 350.
                case "X" when !isPegboard && ExtractJsonElement(kv.Value) is double valX:
                    newX = Convert.ToInt64(valX * 1000);
                    break;
            }
        }

        // Both kinds carry target in the first two reference slots and the row indexes in index1
        // and index2. A pegboard move adds the normal-row flag and the fitting's PositionsDetails.
        // A chest move adds the X value and is labelled "Insert Row Z" when another position on
        // the fitting already uses the new RowX, otherwise "Insert Row X".
        return isPegboard
            ? new DoingObj(position.Planogram.Doc)
            {
                doingAction = "Move Position Pegboard", targetObject = position, index1 = newRowX,
                index2 = newRowY, referenceObject1 = target, referenceObject2 = target,
                referenceObject3 = newNormalRow, positionsDetails = target.PositionsDetails()
            }
            : new DoingObj(position.Planogram.Doc)
            {
                doingAction = "Move Position Chest", targetObject = position, index1 = newRowX,
                index2 = newRowY, referenceObject1 = target, referenceObject2 = target, referenceObject3 = newX,
                doingReference = "Insert Row " + (target.Positions.Any(psn => psn != position && psn.RowX == newRowX)
                    ? "Z"
                    : "X")
            };
    }

    #endregion
}
