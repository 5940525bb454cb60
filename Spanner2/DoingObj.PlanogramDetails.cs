/*
 * Undo and redo handlers for planogram details, planogram and product classifications, sales data
 * changes, planogram pasting and grouped merchandising steps. Each handler takes asUndo: true puts
 * back the old values held on this DoingObj, false applies the new ones. The values travel in the
 * loosely typed fields targetObject, referenceObject1 to referenceObject9, index1, index2 and
 * doingReference, so most handlers check runtime types first and skip work when they don't match.
 * ScaleMeasure, SalesDataImport and PastePlanogram store data on their forward run
 * (referenceObject3, referenceObject8, index1), so the forward run must come before its undo. Some
 * handlers build or hold other DoingObj steps and run them through DoingDo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Reflection;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// Applies a list of (property name, old value, new value) tuples to one planogram, or
        /// splits a multi-planogram list into single-property steps. A value whose runtime type
        /// differs from the property's type makes the unboxing cast throw; an int stored where a
        /// double is expected is one example.
        /// </summary>
        public void ChangePlanogramDetails(bool asUndo)
        {
            // The single-planogram form requires the target to be a PlanogramObj and the list to
            // hold three-item tuples. Otherwise the code falls through to the four-item
            // multi-planogram form.
            if(this.targetObject is PlanogramObj && this.referenceObject1 is List<Tuple<string, object, object>>)
            {
                PlanogramObj EditPlan = (PlanogramObj)this.targetObject;
                foreach (Tuple<string, object, object> tple in (List<Tuple<string, object, object>>)this.referenceObject1)
                {
                    // Property names are matched exactly and by case. A name with no case, such as
                    // "name", is ignored without an error.
                    switch(tple.Item1)
                    {
                        case "Name":
                            EditPlan.Name = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "Group":
                            EditPlan.Group = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "Department":
                            EditPlan.Department = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "Category":
                            EditPlan.Category = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "SubCategory":
                            EditPlan.SubCategory = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "Cluster":
                            EditPlan.Cluster = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "Region":
                            EditPlan.Region = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "Status":
                            EditPlan.Status = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        case "SelectedOutletIndex":
                            EditPlan.SelectedOutletIndex = asUndo ? (int)tple.Item2 : (int)tple.Item3;
                            break;
                        case "SelectedChannelIndex":
                            EditPlan.SelectedChannelIndex = asUndo ? (int)tple.Item2 : (int)tple.Item3;
                            break;
                        case "Stores":
                            EditPlan.Stores = asUndo ? (int)tple.Item2 : (int)tple.Item3;
                            break;
                        case "Weighted":
                            EditPlan.Weighted = asUndo ? (double)tple.Item2 : (double)tple.Item3;
                            break;
                        case "Comments":
                            EditPlan.Comments = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                        // The three inventory settings also tell the first selected object, if it
                        // is a PositionObj, that its inventory model changed. That way its derived
                        // figures follow the new rule without a reselect.
                        case "CaseRule":
                            EditPlan.CaseRule = asUndo ? (double)tple.Item2 : (double)tple.Item3;
                            // The null and count checks stop the [0] index from throwing when
                            // nothing is selected.
                            if (EditPlan.SelectedObject != null && EditPlan.SelectedObject.Count > 0 && EditPlan.SelectedObject[0] is PositionObj)
                            {
                                ((PositionObj)EditPlan.SelectedObject[0]).InventoryModelPropertyChanged();
                            }
                            break;
                        case "MinimumDaysCover":
                            EditPlan.MinimumDaysCover = asUndo ? (double)tple.Item2 : (double)tple.Item3;
                            if (EditPlan.SelectedObject != null && EditPlan.SelectedObject.Count > 0 && EditPlan.SelectedObject[0] is PositionObj)
                            {
                                ((PositionObj)EditPlan.SelectedObject[0]).InventoryModelPropertyChanged();
                            }
                            break;
                        case "DesiredDaysCover":
                            EditPlan.DesiredDaysCover = asUndo ? (double)tple.Item2 : (double)tple.Item3;
                            if (EditPlan.SelectedObject != null && EditPlan.SelectedObject.Count > 0 && EditPlan.SelectedObject[0] is PositionObj)
                            {
                                ((PositionObj)EditPlan.SelectedObject[0]).InventoryModelPropertyChanged();
                            }
                            break;
                        // Rotations can be stored as a list of long lists or as a string. The list
                        // form clears the planogram's Rotations and adds each inner list. The
                        // string form goes through RotationsStrings and is used only when both
                        // stored values are strings.
                        case "Rotations":
                            if (asUndo && tple.Item2 is List<List<long>>)
                            {
                                // The inner lists are added by reference, so the stored lists and
                                // the planogram's Rotations share the same inner List<long>
                                // objects.
                                List<List<long>> PrevRotations = (List<List<long>>)tple.Item2;
                                EditPlan.Rotations.Clear();
                                PrevRotations.ForEach(rt => EditPlan.Rotations.Add(rt));
                            }
                            else if (tple.Item3 is List<List<long>>)
                            {
                                List<List<long>> NewRotations = (List<List<long>>)tple.Item3;
                                EditPlan.Rotations.Clear();
                                NewRotations.ForEach(rt => EditPlan.Rotations.Add(rt));
                            }
                            else if(tple.Item2 is string && tple.Item3 is string)
                            {
                                EditPlan.RotationsStrings = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            }
                            break;
                        case "Viewpoints":
                            EditPlan.ViewPointsStrings = asUndo ? (string)tple.Item2 : (string)tple.Item3;
                            break;
                    }  
                }
            }
            else if(this.referenceObject1 is List<Tuple<PlanogramObj, string, object, object>>)
            {
                // Each (planogram, property, old, new) entry becomes its own one-entry step with
                // the "Change Planogram Details" action. That step runs through DoingDo in the
                // same direction, so every planogram goes through the single-planogram branch
                // above.
                foreach(Tuple<PlanogramObj, string, object, object> chng in (List<Tuple<PlanogramObj, string, object, object>>)this.referenceObject1)
                {
                    DoingObj XDo = new DoingObj(this.doc) { doingAction = "Change Planogram Details" ,targetObject = chng.Item1, referenceObject1 = new List<Tuple<string, object, object>>() { new Tuple<string, object, object>(chng.Item2, chng.Item3, chng.Item4) } };
                    XDo.DoingDo(asUndo);

                }
                // A chained step in referenceObject2 runs after all the detail changes, in the
                // same direction as them.
                if(this.referenceObject2 is DoingObj)
                {
                    ((DoingObj)this.referenceObject2).DoingDo(asUndo);
                }
            }
        }


        /// <summary>
        /// Shows or hides a point of sale by switching its DisAppear flag. The old flag is in
        /// referenceObject1 and the new one in referenceObject2.
        /// </summary>
        public void PointofSaleDisappear(bool asUndo)
        {
            // The PointOfSaleObj cast is reached only when typeIndex is 4, so that value is what
            // marks a point of sale here.
            if (this.targetObject is PhysicalObj && ((PhysicalObj)this.targetObject).typeIndex == 4)
            {
                PointOfSaleObj POS = (PointOfSaleObj)this.targetObject;
                POS.DisAppear = asUndo ? (bool)this.referenceObject1 : (bool)this.referenceObject2;
                // Only the reappearing case sets visibility here: each 3D model that has a UI
                // element is made Visible. Nothing on this path hides models when DisAppear
                // becomes true.
                if(POS.DisAppear == false)
                {
                    if(POS.threeDModels.Any(mdl => mdl.ui3D != null)) POS.threeDModels.Where(mdl => mdl.ui3D != null).Select(mdl => mdl.ui3D).ToList().ForEach(ui => ui.Visibility = Visibility.Visible);
                }
                // The refresh goes through a chain of Planogram, Doc, App and Main. Any exception
                // on it, a null in the chain among them, is swallowed, so the flag change stands
                // even when no view refresh happens.
                try
                {
                    MainWindow pMain = POS.Planogram.Doc.App.Main;
                    pMain.PointOfSaleDisAppearViewRefresh();
                }
                catch
                {
                    
                }
            }
        } 


        /// <summary>
        /// Sets SelectedOutletIndex on several planograms from (planogram, old index, new index)
        /// tuples.
        /// </summary>
        public void ChangePlanogramsOutlet(bool asUndo)
        {
            if (this.targetObject is List<Tuple<PlanogramObj, int, int>>)
            {
                ((List<Tuple<PlanogramObj, int, int>>)this.targetObject).ForEach(ch => ch.Item1.SelectedOutletIndex = asUndo ? ch.Item2 : ch.Item3);
            }
        }


        /// <summary>
        /// Sets SelectedChannelIndex on several planograms from (planogram, old index, new index)
        /// tuples.
        /// </summary>
        public void ChangePlanogramsChannel(bool asUndo)
        {
            if (this.targetObject is List<Tuple<PlanogramObj, int, int>>)
            {
                ((List<Tuple<PlanogramObj, int, int>>)this.targetObject).ForEach(ch => ch.Item1.SelectedChannelIndex = asUndo ? ch.Item2 : ch.Item3);
            }
        }


        /// <summary>
        /// Single-planogram outlet change: index1 holds the old outlet index and index2 the new
        /// one.
        /// </summary>
        public void ChangePlanogramOutlet(bool asUndo)
        {
            if(this.targetObject is PlanogramObj)
            {
                ((PlanogramObj)this.targetObject).SelectedOutletIndex = asUndo ? this.index1 : this.index2;
            }
        }


        /// <summary>
        /// Single-planogram channel change: index1 holds the old channel index and index2 the new
        /// one.
        /// </summary>
        public void ChangePlanogramChannel(bool asUndo)
        {
            if (this.targetObject is PlanogramObj)
            {
                 ((PlanogramObj)this.targetObject).SelectedChannelIndex = asUndo ? this.index1 : this.index2;
            }
        }


        /// <summary>
        /// Sets Status on several planograms from (planogram, old status, new status) tuples.
        /// </summary>
        public void ChangePlanogramsStatus(bool asUndo)
        {
            if(this.targetObject is List<Tuple<PlanogramObj, string, string>>)
            {
                foreach(Tuple<PlanogramObj, string, string> chng in (List<Tuple<PlanogramObj, string, string>>)this.targetObject)
                {
                    chng.Item1.Status = asUndo ? chng.Item2 : chng.Item3;
                }
            }
        }


        /// <summary>
        /// The old status is in referenceObject1 and the new status in referenceObject2. A null in
        /// either field fails the "is string" test, so nothing changes in either direction.
        /// </summary>
        public void ChangePlanogramStatus(bool asUndo)
        {
            if(this.targetObject is PlanogramObj && this.referenceObject1 is string && this.referenceObject2 is string)
            {
                ((PlanogramObj)this.targetObject).Status = asUndo ? (string)this.referenceObject1 : (string)this.referenceObject2;
            } 
        }


        /// <summary>
        /// Sets one string property, given by the PropertyInfo in referenceObject1, on a single
        /// planogram. referenceObject2 holds the old value and referenceObject3 the new one.
        /// </summary>
        public void ChangePlanogramClassification(bool asUndo)
        {
            if(this.targetObject is PlanogramObj && this.referenceObject1 is PropertyInfo && this.referenceObject2 is string && this.referenceObject3 is string)
            {
                ((PropertyInfo)this.referenceObject1).SetValue(this.targetObject, asUndo ? (string)this.referenceObject2 : (string)this.referenceObject3);
            }
        }


        /// <summary>
        /// Sets one classification property on many planograms. On undo each planogram gets its own
        /// old value back; on redo every planogram gets the single new value in referenceObject3.
        /// </summary>
        public void ChangePlanogramsClassification(bool asUndo)
        {
            // targetObject must contain at least one PlanogramObj; items of other types in the
            // list are dropped by OfType.
            if (this.targetObject is List<object> && ((List<object>)this.targetObject).OfType<PlanogramObj>().Count() > 0 && this.referenceObject1 is PropertyInfo && this.referenceObject2 is List<object> && this.referenceObject3 is string)
            {
                List<PlanogramObj> PlanogramTargets = ((List<object>)this.targetObject).OfType<PlanogramObj>().ToList();
                PropertyInfo PropertyTarget = (PropertyInfo)this.referenceObject1;
                // The old values are paired with the planograms by position. For example,
                // planograms [A, B] with old values ["X", "Y"] undo to A = "X" and B = "Y".
                List<string> PreviousValues = ((List<object>)this.referenceObject2).OfType<string>().ToList();

                // When the counts differ, neither direction sets anything. The filters below are
                // still refreshed.
                if (PreviousValues.Count == PlanogramTargets.Count)
                {
                    if (asUndo) { for (int i = 0; i < PlanogramTargets.Count; i++) { PropertyTarget.SetValue(PlanogramTargets[i], PreviousValues[i]); } }
                    else { foreach (PlanogramObj pln in PlanogramTargets) { PropertyTarget.SetValue(pln, this.referenceObject3); } }
                }
                // Planogram filter options are rebuilt because the set of values for the changed
                // property may have grown or shrunk.
                foreach (PlanogramSelectionObj pfn in doc.PlanogramFilter) { pfn.UpdateOptions(); }
            }
        }


        /// <summary>
        /// Changes one entry of a product's Classifications list. The position is index1, the old
        /// value is in referenceObject1 and the new one in referenceObject2.
        /// </summary>
        public void ChangeProductClassification(bool asUndo)
        {
            if((this.targetObject is ProductObj) && (this.referenceObject1 is string) && (this.referenceObject2 is string))
            {
                ProductObj ProTarg = (ProductObj)this.targetObject;
                // When index1 is outside the list, the value is left alone, but the highlight
                // below is still refreshed.
                if (this.index1 >= 0 && this.index1 < ProTarg.Classifications.Count)
                {
                    ProTarg.Classifications[this.index1] = asUndo ? (string)this.referenceObject1 : (string)this.referenceObject2;
                }
                // The highlight is recomputed only when it colours by classification, because only
                // then does this change affect it.
                if (doc.Highlight.Type == "Classification") doc.Highlight.UpdateHighlight(doc);
            }
        }


        /// <summary>
        /// Changes the classification at position index1 on every listed product. Each product gets
        /// the same value: the first entry of the old-value list on undo, or the string in
        /// referenceObject2 on redo.
        /// </summary>
        public void ChangeProductsClassification(bool asUndo)
        {
            if ((this.targetObject is List<ProductObj>) && this.referenceObject1 is List<string> && this.referenceObject2 is string)
            {
                List<ProductObj> Products = (List<ProductObj>)this.targetObject;
                foreach (ProductObj pro in Products)
                {
                    // Products whose Classifications list is too short for index1 are skipped one
                    // by one; the others are still updated.
                    if (index1 >= 0 && index1 < pro.Classifications.Count)
                    {
                        if (asUndo)
                        {
                            if (this.referenceObject1 is string)
                            {
                                pro.Classifications[this.index1] = (string)this.referenceObject1;
                            }
                            else if (this.referenceObject1 is List<string>)
                            {
                                // When the old-value list is empty, the product's classification
                                // stays unchanged on undo.
                                if (((List<string>)this.referenceObject1).Count > 0) pro.Classifications[this.index1] = ((List<string>)this.referenceObject1)[0];
                            }
                        }
                        else
                        {
                            if (this.referenceObject2 is string)
                            {
                                pro.Classifications[this.index1] = (string)this.referenceObject2;
                            }
                            else if (this.referenceObject2 is List<string>)
                            {
                                if (((List<string>)this.referenceObject2).Count > 0) pro.Classifications[this.index1] = ((List<string>)this.referenceObject2)[0];
                            }
                        }
                    }
                }
                if (doc.Highlight.Type == "Classification") doc.Highlight.UpdateHighlight(doc);
            }
        }


        /// <summary>
        /// Sets planogram properties by name through reflection and can also reorder the document's
        /// planogram list. Filter options are refreshed in every case, even when neither list is
        /// present.
        /// </summary>
        public void ChangePlanogramsDetails(bool asUndo)
        {
            if(this.referenceObject1 != null && this.referenceObject1 is List<Tuple<PlanogramObj, string, object, object>>)
            {
                foreach(Tuple<PlanogramObj, string, object, object> tpl in (List<Tuple<PlanogramObj, string, object, object>>)this.referenceObject1)
                {
                    // GetProperty looks up a public property by its exact name. An unknown name
                    // gives null and that entry is skipped.
                    PropertyInfo Target = typeof(PlanogramObj).GetProperty(tpl.Item2);
                    if (Target != null)
                    {
                        // SetValue throws if the stored value can't be assigned to the property's
                        // type.
                        Target.SetValue(tpl.Item1, asUndo ? tpl.Item3 : tpl.Item4);
                    }
                }
            }
            // Each movement entry holds a planogram with its old position (Item2) and its new
            // position (Item3). The list is sorted by the position for the chosen direction and
            // the collection is rebuilt in that order. For example, entries (A,0,2), (B,1,0) and
            // (C,2,1) give B, C, A on redo and A, B, C on undo.
            if (this.referenceObject2 != null && this.referenceObject2 is List<Tuple<PlanogramObj, int, int>>)
            {
                // The selection is read before the Clear, which may change SelectedPlanogram, and
                // it is restored afterwards.
                PlanogramObj SelectedPlan = this.doc.SelectedPlanogram;
                List<Tuple<PlanogramObj, int, int>> MovementList = (List<Tuple<PlanogramObj, int, int>>)this.referenceObject2;
                if (asUndo) { MovementList = MovementList.OrderBy(fn => fn.Item2).ToList(); } else { MovementList = MovementList.OrderBy(fn => fn.Item3).ToList(); }
                this.doc.Planograms.Clear();
                // After the rebuild the collection holds just the planograms named in the movement
                // list.
                MovementList.ForEach(pln => this.doc.Planograms.Add(pln.Item1));
                if (SelectedPlan != null) doc.SelectedPlanogram = SelectedPlan;
            }
            foreach (PlanogramSelectionObj sdc in this.doc.PlanogramFilter) { sdc.UpdateOptions(); }
        }


        /// <summary>
        /// Multiplies chosen sales columns of every product by a factor, or restores the saved
        /// values on undo. referenceObject1 holds the column indices, referenceObject2 the factor
        /// and referenceObject3 the saved values.
        /// </summary>
        public void ScaleMeasure(bool asUndo)
        {
            if(this.referenceObject1 is List<int>)
            {
                List<int> sales = (List<int>)this.referenceObject1;
                if(this.referenceObject2 is double)
                {
                    double factor = (double)this.referenceObject2;
                    // Undo writes back each saved (product, index, value) tuple, so it depends on
                    // an earlier forward run having filled referenceObject3.
                    if(asUndo && this.referenceObject3 is List<Tuple<ProductObj, int, double>>)
                    {
                        List<Tuple<ProductObj, int, double>> savedValue = (List<Tuple<ProductObj, int, double>>)this.referenceObject3;
                        savedValue.ForEach(tpl => tpl.Item1.Sales[tpl.Item2] = tpl.Item3);
                    }
                    else if(!asUndo)
                    {
                        // Each forward run records the values before scaling them. For example,
                        // factor 1.1 on a value of 100 records 100 and stores 110, and undo puts
                        // back 100.
                        List<Tuple<ProductObj, int, double>> notSaved = new List<Tuple<ProductObj, int, double>>();
                        foreach(ProductObj prd in doc.Products)
                        {
                            foreach(int index in sales)
                            {
                                // Indices outside the product's sales array are skipped, so a
                                // short array doesn't throw.
                                if(index > -1 && index < prd.Sales.Length) 
                                {
                                    notSaved.Add(new Tuple<ProductObj, int, double>(prd, index, prd.Sales[index]));
                                    prd.Sales[index] *= factor;
                                } 
                            }
                        }
                        // The record replaces any earlier one, so redo after undo records the
                        // values as they are at that point.
                        this.referenceObject3 = (notSaved);
                    }
                }
            }
            // Navigator figures and sales predictions are refreshed even when the type checks
            // above failed.
            doc.RefreshNavigatorSalesData();
            doc.PredictSales(); 
        } 

        /// <summary>
        /// Applies or reverts a sales data import: prerequisite steps, new products, new outlets,
        /// resized sales arrays, cleared or updated sales, product matches, indexed properties,
        /// column swaps and one chained step. The work runs in a fixed order because later parts
        /// index into arrays sized by earlier parts.
        /// </summary>
        public void SalesDataImport(bool asUndo)
        {
            

            // Prerequisite steps in referenceObject6 run forward first. A step with a
            // doingReference runs only when no measure already has that code; the comparison
            // ignores case, so "abc" matches "ABC".
            if(this.referenceObject6 is List<DoingObj>)
            {
                foreach (DoingObj preDo in (List<DoingObj>)this.referenceObject6)
                {
                    if (String.IsNullOrEmpty(preDo.doingReference))
                    {
                        preDo.DoingDo(false);
                    }
                    else
                    {
                        if (!doc.Measures.Where(m => string.Equals(m.Code, preDo.doingReference, StringComparison.OrdinalIgnoreCase)).Any())
                        {
                            preDo.DoingDo(false);
                        }
                    }
                }
            }

            //Have to do the list<DO> first then do the sales

            if (this.referenceObject1 is List<string> && this.referenceObject2 is List<Tuple<ProductObj, int, double, double>> && this.referenceObject3 is List<Tuple<ProductObj, int, string, string>> && this.referenceObject4 is List<Tuple<ProductObj, string>>)
            {
                List<string> NewOutlets = (List<string>)this.referenceObject1;
                int undoSalesLength = this.index1;
                int newSalesLength = this.index2;
                string method = this.doingReference;
                if (this.referenceObject5 != null)
                {
                    // When referenceObject5 is a product list, it holds the products the import
                    // created. They are removed on undo and added on redo.
                    if (this.referenceObject5 is List<ProductObj>)
                    {
                            List<ProductObj> NewProducts = (List<ProductObj>)this.referenceObject5;
                            if (asUndo) { NewProducts.ForEach(ap => doc.Products.Remove(ap)); }
                            else NewProducts.ForEach(ap => doc.Products.Add(ap));
                    }
                }
                if (NewOutlets.Count > 0)
                {
                    // Adding outlets grows each product's sales array to newSalesLength and copies
                    // the first undoSalesLength values. For example, lengths 8 and 12 keep entries
                    // 0 to 7 and leave entries 8 to 11 at zero.
                    if (!asUndo)
                    {
                        int oldOutletCount = doc.Outlets.Count;
                        NewOutlets.ForEach(ou => doc.Outlets.Add(ou));
                        int newOutletCount = doc.Outlets.Count;
                        foreach (ProductObj prd in doc.Products)
                        {
                            double[] newSales = new double[newSalesLength];
                            Array.Copy(prd.Sales, newSales, undoSalesLength);
                            prd.Sales = newSales;
                        }
                        // With the "Update" method, InitialiseSales is called for each new
                        // outlet's index on every product. Other methods keep the zeros from the
                        // resize.
                        if (method == "Update")
                        {
                            for (int i = oldOutletCount; i < newOutletCount; i++)
                            {
                                foreach (ProductObj prd in doc.Products)
                                {
                                    prd.InitialiseSales(i);
                                }
                            }
                        }
                    }
                }
                // For the two clear methods, referenceObject5 holds each product's whole sales
                // array from before the clear. Undo puts that array back in place; redo calls
                // InitialiseSales() on each product.
                if (method == "Clear All" || method == "Clear Matched")
                {
                    if(this.referenceObject5 is List<Tuple<ProductObj, double[]>>)
                    {
                        List<Tuple<ProductObj, double[]>> SavedSales =(List<Tuple<ProductObj, double[]>>)this.referenceObject5;
                        if (asUndo) { SavedSales.ForEach(rv => rv.Item1.Sales = rv.Item2); }
                        else { SavedSales.ForEach(clr => clr.Item1.InitialiseSales()); }
                    }
                }
                List<Tuple<ProductObj, string>> productsWithMatches = (List<Tuple<ProductObj, string>>)this.referenceObject4;
                // Match strings are added on redo and removed on undo. Remove takes out only the
                // first matching entry.
                if (asUndo) { productsWithMatches.ForEach(nm => nm.Item1.Matches.Remove(nm.Item2)); } else { productsWithMatches.ForEach(nm => nm.Item1.Matches.Add(nm.Item2)); }
                List<Tuple<ProductObj, int, double, double>> existingSalesValues = (List<Tuple<ProductObj, int, double, double>>)this.referenceObject2;
                // Each tuple is (product, sales index, old value, new value). Undo restores old
                // values only for the "Update" method and only below undoSalesLength, because
                // higher indices belong to columns that are truncated below.
                if (asUndo && method == "Update") { existingSalesValues.Where(ssu => ssu.Item2 < undoSalesLength).ToList().ForEach(ssu => ssu.Item1.Sales[ssu.Item2] = ssu.Item3); }
                else if(!asUndo) { existingSalesValues.ForEach(ssu => ssu.Item1.Sales[ssu.Item2] = ssu.Item4); }

                List<Tuple<ProductObj, int, string, string>> singleProperties = (List<Tuple<ProductObj, int, string, string>>)this.referenceObject3;
                // Each tuple is (product, property index, old string, new string) and is applied
                // through UpdateIndexedProperty in the chosen direction.
                if (asUndo) { singleProperties.ForEach(spu => SpannerFunctions.UpdateIndexedProperty(spu.Item1, spu.Item2, spu.Item3)); }
                else { singleProperties.ForEach(spu => SpannerFunctions.UpdateIndexedProperty(spu.Item1, spu.Item2, spu.Item4)); }
                // "Update" and "Clear Matched" recalculate only the products that have sales
                // records; the other methods recalculate the whole document.
                if (method == "Update" || method == "Clear Matched") { existingSalesValues.ForEach(ssu => ssu.Item1.Calculate()); }
                else { doc.Calculate(); }
                // On undo, outlets are removed and arrays are truncated only after the values
                // above are restored and recalculated. The Array.Copy therefore reads an array
                // that is still at least undoSalesLength long.
                if (NewOutlets.Count > 0 & asUndo)
                {
                    NewOutlets.ForEach(ou => doc.Outlets.Remove(ou));
                    foreach (ProductObj prd in doc.Products)
                    {
                        double[] newSales = new double[undoSalesLength];
                        Array.Copy(prd.Sales, newSales, undoSalesLength);
                        prd.Sales = newSales;
                    }
                }
            }

            if(this.referenceObject8 is List<Tuple<ProductObj, int, double, double>>)
            {
                // Recorded swaps are replayed only for indices below this bound. For example, 3
                // measures and 5 outlets give 60, so indices 0 to 59 are written.
                int maxSalesIndex = doc.Measures.Count * doc.Outlets.Count * 4;
                foreach(Tuple<ProductObj, int, double, double> swp in ((List<Tuple<ProductObj, int, double, double>>)this.referenceObject8).Where(pcl => pcl.Item2 > -1 && pcl.Item2 < maxSalesIndex).ToList())
                {
                    swp.Item1.Sales[swp.Item2] = asUndo ? swp.Item3 : swp.Item4;
                }
            }
            else if (!asUndo)
            {
                // The first forward run has no record yet. It copies the column at Item1[i] into
                // the column at Item2[i] for each pair and records the overwritten value and the
                // copied value.
                if(this.referenceObject7 is Tuple<List<int>, List<int>>)
                {
                    Tuple<List<int>, List<int>> swapParameters = (Tuple<List<int>, List<int>>)this.referenceObject7;
                    List<Tuple<ProductObj, int, double, double>> swapped = new List<Tuple<ProductObj, int, double, double>>();
                    foreach (ProductObj prd in doc.Products)
                    {
                        for (int i = 0; i < swapParameters.Item1.Count; i++)
                        {
                            // Any failure for one pair, such as an index out of range or an Item2
                            // list shorter than Item1, is swallowed, and that pair is skipped for
                            // that product.
                            try
                            {
                                double previousValue = prd.Sales[swapParameters.Item2[i]];
                                prd.Sales[swapParameters.Item2[i]] = prd.Sales[swapParameters.Item1[i]];
                                swapped.Add(new Tuple<ProductObj, int, double, double>(prd, swapParameters.Item2[i], previousValue, prd.Sales[swapParameters.Item1[i]]));
                            }
                            catch
                            {

                            }
                        }
                    }
                    // Storing the record means later undo and redo runs take the replay branch
                    // above instead of swapping again.
                    this.referenceObject8 = swapped;
                }
            }


            // Every prerequisite step is undone here in reverse order, whatever the direction,
            // after the import data has been applied.
            if (this.referenceObject6 is List<DoingObj>)
            {
                for (int i = ((List<DoingObj>)this.referenceObject6).Count - 1; i >= 0; i--)
                {
                    ((List<DoingObj>)this.referenceObject6)[i].DoingDo(true);
                }
            }
            // A chained step in referenceObject9 runs last, in the same direction.
            if(this.referenceObject9 is DoingObj)
            {
                ((DoingObj)this.referenceObject9).DoingDo(asUndo);
            }
            doc.RefreshNavigatorSalesData();
            doc.PredictSales();
        }

        /// <summary>
        /// Adds a pasted planogram and the products it needs, and can also replace an existing
        /// planogram, or reverses all of this on undo.
        /// </summary>
        public void PastePlanogram(bool asUndo)
        {
            if(this.referenceObject1 is List<ProductObj>)
            {
                List<ProductObj> Products = (List<ProductObj>)this.referenceObject1;
                if (asUndo)
                {
                    // Products are matched to the document's products by ID. Undo removes each
                    // listed product whose ID is present; redo adds only listed products whose ID
                    // is absent, so repeated redos don't duplicate products.
                    Products.GroupJoin(doc.Products, pr => pr.ID, dp => dp.ID, (pr, dp) => new { pr, count = dp.Count() }).Where(fn => fn.count > 0).ToList().ForEach(fn => doc.Products.Remove(fn.pr));
                }
                else
                {
                    Products.GroupJoin(doc.Products, pr => pr.ID, dp => dp.ID, (pr, dp) => new { pr, count = dp.Count() }).Where(fn => fn.count == 0).ToList().ForEach(fn => doc.Products.Add(fn.pr));
                }
            }
            if (this.targetObject is PlanogramObj)
            {
                if (asUndo)
                {
                    // The index is read before the removal so that the planogram just before the
                    // removed one can be selected. For example, removing the selected planogram at
                    // index 3 selects the one that was at index 2.
                    int planoIndex = doc.Planograms.IndexOf((PlanogramObj)this.targetObject);
                    doc.Planograms.Remove((PlanogramObj)this.targetObject);
                    if (doc.SelectedPlanogram == (PlanogramObj)this.targetObject)
                    {
                        if (doc.Planograms.Count == 0) doc.SelectedPlanogram = null;
                        else if(planoIndex > 0) doc.SelectedPlanogram = doc.Planograms[planoIndex - 1];
                        else doc.SelectedPlanogram = doc.Planograms.First();
                    }
                }
                else
                {
                    doc.Planograms.Add((PlanogramObj)this.targetObject);
                    doc.SelectedPlanogram = (PlanogramObj)this.targetObject;
                }
            }
            if(this.referenceObject2 is PlanogramObj)
            {
                if (!asUndo)
                {
                    // The replaced planogram's position goes into index1, and whether it was
                    // selected goes into referenceObject3. Undo reads both, so the forward run
                    // must come first.
                    this.index1 = doc.Planograms.IndexOf((PlanogramObj)this.referenceObject2);
                    doc.Planograms.Remove((PlanogramObj)this.referenceObject2);
                    if (doc.SelectedPlanogram == (PlanogramObj)this.referenceObject2)
                    {
                        this.referenceObject3 = true;
                        if (doc.Planograms.Count == 0) doc.SelectedPlanogram = null;
                        else if (this.index1 > 0) doc.SelectedPlanogram = doc.Planograms[this.index1 - 1];
                        else doc.SelectedPlanogram = doc.Planograms.First();
                    }
                    else this.referenceObject3 = false;
                }
                else
                {
                    // Insert puts the planogram back at its old position and reselects it only if
                    // it was selected before.
                    doc.Planograms.Insert(this.index1, (PlanogramObj)this.referenceObject2);
                    if ((bool)this.referenceObject3) doc.SelectedPlanogram = (PlanogramObj)this.referenceObject2;
                }
            }
            // After an undo, the first planogram is selected when the selection is empty or no
            // longer in the list.
            if (asUndo)
            {
                if (doc.SelectedPlanogram == null || !doc.Planograms.Contains(doc.SelectedPlanogram))
                {
                    if (doc.Planograms.Count > 0) doc.SelectedPlanogram = doc.Planograms.First();
                }
            }
        }

        /// <summary>
        /// Runs a list of merchandising steps as one action. Redo runs them in order; undo runs
        /// them from last to first, so each step is undone after the steps that came later.
        /// </summary>
        public void OtherMerchPositions(bool asUndo)
        {
            if(this.referenceObject1 is List<DoingObj>)
            {
                List<DoingObj> doList = (List<DoingObj>)this.referenceObject1;
                if (asUndo) { for (int i = doList.Count - 1; i >= 0; i--) { doList[i].DoingDo(true); } }
                else { doList.ForEach(d => d.DoingDo(false)); }
            }
        }
    }
}
