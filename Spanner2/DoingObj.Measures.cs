/*
 * Applies or reverts one recorded edit to the open document, with each method writing the saved
 * old state when asUndo is true and the new state when it is false. Everything the two directions
 * need travels in the record's own fields: index1 and index2 hold positions or old and new values,
 * targetObject holds the edited item, and referenceObject1 to referenceObject3 hold backups.
 * Several methods fill those backups during the forward run so that a later undo can read them.
 * Each product's Sales is one flat array of outlet blocks, each made of four sub-blocks with one
 * value per measure, so the measure and outlet methods reshape it in step with doc.Measures and
 * doc.Outlets. The measure methods finish by calling doc.SetCalculations and then doc.Calculate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Spanner2
{
    public partial class DoingObj
    {
        /// <summary>
        /// Removes the measure at index1 from doc.Measures, its values from every product's Sales,
        /// and any doc.movementProtocol entries that point at it. Undo puts all three back from the
        /// backups the forward run stored in referenceObject1 and referenceObject3.
        /// </summary>
        public void DeleteMeasure(bool asUndo)
        {
            if (asUndo)
            {
                // The saved arrays are the ones Sales held before deletion. The forward run gave
                // Sales new arrays instead of editing the old ones, so the saved arrays still hold
                // the removed values.
                if (referenceObject1 is List<Tuple<ProductObj, double[]>>)
                {
                    foreach (Tuple<ProductObj, double[]> tpl in (List<Tuple<ProductObj, double[]>>)referenceObject1)
                    {
                        tpl.Item1.Sales = tpl.Item2;
                    }
                    // The measure goes back before the protocol step because that step finds it in
                    // doc.Measures by Code. A saved entry whose code matches no measure is
                    // skipped.
                    doc.Measures.Insert(index1, (MeasureObj)targetObject);
                }
                if (referenceObject3 != null && referenceObject3 is List<Tuple<string, string, int, string, int>>)
                {
                    List<Tuple<string, string, int, string, int>> riddenParts = (List<Tuple<string, string, int, string, int>>)referenceObject3;
                    // Entries are reinserted in ascending order of position. Earlier positions go
                    // back first, and each Insert targets the index the entry held before
                    // deletion.
                    riddenParts = riddenParts.OrderBy(rp => rp.Item5).ToList();
                    foreach (Tuple<string, string, int, string, int> taken in riddenParts)
                    {
                        MeasureObj measure = doc.Measures.FirstOrDefault(msr => msr.Code == taken.Item1);
                        if (measure != null)
                        {
                            Tuple<MeasureObj, string, int, string> newTaken = new Tuple<MeasureObj, string, int, string>(measure, taken.Item2, taken.Item3, taken.Item4);
                            // Item5 is the entry's position in doc.movementProtocol as it was
                            // before the deletion.
                            doc.movementProtocol.Insert(taken.Item5, newTaken);
                        }
                    }
                }

            }
            else
            {
                // The count is read before the RemoveAt below because it sets the stride of the
                // Sales layout in which the indexes are computed.
                int preMeasureCount = doc.Measures.Count;
                // Each outlet owns 4 * preMeasureCount values and each of its four sub-blocks owns
                // preMeasureCount, so the measure sits at ou*4*count + dy*count + index1. Example:
                // 2 measures, 2 outlets and index1 1 give 1, 3, 5, 7, 9, 11, 13 and 15. Descending
                // order lets RemoveAt work from the end, so earlier indexes stay valid.
                List<int> deleteIndexes = Enumerable.Range(0, 4).SelectMany(dy => Enumerable.Range(0, doc.Outlets.Count).Select(ou => ou * 4 * preMeasureCount + dy * preMeasureCount + index1)).OrderByDescending(fn => fn).ToList();
                List<Tuple<ProductObj, double[]>> salesBackup = new List<Tuple<ProductObj, double[]>>();
                foreach (ProductObj product in doc.Products)
                {
                    // The old array is stored as it is and Sales gets a new array below, so this
                    // backup keeps the values from before the deletion.
                    salesBackup.Add(new Tuple<ProductObj, double[]>(product, product.Sales));
                    List<double> newSales = product.Sales.ToList();
                    deleteIndexes.ForEach(di => newSales.RemoveAt(di));
                    product.Sales = newSales.ToArray();
                }

                MeasureObj deletedMeasure = (MeasureObj)targetObject;
                if (doc.movementProtocol.Any(mp => mp.Item1 == deletedMeasure))
                {
                    // Each entry is saved as the measure Code, its other three items and its
                    // current index. ToList records all the indexes before any entry is removed,
                    // and the ascending reinsert on undo relies on that.
                    List<Tuple<string, string, int, string, int>> riddenParts = doc.movementProtocol.Where(mp => mp.Item1 == deletedMeasure).Select(mp => new Tuple<string, string, int, string, int>(mp.Item1.Code, mp.Item2, mp.Item3, mp.Item4, doc.movementProtocol.IndexOf(mp))).ToList();
                    foreach (Tuple<string, string, int, string, int> affectedPart in riddenParts)
                    {
                        // The entry is found again by its values instead of being kept by
                        // reference, and Remove drops the first tuple equal to it.
                        Tuple<MeasureObj, string, int, string> taken = doc.movementProtocol.FirstOrDefault(mp => mp.Item1.Code == affectedPart.Item1 && mp.Item2 == affectedPart.Item2 && mp.Item3 == affectedPart.Item3 && mp.Item4 == affectedPart.Item4);
                        if (taken != null)
                        {
                            doc.movementProtocol.Remove(taken);
                        }
                    }
                    referenceObject3 = riddenParts;
                }
                // The measure leaves doc.Measures only after Sales has been trimmed, because the
                // index arithmetic above used the count from before.
                doc.Measures.RemoveAt(index1);
                referenceObject1 = salesBackup;
            }

            // Both directions change the measure list, so the calculations are rebuilt and run
            // again.
            doc.SetCalculations();
            doc.Calculate();
        }

        /// <summary>
        /// Copies every field of a measure rebuilt from a stored string onto the measure at index1.
        /// Undo uses referenceObject1, the state before the edit, and redo uses referenceObject2,
        /// the state after it. The instance in doc.Measures is updated in place and is not
        /// replaced.
        /// </summary>
        public void EditMeasure(bool asUndo)
        {
            if (referenceObject1 is string && referenceObject2 is string)
            {
                MeasureObj old = asUndo ? new MeasureObj((string)referenceObject1) : new MeasureObj((string)referenceObject2);
                MeasureObj current = doc.Measures[index1];
                // The six simple properties are written only when they differ, while criteria and
                // the two number-format fields are assigned every time.
                if (current.Code != old.Code) { current.Code = old.Code; }
                if (current.ShortDescription != old.ShortDescription) { current.ShortDescription = old.ShortDescription; }
                if (current.LongDescription != old.LongDescription) { current.LongDescription = old.LongDescription; }
                if (current.Hide != old.Hide) { current.Hide = old.Hide; }
                if (current.CalculationString != old.CalculationString) { current.CalculationString = old.CalculationString; }
                if (current.InitialValue != old.InitialValue) { current.InitialValue = old.InitialValue; }
                current.criteria = old.criteria;
                current.NumberFormats = old.NumberFormats;
                current.SelectedNumberFormat = old.SelectedNumberFormat;
                // CalculationString may have changed, so the calculations are rebuilt before they
                // run.
                doc.SetCalculations();
                doc.Calculate();
            }
        }

        /// <summary>
        /// Replays the batch of child records held in referenceObject1. Forward runs go from the
        /// highest index1 down, so removing a column never shifts a column still waiting to be
        /// removed. Undo goes lowest first, so each reinsert lands at its original index. Example:
        /// columns 1 and 3 are removed as 3 then 1 and restored as 1 then 3.
        /// </summary>
        public void RemoveEmptyClassifications(bool asUndo)
        {
            if (referenceObject1 is List<DoingObj> theDoings)
            {
                if (asUndo)
                {
                    foreach (DoingObj doing in theDoings.OrderBy(d => d.index1).ToList())
                    {
                        doing.DoingDo(asUndo);
                    }
                }
                else
                {
                    foreach (DoingObj doing in theDoings.OrderByDescending(d => d.index1).ToList())
                    {
                        doing.DoingDo(asUndo);
                    }
                }
            }
        }

        /// <summary>
        /// Removes classification column index1 from every product and its heading from
        /// doc.ClassificationHeadings. Undo reinserts each product's saved value from
        /// referenceObject1 and the heading text from doingReference at that same index.
        /// </summary>
        public void DeleteClassification(bool asUndo)
        {
            if (asUndo)
            {
                if (referenceObject1 is List<Tuple<ProductObj, string>>)
                {
                    foreach (Tuple<ProductObj, string> tpl in (List<Tuple<ProductObj, string>>)referenceObject1)
                    {
                        // Inserting at index1 restores the column's original position, because
                        // every later column shifted down one on delete.
                        tpl.Item1.Classifications.Insert(index1, tpl.Item2);
                    }
                    doc.ClassificationHeadings.Insert(index1, doingReference);
                }
                // Runs on every undo, even when referenceObject1 is not the expected list, and
                // passes true with no callback, unlike the forward run.
                CalculatedClassificationsFollow(true, null);
            }
            else
            {
                // The heading text is read before it is removed so that the callback below can
                // pass it to CalculatedClassification.RemoveHeading. An index outside the list
                // gives null.
                string deleted = index1 >= 0 && index1 < doc.ClassificationHeadings.Count ? doc.ClassificationHeadings[index1] : null;
                foreach (ProductObj product in doc.Products)
                {
                    // Product values are removed first and then the heading, so the product
                    // columns and the headings shift together.
                    product.Classifications.RemoveAt(index1);
                }
                doc.ClassificationHeadings.RemoveAt(index1);
                CalculatedClassificationsFollow(false,
                    current => CalculatedClassification.RemoveHeading(current, deleted));
            }
        }

        /// <summary>
        /// Removes outlet index1 from doc.Outlets and its whole block from every product's Sales,
        /// and clears or shifts planogram outlet and channel selections to match. Undo splices the
        /// per-product blocks from referenceObject1 back in, reinserts the name from
        /// doingReference, and restores the selections saved in referenceObject2 and
        /// referenceObject3. Both runs need referenceObject1 to hold that list, a non-empty name
        /// and an index1 of 0 or more.
        /// </summary>
        public void DeleteOutlet(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<ProductObj, List<double>>> && !string.IsNullOrEmpty(doingReference) && index1 > -1)
            {
                // This is the length of one outlet's block, made of four sub-blocks with one value
                // per measure, and index is where outlet index1's block starts. Example: 3
                // measures give 12 values per outlet, so outlet 2 starts at 24.
                int measureCount = 4 * doc.Measures.Count;
                int index = measureCount * index1;
                if (asUndo)
                {
                    foreach (Tuple<ProductObj, List<double>> tpl in (referenceObject1 as List<Tuple<ProductObj, List<double>>>))
                    {
                        // The saved block is spliced in between the values before and after its
                        // old start, which rebuilds the array at its full length. Example: with
                        // 12-value blocks and index1 1, values 0 to 11 are kept, the 12 saved
                        // values are added, and then the rest follows.
                        List<double> listSales = tpl.Item1.Sales.Take(index).ToList();
                        listSales.AddRange(tpl.Item2);
                        listSales.AddRange(tpl.Item1.Sales.TakeLast(tpl.Item1.Sales.Length - index));
                        tpl.Item1.Sales = listSales.ToArray();
                    }
                    doc.Outlets.Insert(index1, doingReference);
                    if (referenceObject2 is List<Tuple<PlanogramObj, int>>)
                    {
                        (referenceObject2 as List<Tuple<PlanogramObj, int>>).ForEach(tpl => tpl.Item1.SelectedOutletIndex = tpl.Item2);
                    }
                    if (referenceObject3 is List<Tuple<PlanogramObj, int>>)
                    {
                        (referenceObject3 as List<Tuple<PlanogramObj, int>>).ForEach(tpl => tpl.Item1.SelectedChannelIndex = tpl.Item2);
                    }
                }
                else
                {
                    foreach (ProductObj product in doc.Products)
                    {
                        List<double> listSales = product.Sales.Take(index).ToList();
                        // Keeps the values before the block and the values after it, skipping the
                        // measureCount values that start at index.
                        listSales.AddRange(product.Sales.TakeLast(product.Sales.Length - index - measureCount));
                        product.Sales = listSales.ToArray();
                    }
                    List<Tuple<PlanogramObj, int>> planogramsBackup = new List<Tuple<PlanogramObj, int>>();
                    List<Tuple<PlanogramObj, int>> channelsBackup = new List<Tuple<PlanogramObj, int>>();
                    // Selections at the deleted outlet become -1, and those past it drop by one so
                    // that they still name the same outlet. Each changed planogram's old value is
                    // saved first so undo can write it back. Values below index1, including -1,
                    // are left alone.
                    foreach (PlanogramObj plano in doc.Planograms)
                    {
                        if (plano.SelectedOutletIndex >= index1)
                        {
                            planogramsBackup.Add(new Tuple<PlanogramObj, int>(plano, plano.SelectedOutletIndex));
                            if (plano.SelectedOutletIndex == index1)
                            {
                                plano.SelectedOutletIndex = -1;
                            }
                            else
                            {
                                plano.SelectedOutletIndex--;
                            }
                        }
                        // The channel index is compared with the same outlet position and handled
                        // in the same way.
                        if (plano.SelectedChannelIndex >= index1)
                        {
                            channelsBackup.Add(new Tuple<PlanogramObj, int>(plano, plano.SelectedChannelIndex));
                            if (plano.SelectedChannelIndex == index1)
                            {
                                plano.SelectedChannelIndex = -1;
                            }
                            else
                            {
                                plano.SelectedChannelIndex--;
                            }
                        }
                    }
                    referenceObject2 = planogramsBackup;
                    referenceObject3 = channelsBackup;
                    // The outlet name is removed last, and undo takes its text from
                    // doingReference.
                    doc.Outlets.RemoveAt(index1);
                }
            }
        }

        /// <summary>
        /// Swaps measure index1 with the measure before it in every Sales sub-block, then moves the
        /// entry in doc.Measures from index2 to index1. Sales and doc.Measures stay aligned only
        /// when index2 is index1 - 1, and index1 must be at least 1. asUndo is not read, because
        /// repeating the adjacent swap restores the original order.
        /// </summary>
        public void MoveMeasureUp(bool asUndo)
        {
            int measureCount = doc.Measures.Count;
            // These are the same positions as in DeleteMeasure, one in each sub-block of each
            // outlet, and each value is swapped with the value just before it.
            List<int> moveIndexes = Enumerable.Range(0, 4).SelectMany(dy => Enumerable.Range(0, doc.Outlets.Count).Select(ou => 4 * ou * measureCount + dy * measureCount + index1)).OrderByDescending(fn => fn).ToList();
            foreach (ProductObj product in doc.Products)
            {
                foreach (int moveIndex in moveIndexes)
                {
                    double value = product.Sales[moveIndex];
                    product.Sales[moveIndex] = product.Sales[moveIndex - 1];
                    product.Sales[moveIndex - 1] = value;
                }
            }
            MeasureObj save = doc.Measures[index2];
            doc.Measures.RemoveAt(index2);
            doc.Measures.Insert(index1, save);
            doc.SetCalculations();
            doc.Calculate();
        }

        /// <summary>
        /// Swaps classification columns index1 and index2 in every product and in the headings.
        /// asUndo is not read, because a second swap undoes the first.
        /// </summary>
        public void MoveClassificationDown(bool asUndo)
        {
            foreach (ProductObj product in doc.Products)
            {
                string cat = product.Classifications[index1];
                product.Classifications[index1] = product.Classifications[index2];
                product.Classifications[index2] = cat;
            }
            string heading = doc.ClassificationHeadings[index1];
            doc.ClassificationHeadings[index1] = doc.ClassificationHeadings[index2];
            doc.ClassificationHeadings[index2] = heading;
        }

        /// <summary>
        /// Performs the same swap as MoveClassificationDown, so only the indexes stored in the
        /// record decide which column ends up higher.
        /// </summary>
        public void MoveClassificationUp(bool asUndo)
        {
            foreach (ProductObj product in doc.Products)
            {
                string cat = product.Classifications[index1];
                product.Classifications[index1] = product.Classifications[index2];
                product.Classifications[index2] = cat;
            }
            string heading = doc.ClassificationHeadings[index1];
            doc.ClassificationHeadings[index1] = doc.ClassificationHeadings[index2];
            doc.ClassificationHeadings[index2] = heading;
        }

        /// <summary>
        /// Moves the planogram in targetObject to position index1 on undo or index2 on redo,
        /// treating that position as a slot in the list as it was before removal.
        /// </summary>
        public void MovePlanogram(bool asUndo)
        {
            if (targetObject is PlanogramObj moved)
            {
                // Selection is compared by reference before the move, and it is assigned again
                // afterwards only when this planogram was the selected one.
                bool wasSelected = doc.SelectedPlanogram != null && doc.SelectedPlanogram == moved;
                int oldIndex = doc.Planograms.IndexOf(moved);
                int newIndex = asUndo ? index1 : index2;
                doc.Planograms.Remove(moved);
                // After Remove every later item shifts down one, so a target beyond the old
                // position is reduced by one. Example: moving the item at 1 to 4 in a list of five
                // inserts it at 3, just ahead of the item that was at 4.
                doc.Planograms.Insert(newIndex > oldIndex ? Math.Max(0, newIndex - 1) : newIndex, moved);
                if (wasSelected)
                {
                    doc.SelectedPlanogram = moved;
                }
            }
        }

        /// <summary>
        /// Redo moves substitute index1 to index2 in every product's Substitutes and in
        /// doc.Substitutes, and undo moves it from index2 back to index1. Products holding no more
        /// than index1 entries are left alone. Nothing happens unless both indexes are 0 or more
        /// and doc.Substitutes has an entry at index1.
        /// </summary>
        public void MoveSubstitutesUp(bool asUndo)
        {
            if (asUndo)
            {
                if (index1 > -1 && index2 > -1 && doc.Substitutes.Count > index1)
                {
                    foreach (ProductObj product in doc.Products)
                    {
                        if (product.Substitutes.Count > index1)
                        {
                            // Removing and then inserting shifts every item between the two
                            // positions by one, instead of swapping two items.
                            SubstitutionObj sub = product.Substitutes[index2];
                            product.Substitutes.RemoveAt(index2);
                            product.Substitutes.Insert(index1, sub);
                        }
                    }
                    string sub1 = doc.Substitutes[index2];
                    doc.Substitutes.RemoveAt(index2);
                    doc.Substitutes.Insert(index1, sub1);
                }
            }
            else
            {
                if (index1 > -1 && index2 > -1 && doc.Substitutes.Count > index1)
                {
                    foreach (ProductObj product in doc.Products)
                    {
                        if (product.Substitutes.Count > index1)
                        {
                            SubstitutionObj sub = product.Substitutes[index1];
                            product.Substitutes.RemoveAt(index1);
                            product.Substitutes.Insert(index2, sub);
                        }
                    }
                    string sub1 = doc.Substitutes[index1];
                    doc.Substitutes.RemoveAt(index1);
                    doc.Substitutes.Insert(index2, sub1);
                }
            }
        }

        /// <summary>
        /// Swaps outlets index1 and index2 along with their Sales blocks, their names, and every
        /// planogram and document default selection that names either outlet. asUndo is not read,
        /// because doing the swap again reverses it.
        /// </summary>
        public void MoveOutletUp(bool asUndo)
        {
            // measureCount is one outlet's block length. The locals index1 and index2 below hide
            // the fields and hold block start offsets, which is why the outlet positions are read
            // through this. Example: 2 measures give 8-value blocks, so outlets 0 and 1 start at 0
            // and 8.
            int measureCount = 4 * doc.Measures.Count;
            double[] change = new double[measureCount];
            int index1 = this.index1 * measureCount;
            int index2 = this.index2 * measureCount;
            foreach (ProductObj product in doc.Products)
            {
                // The first block is copied to a scratch array before it is overwritten, and the
                // scratch copy then goes into the second block's place.
                Array.Copy(product.Sales, index1, change, 0, measureCount);
                Array.Copy(product.Sales, index2, product.Sales, index1, measureCount);
                Array.Copy(change, 0, product.Sales, index2, measureCount);
            }
            string save = doc.Outlets[this.index1];
            doc.Outlets[this.index1] = doc.Outlets[this.index2];
            doc.Outlets[this.index2] = save;
            // Selections follow the outlets they named, and else-if makes sure each value is
            // swapped only once.
            foreach (PlanogramObj planogram in doc.Planograms)
            {
                if (planogram.SelectedOutletIndex == this.index1)
                {
                    planogram.SelectedOutletIndex = this.index2;
                }
                else if (planogram.SelectedOutletIndex == this.index2)
                {
                    planogram.SelectedOutletIndex = this.index1;
                }
                if (planogram.SelectedChannelIndex == this.index1)
                {
                    planogram.SelectedChannelIndex = this.index2;
                }
                else if (planogram.SelectedChannelIndex == this.index2)
                {
                    planogram.SelectedChannelIndex = this.index1;
                }
            }
            // The document defaults follow the swapped outlets in the same way as the planogram
            // selections.
            if (doc.DefaultSelectedOutletIndex == this.index1)
            {
                doc.DefaultSelectedOutletIndex = this.index2;
            }
            else if (doc.DefaultSelectedOutletIndex == this.index2)
            {
                doc.DefaultSelectedOutletIndex = this.index1;
            }
            if (doc.DefaultSelectedChannelIndex == this.index1)
            {
                doc.DefaultSelectedChannelIndex = this.index2;
            }
            else if (doc.DefaultSelectedChannelIndex == this.index2)
            {
                doc.DefaultSelectedChannelIndex = this.index1;
            }
        }

        /// <summary>
        /// Writes old values on undo or new values on redo into products' Sales from the change
        /// list in targetObject. The list comes in one of two shapes: (product, old, new), all at
        /// Sales index index1, or (product, index, old, new), with its own index for each entry. In
        /// both shapes the Fitting of every position of each changed product is added to
        /// doc.awaitingRemerch.
        /// </summary>
        public void ChangeProductData(bool asUndo)
        {
            if (targetObject is List<Tuple<ProductObj, double, double>>)
            {
                List<Tuple<ProductObj, double, double>> changes = targetObject as List<Tuple<ProductObj, double, double>>;
                if (asUndo)
                {
                    changes.ForEach(ch => ch.Item1.Sales[index1] = ch.Item2);
                }
                else
                {
                    changes.ForEach(ch => ch.Item1.Sales[index1] = ch.Item3);
                }
                doc.awaitingRemerch.AddRange(changes.SelectMany(ch => ch.Item1.Positions).Select(psn => psn.Fitting));
            }
            else if (targetObject is List<Tuple<ProductObj, int, double, double>>)
            {
                List<Tuple<ProductObj, int, double, double>> changes = targetObject as List<Tuple<ProductObj, int, double, double>>;
                if (asUndo)
                {
                    changes.ForEach(ch => ch.Item1.Sales[ch.Item2] = ch.Item3);
                }
                else
                {
                    changes.ForEach(ch => ch.Item1.Sales[ch.Item2] = ch.Item4);
                }
                doc.awaitingRemerch.AddRange(changes.SelectMany(ch => ch.Item1.Positions).Select(psn => psn.Fitting));
            }
        }

        /// <summary>
        /// Sets each listed product's UPC from referenceObject1, using the stored old string on
        /// undo and the new one on redo.
        /// </summary>
        public void UPCLength(bool asUndo)
        {
            if (referenceObject1 is List<Tuple<ProductObj, string, string>> lChanges)
            {
                foreach (Tuple<ProductObj, string, string> chng in lChanges)
                {
                    chng.Item1.UPC = asUndo ? chng.Item2 : chng.Item3;
                }
            }
        }

        /// <summary>
        /// Runs SpannerFunctions.CleanWebString over one product field chosen by referenceObject1,
        /// where an int picks a classification column and a PropertyInfo picks a product property
        /// set by reflection. Redo rebuilds the backup in referenceObject2 from the current values
        /// every time, so undo writes back exactly what the last redo replaced.
        /// </summary>
        public void CleanWebText(bool asUndo)
        {
            if (referenceObject1 is int)
            {
                int indx = (int)referenceObject1;
                // An out-of-range column index makes the call do nothing in either direction.
                if (indx > -1 && indx < doc.ClassificationHeadings.Count)
                {
                    if (asUndo)
                    {
                        if (referenceObject2 is List<Tuple<ProductObj, string>>)
                        {
                            (referenceObject2 as List<Tuple<ProductObj, string>>).ForEach(tpl => tpl.Item1.Classifications[indx] = tpl.Item2);
                        }
                    }
                    else
                    {
                        // Every product is backed up, whether or not cleaning changes its value.
                        referenceObject2 = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, pr.Classifications[indx])).ToList();
                        foreach (ProductObj prd in doc.Products)
                        {
                            prd.Classifications[indx] = SpannerFunctions.CleanWebString(prd.Classifications[indx]);
                        }
                    }
                }
            }
            else if (referenceObject1 is PropertyInfo)
            {
                PropertyInfo prp = referenceObject1 as PropertyInfo;
                if (asUndo)
                {
                    if (referenceObject2 is List<Tuple<ProductObj, string>>)
                    {
                        (referenceObject2 as List<Tuple<ProductObj, string>>).ForEach(tpl => prp.SetValue(tpl.Item1, tpl.Item2));
                    }
                }
                else
                {
                    List<Tuple<ProductObj, string>> backupPs = new List<Tuple<ProductObj, string>>();
                    foreach (ProductObj prd in doc.Products)
                    {
                        object obj = prp.GetValue(prd);
                        // Only products whose property currently holds a string are backed up and
                        // changed, and a null or non-string value is skipped.
                        if (obj != null && obj is string str)
                        {
                            backupPs.Add(new Tuple<ProductObj, string>(prd, str));
                            prp.SetValue(prd, SpannerFunctions.CleanWebString(str));
                        }
                    }
                    referenceObject2 = backupPs;
                }
            }
        }

        /// <summary>
        /// Appends the result of SpannerFunctions.CheckDigit to a classification column or a string
        /// property, using the same two modes and the same referenceObject2 backup as CleanWebText.
        /// referenceObject3 may hold a list of lengths, and when that list is non-empty only values
        /// of those lengths are changed.
        /// </summary>
        public void CheckDigit(bool asUndo)
        {
            // A fresh list is built on each call, so an absent referenceObject3 means no length
            // filter.
            List<int> trimLengths = new List<int>();
            if (referenceObject3 is List<int>)
            {
                trimLengths.AddRange((List<int>)referenceObject3);
            }
            if (referenceObject1 is int)
            {
                int indx = (int)referenceObject1;
                if (indx > -1 && indx < doc.ClassificationHeadings.Count)
                {
                    if (asUndo)
                    {
                        if (referenceObject2 is List<Tuple<ProductObj, string>>)
                        {
                            (referenceObject2 as List<Tuple<ProductObj, string>>).ForEach(tpl => tpl.Item1.Classifications[indx] = tpl.Item2);
                        }
                    }
                    else
                    {
                        referenceObject2 = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, pr.Classifications[indx])).ToList();
                        foreach (ProductObj prd in doc.Products)
                        {
                            // With no filter every value is passed to CheckDigit, and a negative
                            // result leaves the value as it was.
                            if (trimLengths.Count == 0)
                            {
                                int chk = SpannerFunctions.CheckDigit(prd.Classifications[indx]);
                                if (chk > -1)
                                {
                                    // The int is appended as decimal text, so a result of 7 turns
                                    // "0123" into "01237".
                                    prd.Classifications[indx] = prd.Classifications[indx] + chk;
                                }
                            }
                            else
                            {
                                string val = prd.Classifications[indx];
                                // With a filter, empty values and values whose length is not
                                // listed are skipped.
                                if (!String.IsNullOrEmpty(val) && trimLengths.Contains(val.Length))
                                {
                                    int chk = SpannerFunctions.CheckDigit(val);
                                    if (chk > -1)
                                    {
                                        prd.Classifications[indx] = val + chk;
                                    }
                                }
                            }
                            
                        }
                    }
                }
            }
            else if (referenceObject1 is PropertyInfo)
            {
                PropertyInfo prp = referenceObject1 as PropertyInfo;
                if (asUndo)
                {
                    if (referenceObject2 is List<Tuple<ProductObj, string>>)
                    {
                        (referenceObject2 as List<Tuple<ProductObj, string>>).ForEach(tpl => prp.SetValue(tpl.Item1, tpl.Item2));
                    }
                }
                else
                {
                    List<Tuple<ProductObj, string>> backupPs = new List<Tuple<ProductObj, string>>();
                    foreach (ProductObj prd in doc.Products)
                    {
                        object obj = prp.GetValue(prd);
                        if (obj != null )
                        {
                            if(obj is string str)
                            {
                                // Here the backup covers every value that passes the filter,
                                // including values that stay unchanged because CheckDigit returns
                                // a negative result.
                                if (trimLengths.Count == 0 || trimLengths.Contains(str.Length))
                                {
                                    backupPs.Add(new Tuple<ProductObj, string>(prd, str));
                                    int chk = SpannerFunctions.CheckDigit(str);
                                    if (chk > -1)
                                    {
                                        prp.SetValue(prd, str + chk);
                                    }
                                }
                            }
                        }
                    }
                    referenceObject2 = backupPs;
                }
            }
        }

        /// <summary>
        /// Converts a classification column or a string property with SpannerFunctions.IRI2UPC,
        /// using the same two modes and the same referenceObject2 backup as CleanWebText.
        /// </summary>
        public void IRI2UPC(bool asUndo)
        {
            if (referenceObject1 is int)
            {
                int indx = (int)referenceObject1;
                if (indx > -1 && indx < doc.ClassificationHeadings.Count)
                {
                    if (asUndo)
                    {
                        if (referenceObject2 is List<Tuple<ProductObj, string>>)
                        {
                            (referenceObject2 as List<Tuple<ProductObj, string>>).ForEach(tpl => tpl.Item1.Classifications[indx] = tpl.Item2);
                        }
                    }
                    else
                    {
                        referenceObject2 = doc.Products.Select(pr => new Tuple<ProductObj, string>(pr, pr.Classifications[indx])).ToList();
                        foreach (ProductObj prd in doc.Products)
                        {
                            prd.Classifications[indx] = SpannerFunctions.IRI2UPC(prd.Classifications[indx]);
                        }
                    }
                }
            }
            else if (referenceObject1 is PropertyInfo)
            {
                PropertyInfo prp = referenceObject1 as PropertyInfo;
                if (asUndo)
                {
                    if (referenceObject2 is List<Tuple<ProductObj, string>>)
                    {
                        (referenceObject2 as List<Tuple<ProductObj, string>>).ForEach(tpl => prp.SetValue(tpl.Item1, tpl.Item2));
                    }
                }
                else
                {
                    List<Tuple<ProductObj, string>> backupPs = new List<Tuple<ProductObj, string>>();
                    foreach (ProductObj prd in doc.Products)
                    {
                        object obj = prp.GetValue(prd);
                        if (obj != null && obj is string str)
                        {
                            string upc = SpannerFunctions.IRI2UPC(str);
                            // In property mode only the values the conversion changes are backed
                            // up and written, whereas column mode backs up every product.
                            if(str != upc)
                            {
                                backupPs.Add(new Tuple<ProductObj, string>(prd, str));
                                prp.SetValue(prd, upc);
                            }
                        }
                    }
                    referenceObject2 = backupPs;
                }
            }
        }

        /// <summary>
        /// The pattern variable doc hides the field, so the DocumentObj in targetObject is the one
        /// changed. Only the exact action text below selects the outlet default, and any other
        /// action text changes the channel default. index1 is the old value and index2 the new one.
        /// </summary>
        public void ChangeDefaultSelectedOutletChannel(bool asUndo)
        {
            if (targetObject is DocumentObj doc)
            {
                if (doingAction == "Change Default Selected Outlet")
                {
                    doc.DefaultSelectedOutletIndex = asUndo ? index1 : index2;
                }
                else
                {
                    doc.DefaultSelectedChannelIndex = asUndo ? index1 : index2;
                }
            }
        }

        /// <summary>
        /// Needs string text in both referenceObject1 (old) and referenceObject2 (new). The action
        /// "Change Previous Description" sets Previous, and any other action sets Latest.
        /// </summary>
        public void ChangeTimeDescription(bool asUndo)
        {
            if (targetObject is DocumentObj doc)
            {
                if (referenceObject1 is string txt1)
                {
                    if (referenceObject2 is string txt2)
                    {
                        if (doingAction == "Change Previous Description")
                        {
                            doc.Previous = asUndo ? txt1 : txt2;
                        }
                        else
                        {
                            doc.Latest = asUndo ? txt1 : txt2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets Time1 for the action "Change Time 1" and Time2 for any other action, using index1
        /// on undo and index2 on redo. It then calls Calculate on every product of that document.
        /// </summary>
        public void ChangeTime(bool asUndo)
        {
            if (targetObject is DocumentObj doc)
            {
                if (doingAction == "Change Time 1")
                {
                    doc.Time1 = asUndo ? index1 : index2;
                }
                else
                {
                    doc.Time2 = asUndo ? index1 : index2;
                }
                foreach (ProductObj prod in doc.Products)
                {
                    prod.Calculate();
                }
            }
        }

        /// <summary>
        /// Each entry carries a planogram with its old and new Weighted values, and undo writes the
        /// old value while redo writes the new one.
        /// </summary>
        public void ChangeWeighting(bool asUndo)
        {
            if(targetObject is List<Tuple<PlanogramObj, double, double>>)
            {
                (targetObject as List<Tuple<PlanogramObj, double, double>>).ForEach(ch => ch.Item1.Weighted = asUndo ? ch.Item2 : ch.Item3);
            }
        }
    }
}
