/*
 * Lets the user match substitution gaps to products, undo such matches, and record each change so
 * closing the window can turn it into one undo step. Matching a gap either points its substitution
 * values at the chosen product or, where that product already appears, folds them into the
 * existing value. It also moves TRANSFER and TOTALLOST rows from Document.unmatchedSubstitutes
 * into the product's substitute data. Both gap handlers share five edit lists: productAsignments,
 * consolidations, substituteValueChanges, additionalSubstitutes and unmatchedRemoved.
 * Window_Closing passes these lists to a DoingObj, recalculates the measures and drops the
 * consumed unmatched rows from the document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Spanner2.SubstitutionObj;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ManageSubstituteData.xaml
    /// </summary>
    public partial class ManageSubstituteData : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Reverses a gap match from a row button. It rolls back any unmatched data the match
        /// pulled in, then points every value in the gap at no product, keeping each value's first
        /// product in productAsignments.
        /// </summary>
        private void Button_DeleteUnmatched_Click(object sender, RoutedEventArgs e)
        {
            SubstitutionGapObj substitutionGap;

            try
            {
                if (sender is Button b)
                {
                    if (b.DataContext is SubstitutionGapObj gap)
                    {
                        substitutionGap = gap;

                        // A gap with no product has nothing to roll back, so only the popup is
                        // closed.
                        if (substitutionGap.Product != null)
                        {
                            // Rows in unmatchedRemoved are string lists with a kind in [0] and the
                            // gap ID in [1]; these are the rows this gap's match consumed.
                            List<List<string>> remove = unmatchedRemoved.Where(lst => lst[1] == substitutionGap.ID).ToList();

                            if (remove.Count > 0)
                            {
                                // TRANSFER rows added substitute values to the product; each
                                // recorded tuple holds the SubstitutionObj and the exact values
                                // added, so they are removed from that list one by one.
                                if (remove.Any(lst => lst[0] == "TRANSFER"))
                                {
                                    List<Tuple<ProductObj, SubstitutionObj, List<SubstitutionValueObj>>> tsublst
                                        = additionalSubstitutes.Where(tpl => tpl.Item1 == substitutionGap.Product).ToList();

                                    tsublst.ForEach(tpl =>
                                    {
                                        tpl.Item3.ForEach(sv =>
                                        {
                                            tpl.Item2.Substitutes.Remove(sv);
                                        });
                                    });

                                    // Tuples are dropped in a second pass over the copied list,
                                    // which keeps additionalSubstitutes unchanged while the first
                                    // pass runs.
                                    tsublst.ForEach(tpl =>
                                    {
                                        additionalSubstitutes.Remove(tpl);
                                    });
                                }

                                // A TOTALLOST row set the product's total and lost demand; the
                                // change tuple keeps the old values in Item3 and Item5.
                                if (remove.Any(lst => lst[0] == "TOTALLOST"))
                                {
                                    Tuple<ProductObj, SubstitutionObj, double, double, double, double>? tlsttvdec 
                                        = substituteValueChanges.FirstOrDefault(tpl => tpl.Item1 == substitutionGap.Product);

                                    if (tlsttvdec != null)
                                    {
                                        // Restores the values held before the match. The matching
                                        // handler records zeros there, so this returns both
                                        // demands to 0.
                                        tlsttvdec.Item2.totalDemand = tlsttvdec.Item3;
                                        tlsttvdec.Item2.lostDemand = tlsttvdec.Item5;

                                        substituteValueChanges.Remove(tlsttvdec);
                                    }
                                }

                                // Taking the rows out of unmatchedRemoved keeps them in
                                // Document.unmatchedSubstitutes when the window closes.
                                remove.ForEach(lst =>
                                {
                                    unmatchedRemoved.Remove(lst);
                                });
                            }

                            substitutionGap.Product = null;

                            // Left outer join: each gap value is paired with its existing
                            // productAsignments tuple, or with null if it has never been
                            // reassigned.
                            var assign2 = from sv in substitutionGap.substitutionValues
                                          join pa in productAsignments
                                          on sv equals pa.Item1
                                          into outer
                                          from pa in outer.DefaultIfEmpty()
                                          select new { substitutionvalue = sv, productAsignment = pa };

                            // ToList fixes the join results first, because the loop adds to and
                            // removes from productAsignments, which the join reads.
                            foreach (var item in assign2.ToList())
                            {
                                // First change for this value: its current product is saved as the
                                // original in Item2 and the new product (null) in Item3.
                                if (item.productAsignment == null)
                                {
                                    productAsignments.Add(new Tuple<SubstitutionValueObj, ProductObj, ProductObj>(item.substitutionvalue, item.substitutionvalue.Product, null));
                                    item.substitutionvalue.Product = null;
                                }
                                else
                                {
                                    // The old tuple is replaced rather than added to, so each
                                    // value keeps one record whose Item2 still holds the product
                                    // from before any edit.
                                    if (productAsignments.Contains(item.productAsignment))
                                    {
                                        productAsignments.Remove(item.productAsignment);
                                    }

                                    productAsignments.Add(new Tuple<SubstitutionValueObj, ProductObj, ProductObj>(item.substitutionvalue, item.productAsignment.Item2, null));
                                    item.substitutionvalue.Product = null;
                                }
                            }

                            substitutionGap.Product = null;
                        }

                        // The popup is closed whether or not a product was cleared.
                        if (Popup_SubstituteGapProducts.IsOpen)
                        {
                            Popup_SubstituteGapProducts.IsOpen = false;
                        }
                    }
                }
            }
            catch (Exception errmsg)
            {
                MainWindow.SharedApp.ProcessError(errmsg);
            }
        }

        /// <summary>
        /// Matches the gap stored in the popup's Tag to the product behind the clicked text. If
        /// that product is already a substitute in the gap's products, the gap's values are merged
        /// into its value. Otherwise the gap's values are pointed at the product and any unmatched
        /// rows for the gap are loaded into it.
        /// </summary>
        private void TextBlock_MatchSubstitutionGap_MouseDown(object sender, MouseButtonEventArgs e)
        {

            try
            {
                // The popup's Tag carries the gap it was opened for; without it the click only
                // closes the popup.
                if (Popup_SubstituteGapProducts.Tag != null)
                {
                    SubstitutionGapObj substitutionGap;

                    if (Popup_SubstituteGapProducts.Tag is SubstitutionGapObj sg)
                    {
                        substitutionGap = sg;

                        if (sender is TextBlock tb)
                        {
                            if (tb.DataContext is ProductObj product)
                            {
                                // Picking one of the gap's own products does nothing.
                                if (!substitutionGap.products.Contains(product))
                                {
                                    // Checks the substitute lists at the gap's own index to see
                                    // whether the chosen product is already a substitute of any of
                                    // the gap's products.
                                    if (substitutionGap.products.SelectMany(pr => pr.Substitutes[substitutionGap.index].Substitutes).Any(sv => sv.Product == product))
                                    {
                                        // Each of the gap's products provides its SubstitutionObj
                                        // at the window's selected index.
                                        List<SubstitutionObj> tp
                                            = [.. substitutionGap.products.Select(pr => pr.Substitutes[selectedSubstituteIndex])];

                                        foreach (SubstitutionObj subs in tp)
                                        {
                                            // The first value in this list that belongs to the gap
                                            // is the one to merge or reassign; lists with none are
                                            // skipped.
                                            SubstitutionValueObj? tps = subs.Substitutes.FirstOrDefault(sv => substitutionGap.substitutionValues.Contains(sv));

                                            if (tps != null)
                                            {
                                                // The product already has a value in this list, so
                                                // the gap value is folded into it instead of making
                                                // a duplicate.
                                                if (subs.Substitutes.Any(sv => sv.Product == product))
                                                {
                                                    SubstitutionValueObj joinWith = subs.Substitutes.First(sv => sv.Product == product);

                                                    // One consolidation tuple per kept value: (kept
                                                    // value, its demand before any merge, its demand
                                                    // after merging, owning list, merged-away values).
                                                    var tpl = consolidations.FirstOrDefault(tpl => tpl.Item1 == joinWith);

                                                    // First merge into this value, e.g. joinWith 5 and
                                                    // tps 3 gives (joinWith, 5, 8, subs, [tps]).
                                                    if (tpl == null)
                                                    {
                                                        consolidations.Add(new Tuple<SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionValueObj>>
                                                            (joinWith, joinWith.transferredDemand,
                                                            joinWith.transferredDemand + tps.transferredDemand, subs, [tps]));
                                                    }
                                                    else
                                                    {
                                                        // A later merge replaces the tuple but keeps Item2
                                                        // and the same list. With a second tps of 2 the
                                                        // tuple becomes (joinWith, 5, 10, subs, [tps,
                                                        // tps2]).
                                                        consolidations.Remove(tpl);
                                                        consolidations.Add(new Tuple<SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionValueObj>>
                                                            (joinWith, tpl.Item2,
                                                            joinWith.transferredDemand + tps.transferredDemand, subs, tpl.Item5));

                                                        tpl.Item5.Add(tps);
                                                    }

                                                    // The merged value leaves the list and its
                                                    // transferred demand moves into the kept value, so
                                                    // the list's total transfer stays the same.
                                                    subs.Substitutes.Remove(tps);

                                                    joinWith.transferredDemand += tps.transferredDemand;
                                                }
                                                else
                                                {
                                                    // No matching value in this list, so the gap value
                                                    // is pointed at the product, with its first product
                                                    // kept in the assignment record.
                                                    var tuple = productAsignments.FirstOrDefault(tpl => tpl.Item1 == tps);

                                                    if (tuple == null)
                                                    {
                                                        productAsignments.Add(new Tuple<SubstitutionValueObj, ProductObj, ProductObj>(tps, tps.Product, product));
                                                        tps.Product = product;
                                                    }
                                                    else
                                                    {
                                                        productAsignments.Remove(tuple);
                                                        productAsignments.Add(new Tuple<SubstitutionValueObj, ProductObj, ProductObj>(tps, tuple.Item2, product));
                                                        tps.Product = product;
                                                    }
                                                }

                                                // Marks the gap as matched so that deleting it later
                                                // knows which product's data to roll back.
                                                substitutionGap.Product = product;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Before the gap is rematched, data pulled in for its
                                        // previous product is rolled back, just as the delete
                                        // handler does.
                                        List<List<string>> remove = unmatchedRemoved.Where(lst => lst[1] == substitutionGap.ID).ToList();

                                        // Rollback needs both consumed rows and a previous product
                                        // to find the tuples recorded for it.
                                        if (remove.Count > 0 && substitutionGap.Product != null)
                                        {
                                            if (remove.Any(lst => lst[0] == "TRANSFER"))
                                            {
                                                List<Tuple<ProductObj, SubstitutionObj, List<SubstitutionValueObj>>> tsublst 
                                                    = additionalSubstitutes.Where(tpl => tpl.Item1 == substitutionGap.Product).ToList();

                                                tsublst.ForEach(tpl =>
                                                {
                                                    tpl.Item3.ForEach(sv =>
                                                    {
                                                        tpl.Item2.Substitutes.Remove(sv);
                                                    });

                                                    // Here each tuple is removed in the same pass, which
                                                    // works because tsublst is a separate list.
                                                    additionalSubstitutes.Remove(tpl);
                                                });
                                            }
                                            if (remove.Any(lst => lst[0] == "TOTALLOST"))
                                            {
                                                List<Tuple<ProductObj, SubstitutionObj, double, double, double, double>> tlsttvdec
                                                    = substituteValueChanges.Where(tpl => tpl.Item1 == substitutionGap.Product).ToList();

                                                tlsttvdec.ForEach(tpl =>
                                                {
                                                    tpl.Item2.totalDemand = tpl.Item3;
                                                    tpl.Item2.lostDemand = tpl.Item5;

                                                    substituteValueChanges.Remove(tpl);
                                                });
                                            }

                                            remove.ForEach(lst =>
                                            {
                                                unmatchedRemoved.Remove(lst);
                                            });
                                        }

                                        // The gap is set to the new product before unmatched rows
                                        // for it are loaded.
                                        substitutionGap.Product = product;

                                        // Unmatched rows are kept per substitute index. Rows
                                        // shorter than two entries have no gap ID and are ignored.
                                        if (Document.unmatchedSubstitutes.Count > selectedSubstituteIndex)
                                        {
                                            if (Document.unmatchedSubstitutes[selectedSubstituteIndex].Any(lst => lst.Count > 1 && lst[1] == substitutionGap.ID))
                                            {
                                                List<List<string>> su
                                                    = [.. Document.unmatchedSubstitutes[selectedSubstituteIndex].Where(lst => lst.Count > 1 && lst[1] == substitutionGap.ID)];

                                                // Transfers are loaded only into an empty substitute
                                                // list, so existing substitutes are never mixed with
                                                // unmatched ones.
                                                if (product.Substitutes[selectedSubstituteIndex].Substitutes.Count == 0)
                                                {
                                                    if (su.Any(lst => lst[0] == "TRANSFER"))
                                                    {
                                                        // TRANSFER rows hold a product code in [3]. All
                                                        // codes are matched against Document.Products in one
                                                        // call, giving a lookup by code.
                                                        Dictionary<string, ProductMatching.ProductMatch?> dict
                                                             = ProductMatching.MatchCodes(su.Where(lst => lst[0] == "TRANSFER" && lst.Count > 3 && lst[3] != null).Select(lst => lst[3]), Document.Products);

                                                        foreach (List<string> lst in su.Where(lst => lst[0] == "TRANSFER").ToList())
                                                        {
                                                            ProductObj? plst;

                                                            // A code with no match, or a null match, still
                                                            // yields a substitute value, just without a product.
                                                            if (lst[3] != null && dict.TryGetValue(lst[3], out var pm))
                                                            {
                                                                plst = pm?.Product;
                                                            }
                                                            else
                                                            {
                                                                plst = null;
                                                            }

                                                            // The transferred demand stays Base64-encoded in [5]
                                                            // and is handed to the value as it is.
                                                            SubstitutionValueObj svo = new SubstitutionValueObj { ID = lst[3], TransferredDemandB64 = lst[5] };

                                                            if (plst != null)
                                                            {
                                                                svo.Product = plst;
                                                            }

                                                            product.Substitutes[selectedSubstituteIndex].Substitutes.Add(svo);

                                                            // Each consumed row is noted so it can be taken out
                                                            // of the document on close, or put back if the match
                                                            // is undone.
                                                            unmatchedRemoved.Add(lst);
                                                        }

                                                        // The list of added values is copied into the tuple,
                                                        // so a rollback removes exactly these and nothing
                                                        // added afterwards.
                                                        if (product.Substitutes[selectedSubstituteIndex].Substitutes.Count > 0)
                                                        {
                                                            additionalSubstitutes.Add
                                                                (new Tuple<ProductObj, SubstitutionObj, List<SubstitutionValueObj>>
                                                                (product, product.Substitutes[selectedSubstituteIndex],
                                                                product.Substitutes[selectedSubstituteIndex].Substitutes.ToList()));
                                                        }
                                                    }
                                                }

                                                // A TOTALLOST row needs at least five entries: total
                                                // demand in [3] and lost demand in [4].
                                                List<string>? totallst
                                                    = su.FirstOrDefault(lst => lst.Count > 4 && lst[0] == "TOTALLOST");

                                                // The totals are loaded only when both are still 0,
                                                // so values already set are not overwritten.
                                                if (totallst != null
                                                    && product.Substitutes[selectedSubstituteIndex].totalDemand == 0
                                                    && product.Substitutes[selectedSubstituteIndex].lostDemand == 0)
                                                {
                                                    // Each field is the Base64 text of a double's bytes,
                                                    // decoded in the machine's byte order.
                                                    double tot = BitConverter.ToDouble(Convert.FromBase64String(totallst[3]));
                                                    double los = BitConverter.ToDouble(Convert.FromBase64String(totallst[4]));

                                                    // Prefers both values. If only one is finite and
                                                    // positive, the other is derived from the transfers
                                                    // just loaded.
                                                    if (double.IsFinite(tot) && double.IsFinite(los) && tot > 0 && los > 0)
                                                    {
                                                        product.Substitutes[selectedSubstituteIndex].totalDemand = tot;
                                                        product.Substitutes[selectedSubstituteIndex].lostDemand = los;
                                                    }
                                                    else if (double.IsFinite(tot) && tot > 0)
                                                    {
                                                        // E.g. a total of 100 with transfers of 30 gives a
                                                        // lost demand of 70.
                                                        product.Substitutes[selectedSubstituteIndex].totalDemand = tot;
                                                        product.Substitutes[selectedSubstituteIndex].lostDemand = tot - product.Substitutes[selectedSubstituteIndex].Substitutes.Sum(vs => vs.transferredDemand);
                                                    }
                                                    else if (double.IsFinite(los) && los > 0)
                                                    {
                                                        // E.g. a lost demand of 40 with transfers of 30
                                                        // gives a total of 70.
                                                        product.Substitutes[selectedSubstituteIndex].lostDemand = los;
                                                        product.Substitutes[selectedSubstituteIndex].totalDemand = los + product.Substitutes[selectedSubstituteIndex].Substitutes.Sum(vs => vs.transferredDemand);
                                                    }

                                                    // When both decoded values are unusable, nothing is
                                                    // recorded and the row stays unconsumed.
                                                    if (product.Substitutes[selectedSubstituteIndex].totalDemand > 0
                                                        || product.Substitutes[selectedSubstituteIndex].lostDemand > 0)
                                                    {
                                                        // The old values are recorded as 0, matching the
                                                        // guard above, so a rollback resets both demands to
                                                        // 0.
                                                        substituteValueChanges.Add(
                                                            new Tuple<ProductObj, SubstitutionObj, double, double, double, double>(
                                                                product, product.Substitutes[selectedSubstituteIndex], 0,
                                                                product.Substitutes[selectedSubstituteIndex].totalDemand, 0,
                                                                product.Substitutes[selectedSubstituteIndex].lostDemand));

                                                        unmatchedRemoved.Add(totallst);
                                                    }
                                                }
                                            }
                                        }

                                        // Same outer join as in the delete handler, but every gap
                                        // value is pointed at the chosen product, and the first
                                        // product is kept in Item2.
                                        var assign2 = from sv in substitutionGap.substitutionValues
                                                      join pa in productAsignments
                                                      on sv equals pa.Item1
                                                      into outer
                                                      from pa in outer.DefaultIfEmpty()
                                                      select new { substitutionvalue = sv, productAsignment = pa };

                                        foreach (var item in assign2.ToList())
                                        {
                                            if (item.productAsignment == null)
                                            {
                                                productAsignments.Add(new Tuple<SubstitutionValueObj, ProductObj, ProductObj>(item.substitutionvalue, item.substitutionvalue.Product, product));
                                                item.substitutionvalue.Product = product;
                                            }
                                            else
                                            {
                                                if (productAsignments.Contains(item.productAsignment))
                                                {
                                                    productAsignments.Remove(item.productAsignment);
                                                }

                                                productAsignments.Add(new Tuple<SubstitutionValueObj, ProductObj, ProductObj>(item.substitutionvalue, item.productAsignment.Item2, product));
                                                item.substitutionvalue.Product = product;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // Any click, matched or not, closes the product popup.
                if (Popup_SubstituteGapProducts.IsOpen)
                {
                    Popup_SubstituteGapProducts.IsOpen = false;
                }
            }
            catch (Exception errmsg)
            {
                MainWindow.SharedApp.ProcessError(errmsg);
            }
        }

        /// <summary>
        /// Turns the edits made while the window was open into a single undo step. The window
        /// always closes; errors only go to the shared error handler.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // An undo step is added only when at least one of the four edit lists holds
                // something; unmatchedRemoved alone does not trigger one.
                if (productAsignments.Count > 0 || consolidations.Count > 0 || substituteValueChanges.Count > 0 || additionalSubstitutes.Count > 0)
                {
                    // The edit lists are passed by reference, together with the substitute index
                    // they apply to, so the undo step sees the lists as they stand.
                    DoingObj obj = new(Document) {
        doingAction = "Manage Substitute Data", index1 = selectedSubstituteIndex, targetObject = Document, referenceObject1 = productAsignments,
                        referenceObject2 = consolidations, referenceObject3 = substituteValueChanges, referenceObject4 = additionalSubstitutes,
                        referenceObject5 = unmatchedRemoved};

                    Document.AddUndo(obj);
                    // The edits are already made, so the substitution measures are worked out
                    // again here rather than by the undo step.
                    Document.SubstitutionMeasuresAfterEdit(obj.doingAction);
                }

                // Consumed unmatched rows leave the document even when no undo step was added.
                // They are removed by reference, so they must be the same list objects taken from
                // Document.unmatchedSubstitutes.
                unmatchedRemoved.ForEach(lst =>
                {
                    Document.unmatchedSubstitutes[selectedSubstituteIndex].Remove(lst);
                });
            }
            catch (Exception errmsg)
            {
                MainWindow.SharedApp.ProcessError(errmsg);
            }
        }
        
        /// <summary>
        /// Rebuilds the content of the selected tab each time it is shown. Tabs other than the
        /// first two are not refreshed.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A sender that is not a TabControl gives null, which the next check handles.
                TabControl tc = (sender as TabControl)!;

                if (tc != null)
                {
                    switch (tc.SelectedIndex)
                    {
                        case 0:
                            RefreshProductSubstituteSummary();
                            break;
                        case 1:
                            RefreshProductProductCheck();
                            break;
                    }
                }
            }
            catch (Exception errmsg)
            {
                MainWindow.SharedApp.ProcessError(errmsg);
            }
        }

    }
}
