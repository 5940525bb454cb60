/*
 * Applies and reverses recorded edits on the document: substitute demand figures, substitute
 * columns and their unmatched rows, points of sale, fittings, animation viewpoints, whole
 * animation states, and membership in the animation list. Each method takes asUndo and reads its
 * inputs from the shared slots targetObject, referenceObject1 to referenceObject7, index1,
 * doingAction and doingReference, along with doc. Several forward paths store the values they
 * overwrite back into those slots, and the undo paths read them from there. Undo therefore only
 * restores anything after the forward call has run on the same object. DeleteAnimation and
 * AddAnimation likewise carry the animation's position in index1 between the two directions.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// Sets total and lost demand at substitute position index1 for the products in
        /// referenceObject1 and referenceObject2. It then merges TOTALLOST rows into the unmatched
        /// list at index1, and the two parts run independently. Going forward, each overwritten
        /// value is saved as a (product, old value) pair in referenceObject3 and referenceObject4,
        /// and the unmatched list is copied into referenceObject6. Undo writes those saved values
        /// back.
        /// </summary>
        public void UpdateTotalLostDemand(bool asUndo)
        {
            // index1 has no upper check here, so every listed product must already have a
            // substitute entry at index1 or the indexer throws.
            if (referenceObject1 is List<Tuple<ProductObj, double>> prds
                && referenceObject2 is List<Tuple<ProductObj, double>> lsts
                && index1 >= 0)
            {
                if (asUndo)
                {
                    // If the forward call never ran, these slots hold nothing of this type and
                    // undo leaves the demand values as they are.
                    if (referenceObject3 is List<Tuple<ProductObj, double>>)
                    {
                        (referenceObject3 as List<Tuple<ProductObj, double>>).ForEach(tpl =>
                        {
                            tpl.Item1.Substitutes[index1].totalDemand = tpl.Item2;
                        });
                    }
                    if (referenceObject4 is List<Tuple<ProductObj, double>>)
                    {
                        (referenceObject4 as List<Tuple<ProductObj, double>>).ForEach(tpl =>
                        {
                            tpl.Item1.Substitutes[index1].lostDemand = tpl.Item2;
                        });
                    }
                }
                else
                {
                    // Reads the old value before overwriting it; e.g. a product at 3 set to 5
                    // leaves (product, 3) in the stash and 5 on the product.
                    List<Tuple<ProductObj, double>> prevtotals = [];
                    prds.ForEach(tpl =>
                    {
                        prevtotals.Add(new Tuple<ProductObj, double>(tpl.Item1, tpl.Item1.Substitutes[index1].totalDemand));
                        tpl.Item1.Substitutes[index1].totalDemand = tpl.Item2;
                    });
                    referenceObject3 = prevtotals;
                    List<Tuple<ProductObj, double>> prevlosts = [];
                    lsts.ForEach(tpl =>
                    {
                        prevlosts.Add(new Tuple<ProductObj, double>(tpl.Item1, tpl.Item1.Substitutes[index1].lostDemand));
                        tpl.Item1.Substitutes[index1].lostDemand = tpl.Item2;
                    });
                    referenceObject4 = prevlosts;
                }
            }
            // Guarded separately from the block above, so the unmatched rows are merged even when
            // the demand lists are absent, as long as index1 is a valid position in
            // doc.unmatchedSubstitutes.
            if (referenceObject5 is List<List<string>> updates &&
                index1 > -1 && index1 < doc.unmatchedSubstitutes.Count)
            {
                if (asUndo)
                {
                    // Puts the stashed list itself back at index1, replacing the edited one as a
                    // whole.
                    if (referenceObject6 is List<List<string>> stash)
                    {
                        doc.unmatchedSubstitutes[index1] = stash;
                    }
                }
                else
                {
                    // Copies both the outer list and every row, so the removals and additions
                    // below leave this stash untouched.
                    referenceObject6 = doc.unmatchedSubstitutes[index1].Select(lst => lst.ToList()).ToList();
                    // When referenceObject7 holds true, all TOTALLOST rows are dropped first,
                    // including one-cell rows that the grouping below ignores, so the updates land
                    // on a list with no old totals.
                    if (referenceObject7 is bool && (bool)referenceObject7)
                    {
                        doc.unmatchedSubstitutes[index1].RemoveAll(lst => lst.Count > 0 && lst[0] == "TOTALLOST");
                    }
                    // Existing TOTALLOST rows with at least two cells, grouped by their first two
                    // cells joined with a bar; the query is lazy and only runs inside the ToList
                    // at the end of the join, before any row is moved.
                    var existing =
                        doc.unmatchedSubstitutes[index1]
                        .Where(lst => lst.Count > 1 && lst[0] == "TOTALLOST")
                        .GroupBy(lst => lst[0] + "|" + lst[1])
                        .Select(g => (key: g.Key, records: g.ToList()));

                    // Left join of update groups to existing groups on the same key: each update
                    // key yields its new rows plus any old rows sharing the key, or an empty
                    // original list. E.g. update [TOTALLOST, X, 5] against existing [TOTALLOST, X,
                    // 3] pairs them under key TOTALLOST|X, so the 3 row is removed and the 5 row
                    // added. Update rows with fewer than two cells are dropped. ToList
                    // materialises the result so the loop can edit the list the query reads.
                    var grouped =
                    updates
                    .Where(lst => lst.Count > 1)
                    .GroupBy(lst => lst[0] + "|" + lst[1])
                    .Select(g => (key: g.Key, records: g.ToList()))
                    .GroupJoin(
                        existing,
                        n => n.key,
                        x => x.key,
                        (n, x) => (
                            replacement: n.records,
                            original: x.SelectMany(fn => fn.records).ToList()
                        )
                    ).ToList();

                    foreach (var fnd in grouped)
                    {
                        fnd.original.ForEach(lst =>
                        {
                            // List<string> compares by reference, so only the exact row instances
                            // found above are removed.
                            if (doc.unmatchedSubstitutes[index1].Contains(lst))
                            {
                                doc.unmatchedSubstitutes[index1].Remove(lst);
                            }
                        });
                        // New rows go to the end of the list, not to the old rows' position.
                        fnd.replacement.ForEach(lst =>
                        {
                            doc.unmatchedSubstitutes[index1].Add(lst);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// When doingAction starts with Add, inserts a substitute column: the name in
        /// doingReference is appended to doc.Substitutes and each product in referenceObject1 gets
        /// its SubstitutionObj at index1. Undo removes the column at the name's position. Otherwise
        /// referenceObject1 holds (product, old, new) triples for column index1, and all products
        /// are then padded or trimmed to doc.Substitutes.Count entries. Match strings in
        /// referenceObject2 and unmatched rows in referenceObject3 are applied after either path.
        /// </summary>
        public void UpdateSubstitionTransferData(bool asUndo)
        {
            // Only the first space-separated word steers the branches here and further down; e.g.
            // Overwrite clears the unmatched rows before merging.
            string firstWord = doingAction.Split(" ")[0];
            if (firstWord == "Add" && referenceObject1 is List<Tuple<ProductObj, SubstitutionObj>> list && index1 >= 0)
            {
                if (asUndo)
                {
                    // Undo finds the column by name rather than by index1, taking the first entry
                    // with that name.
                    if (!String.IsNullOrEmpty(doingReference) && doc.Substitutes.Contains(doingReference))
                    {
                        int indx = doc.Substitutes.IndexOf(doingReference);
                        if (indx > -1)
                        {
                            // Products with too few entries to reach the column are skipped rather
                            // than failing.
                            foreach (var pr in doc.Products.Where(pr => pr.Substitutes.Count > indx))
                            {
                                pr.Substitutes.RemoveAt(indx);
                            }
                            doc.Substitutes.RemoveAt(indx);
                        }
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(doingReference))
                    {
                        doc.Substitutes.Add(doingReference);
                        list.ForEach(tpl =>
                        {
                            // Pads with blank entries so the insert position exists. E.g. with one
                            // entry and index1 3, two blanks are added and the insert at 3 leaves
                            // four entries, while a longer list has its entries from 3 on shifted
                            // up by one.
                            while (tpl.Item1.Substitutes.Count < index1)
                            {
                                tpl.Item1.Substitutes.Add(new SubstitutionObj());
                            }
                            tpl.Item1.Substitutes.Insert(index1, tpl.Item2);
                        });
                        foreach (var pr in doc.Products.Where(pr => pr.Substitutes.Count <= index1).ToList())
                        {
                            // Brings every remaining product up to index1 + 1 entries so each has
                            // a slot at the new column.
                            for (int i = pr.Substitutes.Count; i <= index1; i++)
                            {
                                pr.Substitutes.Add(new SubstitutionObj());
                            }
                        }
                    }
                }
            }
            else
            {
                // Also reached when the action starts with Add but referenceObject1 is not a pair
                // list or index1 is negative.
                if (referenceObject1 is List<Tuple<ProductObj, SubstitutionObj, SubstitutionObj>> table && index1 >= 0)
                {
                    if (asUndo)
                    {
                        table.ForEach(tpl =>
                        {
                            // Undo only restores into positions that already exist.
                            if (tpl.Item1.Substitutes.Count > index1)
                            {
                                tpl.Item1.Substitutes[index1] = tpl.Item2;
                            }
                        });
                    }
                    else
                    {
                        table.ForEach(tpl =>
                        {
                            if (tpl.Item1.Substitutes.Count > index1)
                            {
                                tpl.Item1.Substitutes[index1] = tpl.Item3;
                            }
                            else
                            {
                                // A product too short for index1 is padded with blanks and then
                                // gets the new entry appended, so it lands at index1.
                                while (tpl.Item1.Substitutes.Count < index1)
                                {
                                    tpl.Item1.Substitutes.Add(new SubstitutionObj());
                                }
                                tpl.Item1.Substitutes.Add(tpl.Item3);
                            }
                        });
                    }
                    // These two passes make every product's list exactly as long as
                    // doc.Substitutes; e.g. with three names, a product with one entry gains two
                    // blanks and one with five loses its last two.
                    foreach (var pr in doc.Products.Where(pr => pr.Substitutes.Count < doc.Substitutes.Count).ToList())
                    {
                        while (pr.Substitutes.Count < doc.Substitutes.Count)
                        {
                            pr.Substitutes.Add(new SubstitutionObj());
                        }
                    }
                    foreach (var pr in doc.Products.Where(pr => pr.Substitutes.Count > doc.Substitutes.Count).ToList())
                    {
                        while (pr.Substitutes.Count > doc.Substitutes.Count)
                        {
                            pr.Substitutes.RemoveAt(pr.Substitutes.Count - 1);
                        }
                    }
                }
            }
            // Undo removes the first equal string from each product's matches, taking back one
            // forward addition per pair.
            if (referenceObject2 is List<Tuple<ProductObj, string>> matched)
            {
                if (asUndo)
                {
                    matched.ForEach(tpl =>
                    {
                        tpl.Item1.Matches.Remove(tpl.Item2);
                    });
                }
                else
                {
                    matched.ForEach(tpl =>
                    {
                        tpl.Item1.Matches.Add(tpl.Item2);
                    });
                }
            }
            // Unmatched rows for the column: Add inserts or removes the whole list at index1,
            // while other actions merge these rows into the existing list.
            if (referenceObject3 is List<List<string>> listifying)
            {
                if (firstWord == "Add")
                {
                    if (asUndo)
                    {
                        if (doc.unmatchedSubstitutes.Count > index1 && index1 > -1)
                        {
                            doc.unmatchedSubstitutes.RemoveAt(index1);
                        }
                    }
                    else
                    {
                        if (index1 > -1)
                        {
                            // Pads with empty lists so index1 is a valid insert position, matching
                            // the product padding above.
                            while (doc.unmatchedSubstitutes.Count < index1)
                            {
                                doc.unmatchedSubstitutes.Add(new List<List<string>>());
                            }
                            doc.unmatchedSubstitutes.Insert(index1, listifying);
                        }
                    }
                }
                else
                {
                    if (asUndo)
                    {
                        // Restores the deep copy stashed by the forward call below; without that
                        // call nothing is restored.
                        if (referenceObject4 is List<List<string>> listified && index1 > -1 && index1 < doc.unmatchedSubstitutes.Count)
                        {
                            doc.unmatchedSubstitutes[index1] = listified;
                        }
                    }
                    else
                    {
                        if (doc.unmatchedSubstitutes.Count > index1 && index1 > -1)
                        {
                            // Stashes a copy of the rows before any change, as the demand method
                            // does.
                            referenceObject4 = doc.unmatchedSubstitutes[index1].Select(lst => lst.ToList()).ToList();
                            if (firstWord == "Overwrite")
                            {
                                // After clearing, the join below finds no existing rows, so every
                                // incoming row is simply appended.
                                doc.unmatchedSubstitutes[index1] = [];
                            }
                            // Unlike the demand merge, any row with two cells is matched here, not
                            // only TOTALLOST rows, so incoming rows replace every existing row
                            // with the same first two cells.
                            var existing =
                                doc.unmatchedSubstitutes[index1]
                                .Where(lst => lst.Count > 1)
                                .GroupBy(lst => lst[0] + "|" + lst[1])
                                .Select(g => (key: g.Key, records: g.ToList()));

                            var grouped =
                            listifying
                            .Where(lst => lst.Count > 1)
                            .GroupBy(lst => lst[0] + "|" + lst[1])
                            .Select(g => (key: g.Key, records: g.ToList()))
                            .GroupJoin(
                                existing,
                                n => n.key,
                                x => x.key,
                                (n, x) => (
                                    replacement: n.records,
                                    original: x.SelectMany(fn => fn.records).ToList()
                                )
                            ).ToList();

                            foreach (var fnd in grouped)
                            {
                                fnd.original.ForEach(lst =>
                                {
                                    if (doc.unmatchedSubstitutes[index1].Contains(lst))
                                    {
                                        doc.unmatchedSubstitutes[index1].Remove(lst);
                                    }
                                });
                                fnd.replacement.ForEach(lst =>
                                {
                                    doc.unmatchedSubstitutes[index1].Add(lst);
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the point of sale in targetObject to its planogram or removes it. targetObject must
        /// be a PointOfSaleObj, since a failed cast leaves pos null.
        /// </summary>
        public void AddPointOfSale(bool asUndo)
        {
            PointOfSaleObj pos = targetObject as PointOfSaleObj;
            if (asUndo)
            {
                // Drawings are removed before the point of sale leaves the list, and added only
                // after it joins it.
                pos.RemoveDrawings();
                if (pos.Planogram.PointsOfSale.Contains(pos))
                {
                    pos.Planogram.PointsOfSale.Remove(pos);
                }
            }
            else
            {
                // The Contains checks keep a repeated call from adding the point of sale twice or
                // failing on a missing one.
                if (!pos.Planogram.PointsOfSale.Contains(pos))
                {
                    pos.Planogram.PointsOfSale.Add(pos);
                }
                pos.AddDrawings();
            }
            // Both directions finish with the same two planogram calls, run after the membership
            // change.
            pos.Planogram.ReMerch();
            pos.Planogram.ReSize();
        }

        /// <summary>
        /// Same pattern as AddPointOfSale, for a FittingObj in targetObject and its planogram's
        /// fittings.
        /// </summary>
        public void AddFitting(bool asUndo)
        {
            FittingObj fit = targetObject as FittingObj;
            if (asUndo)
            {
                fit.RemoveDrawings();
                if (fit.Planogram.Fittings.Contains(fit))
                {
                    fit.Planogram.Fittings.Remove(fit);
                }
            }
            else
            {
                if (!fit.Planogram.Fittings.Contains(fit))
                {
                    fit.Planogram.Fittings.Add(fit);
                }
                fit.AddDrawings();
            }
            fit.Planogram.ReMerch();
            fit.Planogram.ReSize();
        }

        /// <summary>
        /// Inserts the movement in referenceObject1 into the animation at index1 clamped to
        /// 0..Count. E.g. index1 7 with three movements appends at 3, and -2 inserts at 0. Undo
        /// removes its first occurrence.
        /// </summary>
        public void AddViewPoint(bool asUndo)
        {
            if (targetObject is AnimationObj animo && referenceObject1 is AnimationMovementObj mvmt)
            {
                if (asUndo)
                {
                    animo.Movements.Remove(mvmt);
                }
                else
                {
                    animo.Movements.Insert(Math.Max(0,Math.Min(animo.Movements.Count,index1)), mvmt);
                }
            }
        }

        /// <summary>
        /// Rebuilds the animation from a whole saved state, using referenceObject1 and
        /// referenceObject3 for undo and referenceObject2 and referenceObject4 going forward. All
        /// four slots must hold the expected types or nothing happens. The state string has up to
        /// five sections split by a double bar: settings, movements, actions, facades and blocks.
        /// </summary>
        public void EditAnimation(bool asUndo)
        {
            if (targetObject is AnimationObj animo && referenceObject1 is string state1 && referenceObject2 is string path2
                && referenceObject3 is List<Tuple<string, BitmapSource>> source1 && referenceObject4 is List<Tuple<string, BitmapSource>> source2)
            {
                List<Tuple<string, BitmapSource>> images = (referenceObject3 as List<Tuple<string, BitmapSource>>) ?? [];
                List<Tuple<string, BitmapSource>> images2 = (referenceObject4 as List<Tuple<string, BitmapSource>>) ?? [];
                string source = (string)(asUndo ? referenceObject1 : referenceObject2);
                List<Tuple<string, BitmapSource>> images0 = (asUndo ? images : images2) ?? [];
                // Movements are always cleared. Actions, facades and blocks are cleared only if
                // their section is present, so a shorter state string leaves them as they were.
                animo.Movements.Clear();
                string[] parts = source.Split("||");
                foreach (string curr in parts[0].Split("|"))
                {
                    animo.ApplySetting(curr);
                }
                if (parts.Length > 1)
                {
                    // A Movement token starts a new movement and the tokens after it configure it;
                    // e.g. Movement|x|y yields one movement given x then y, and tokens before the
                    // first Movement are skipped.
                    foreach (string curr in parts[1].Split("|"))
                    {
                        if (curr == "Movement")
                        {
                            animo.Movements.Add(new AnimationMovementObj(animo));
                        }
                        else if (animo.Movements.Count > 0)
                        {
                            animo.Movements[animo.Movements.Count - 1].ApplySettings(curr);
                        }
                    }
                }
                if (parts.Length > 2)
                {
                    animo.Actions.Clear();
                    foreach (string curr in parts[2].Split("|"))
                    {
                        // An Action= token both starts a new action and is applied to it, since
                        // there is no else here.
                        if (curr.StartsWith("Action="))
                        {
                            animo.Actions.Add(new AnimationActionObj(animo));
                        }
                        if (animo.Actions.Count > 0)
                        {
                            animo.Actions[animo.Actions.Count - 1].ApplySetting(curr);
                        }
                    }
                }
                if (parts.Length > 3)
                {
                    animo.Facades.Clear();
                    // Facades are split on ¿ with empty pieces dropped, and each facade's fields
                    // are split on ».
                    foreach (string curr in parts[3].Split("¿", StringSplitOptions.RemoveEmptyEntries))
                    {
                        animo.Facades.Add(new FacadeObj(curr.Split("»")));
                    }
                }
                if (parts.Length > 4)
                {
                    animo.Blocks.Clear();
                    foreach (string curr in parts[4].Split("»"))
                    {
                        string[] bits = curr.Split("|");
                        // Each block needs at least eleven bar-separated fields: 0 to 5 and 10 are
                        // parsed as 64-bit numbers, 6 and 7 as the two angles, and 8 and 9 are
                        // passed as text. Shorter pieces are skipped, and a non-numeric field
                        // makes Convert throw.
                        if (bits.Length > 10)
                        {
                            PointOfSaleObj pos = new PointOfSaleObj(Convert.ToInt64(bits[0]), Convert.ToInt64(bits[1]), Convert.ToInt64(bits[2]), Convert.ToInt64(bits[3]), Convert.ToInt64(bits[4]), Convert.ToInt64(bits[5]), bits[8], bits[9], Convert.ToInt64(bits[10]));
                            pos.AngleDown = Convert.ToInt32(bits[6]);
                            pos.AngleRight = Convert.ToInt32(bits[7]);
                            animo.Blocks.Add(pos);
                        }
                    }
                }
                // Images are applied last, after all sections are rebuilt.
                foreach (Tuple<string, BitmapSource> curr in images0)
                {
                    animo.ApplyImageTuple(curr);
                }
            }
        }

        /// <summary>
        /// Forward records the animation's position in index1 before removing it, and undo
        /// reinserts it there. If it wasn't found, index1 becomes -1 and undo does nothing.
        /// </summary>
        public void DeleteAnimation(bool asUndo)
        {
            if (targetObject is AnimationObj animo)
            {
                if (asUndo)
                {
                    // Allows index1 equal to Count, which appends.
                    if (index1 > -1 && index1 <= doc.Animations.Count)
                    {
                        doc.Animations.Insert(index1, animo);
                    }
                }
                else
                {
                    index1 = doc.Animations.IndexOf(animo);
                    if (index1 > -1)
                    {
                        doc.Animations.Remove(animo);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of DeleteAnimation: forward inserts at the index1 supplied with the action. Undo
        /// saves the current position into index1 before removing, so a redo puts the animation
        /// back in the same place.
        /// </summary>
        public void AddAnimation(bool asUndo)
        {
            if (targetObject is AnimationObj animo)
            {
                if (asUndo)
                {
                    index1 = doc.Animations.IndexOf(animo);
                    if (index1 > -1)
                    {
                        doc.Animations.Remove(animo);
                    }
                }
                else
                {
                    if (index1 > -1 && index1 <= doc.Animations.Count)
                    {
                        doc.Animations.Insert(index1, animo);
                    }
                }
            }
        }
    }
}
