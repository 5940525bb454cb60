/*
 * Rebuilds the 3D models of a planogram position so they match its current facing counts.
 * Update3DModels first lists every facing the position should show as (type, x, y, z) tuples: main
 * facings are type 0, caps type 1 and side caps type 2. Facings outside the curve are trimmed on
 * curved shelves and tables, and pallets replace the list with their own indices. That list is
 * then matched against existing threeDModels by a string key, models with no facing are removed,
 * and models are built for facings that have none, with large sets thinned first. New models go
 * straight into the live scene when the planogram is selected, otherwise into the fitting's
 * positionModels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, System.ComponentModel.INotifyPropertyChanged
    {
        #region 3D functions

        /// <summary>
        /// Does nothing unless the planogram exists and its 3D is initialised. With
        /// updateExitingPosition every unmatched model is removed and the survivors are
        /// repositioned; without it, unmatched models with facingType -1 are kept. addIfLive
        /// chooses between adding new models to the scene and collecting them on the fitting.
        /// </summary>
        public void Update3DModels(bool addIfLive, bool updateExitingPosition)
        {
            if ((Planogram != null) && (Planogram.Is3DInitialised))
            {
                // A list of all facings in this position in 3D space in terms of x, y, z and type of facing
                List<(int type, int x, int y, int z)> allFacings = Enumerable.Range(1, linearFacings).SelectMany(lin => Enumerable.Range(1, verticalFacings).SelectMany(vert => Enumerable.Range(1, rearFacings).Select(rear => (0, lin, vert, rear)))).ToList(); // This provides the ability to remove 3d facings that will not appear in the position

                // For each linear column only the rear positions after the first Item1 and up to
                // Item1 + Item2 are kept. For example, with rearFacings 5, Item1 1 and Item2 3,
                // the first loop removes z 1, the second removes z 5, and z 2 to 4 stay.
                if ((fitting.FittingType == "Curved Shelf") || (fitting.FittingType == "Table"))
                {
                    CalculateCurvedShelfFacings();
                    // Get phys objs to be removed from curves
                    List<Tuple<int, int>> facingsToRemove = new List<Tuple<int, int>>();
                    // Index 0 of curvedShelfFacings belongs to column x = 1, so each pair is
                    // stored as (index + 1, z).
                    for(int index = 0; index < linearFacings; index++)
                    {
                        // From the edge to the first indent
                        for (int f = 1; f <= curvedShelfFacings[index].Item1; f++)
                        {
                            facingsToRemove.Add(new Tuple<int, int>(index + 1, f));
                        }
                        // From the last indent to the other edge
                        for (int f = rearFacings; f > curvedShelfFacings[index].Item1 + curvedShelfFacings[index].Item2; f--)
                        {
                            facingsToRemove.Add(new Tuple<int, int>(index + 1, f));
                        }
                    }

                    // Keys use only x and z, so one removed (x, z) pair drops that facing at every
                    // height y. The outer ToList finishes every group before any removal, so
                    // allFacings is not changed while the join reads it.
                    facingsToRemove.GroupJoin(allFacings,
                        naf => naf.Item1.ToString() + "." + naf.Item2.ToString(),
                        af => af.x.ToString() + "." + af.z.ToString(),
                        (naf, af) => af.ToList()).ToList().ForEach(rm => { rm.ForEach(r => { allFacings.Remove(r); }); });
                }

                // If any cap count is zero, no cap facings are added.
                if ((capLinearFacings > 0) && (capVerticalFacings > 0) && (capRearFacings > 0))
                {
                    allFacings.AddRange(Enumerable.Range(1, capLinearFacings).SelectMany(lin => Enumerable.Range(1, capVerticalFacings).SelectMany(vert => Enumerable.Range(1, capRearFacings).Select(rear => (1, lin, vert, rear)))));
                }

                if ((sideCapLinearFacings > 0) && (sideCapVerticalFacings > 0) && (sideCapRearFacings > 0))
                {
                    allFacings.AddRange(Enumerable.Range(1, sideCapLinearFacings).SelectMany(lin => Enumerable.Range(1, sideCapVerticalFacings).SelectMany(vert => Enumerable.Range(1, sideCapRearFacings).Select(rear => (2, lin, vert, rear)))));
                    // Entries of curvedShelfFacings after the first linearFacings belong to
                    // side-cap columns, so entry linearFacings becomes side-cap column x = 1. The
                    // trimming is still bounded by rearFacings.
                    if (fitting.FittingType == "Curved Shelf")
                    {
                        // This may have already been calculated !!!!!!!!!!!
                        if (curvedShelfFacings == null)
                        {
                            CalculateCurvedShelfFacings();
                        }
                        // Get phys objs to be removed from curves
                        List<Tuple<int, int>> sideCapFacingsToRemove = new List<Tuple<int, int>>();
                        for (int index = linearFacings; index < curvedShelfFacings.Count; index++)
                        {
                            // From the edge to the first indent
                            for (int f = 1; f <= curvedShelfFacings[index].Item1; f++)
                            {
                                sideCapFacingsToRemove.Add(new Tuple<int, int>(index + 1 - linearFacings, f));
                            }
                            // From the last indent to the other edge
                            for (int f = rearFacings; f > curvedShelfFacings[index].Item1 + curvedShelfFacings[index].Item2; f--)
                            {
                                sideCapFacingsToRemove.Add(new Tuple<int, int>(index + 1 - linearFacings, f));
                            }
                        }

                        // The join is limited to type 2, so main facings sharing the same x and z
                        // are left alone.
                        sideCapFacingsToRemove.GroupJoin(allFacings.Where(fn => (fn.type == 2)),
                            naf => naf.Item1.ToString() + "." + naf.Item2.ToString(),
                            af => af.x.ToString() + "." + af.z.ToString(),
                            (naf, af) => af.ToList()).ToList().ForEach(rm => { rm.ForEach(r => { allFacings.Remove(r); }); });
                    }
                }

                if (fitting.FittingType == "Pallet")
                {
                    // Pallets discard everything built above, including curve trimming and caps;
                    // each index array is read as type, x, y, z.
                    allFacings = PalletFacingIndices().Select(pfi => (pfi[0], pfi[1], pfi[2], pfi[3])).ToList();
                }

                // Get list of current 3d models in position in terms of their x, y, z and facing type
                List<(string grp, ThreeDModelObj mdl)> currentMerchandise = threeDModels.Where(fn => fn.yIndex > -1).Select(mdl => (grp: mdl.facingType.ToString() + mdl.merch + mdl.xIndex.ToString() + "," + mdl.yIndex.ToString() + "," + mdl.zIndex.ToString(), mdl: mdl)).ToList();

                // A list of the 3D models in position in list format that should be removed as there are no physical objects for them
                List<ThreeDModelObj> leftOvers = currentMerchandise.GroupJoin(allFacings, mc => mc.grp, af => af.type.ToString() + FacingTypeMerchStyle(af.type) + af.x.ToString() + "," + af.y.ToString() + "," + af.z.ToString(),
                    (mc, af) => (mdl: mc.mdl, remove: af.Count() == 0)).Where(fn => fn.remove).Select(fn => fn.mdl).ToList();

                // Make sure old 3D models are removed
                if (updateExitingPosition)
                {
                    // leftOvers holds models whose key of facing type, merch, x, y and z has no
                    // match among allFacings keyed with FacingTypeMerchStyle. A model whose merch
                    // differs from its type's current style is therefore removed and rebuilt too.
                    // Models with yIndex -1 never enter currentMerchandise, so they are never left
                    // over.
                    leftOvers.ForEach(rmv => { threeDModels.Remove(rmv); });

                    // The scene is touched only when this is its document's selected planogram and
                    // that document is the app's selected one, or none is selected. Otherwise the
                    // models only leave threeDModels.
                    if ((Planogram.Is3DInitialised) && (Planogram == Planogram.Doc.SelectedPlanogram) && ((Planogram.Doc.App.SelectedDocument == null) || (Planogram.Doc == Planogram.Doc.App.SelectedDocument)))
                    {
                        foreach (ThreeDModelObj rm in leftOvers)
                        {
                            Planogram.Doc.App.Remove3D(rm);
                        }
                    }
                }
                else
                {
                    foreach (ThreeDModelObj rm in leftOvers.Where(rm => rm.facingType > -1))
                    {
                        threeDModels.Remove(rm);
                        if ((Planogram.Is3DInitialised) && (Planogram == Planogram.Doc.SelectedPlanogram))
                        {
                            if ((Planogram.Doc.App.SelectedDocument == null) || (Planogram.Doc == Planogram.Doc.App.SelectedDocument))
                            {
                                Planogram.Doc.App.Remove3D(rm);
                            }
                        }
                    }
                }

                if (updateExitingPosition)
                {
                    // Runs after the removals, so only surviving models are moved.
                    threeDModels.ForEach(mdl => { Update3DModelPosition(mdl); });
                }

                // A list of the physical objs that do not have a 3D equivalent
                List<(int type, int x, int y, int z)> newPhysObjs = allFacings.GroupJoin(currentMerchandise, af => af.type.ToString() + FacingTypeMerchStyle(af.type) + af.x.ToString() + "," + af.y.ToString() + "," + af.z.ToString(), mc => mc.grp,
                    (af, mc) => (f: af, isNew: mc.Count() == 0)).Where(fn => fn.isNew).Select(fn => fn.f).ToList();
                // Make sure a facing will be displayed
                if (updateExitingPosition || (!leftOvers.Any(rm => rm.facingType > -1)))
                {
                    // The (-1, 1, 1, 0) entry is built below like any other facing. It is skipped
                    // only when existing positions are kept and a real facing model (facingType
                    // above -1) was just removed.
                    newPhysObjs.Add((-1, 1, 1, 0));
                }

                // Update 3d faces each time a position is refreshed
                foreach (List<ThreeDFaceObj> fn in threeDFaces.Where(fn => fn.Any(f2 => f2.facingType == -1)))
                {
                    foreach (ThreeDFaceObj face in fn)
                    {
                        // Points are refreshed on every call. The brush is rebuilt only when
                        // width, height or label changed since it was last drawn, or when no text
                        // has been recorded yet.
                        UpdateFacePoints(face);
                        if ((face.lastWidth != Width) || (face.lastHeight != Height) || (face.lastText == null) || (face.lastText != Label))
                        {
                            UpdateFaceBrush(face);
                        }
                    }
                }

                List<ThreeDModelObj> posMod = new List<ThreeDModelObj>();
                // Below 200 new facings, all are built at once. Per type, the first model comes
                // from its type and indices, and each later one is built from the model before it.
                if (newPhysObjs.Count < 200)
                {
                    foreach (var fr in newPhysObjs.GroupBy(mf => mf.type))
                    {
                        ThreeDModelObj fac = null;
                        foreach (var ac in fr)
                        {
                            fac = fac == null ? ThreeDFacingModel(ac.type, ac.x, ac.y, ac.z) : ThreeDFacingModel(ac.x, ac.y, ac.z, fac);
                            posMod.Add(fac);
                        }
                    }
                }
                else
                {
                    // Above 10000, only the front row (z == 1) is kept.
                    if (newPhysObjs.Count > 10000)
                    {
                        newPhysObjs = newPhysObjs.Where(mf => mf.z == 1).ToList();
                    }
                    // New physical objs to add
                    else if (newPhysObjs.Count > 1000)
                    {
                        // Filter out hidden physical objects
                        List<(int type, int x, int y, int z)> mFaces = newPhysObjs.Where(mf => mf.type == 0).ToList();
                        List<(int type, int x, int y, int z)> cFaces = newPhysObjs.Where(mf => mf.type == 1).ToList();
                        List<(int type, int x, int y, int z)> sFaces = newPhysObjs.Where(mf => mf.type == 2).ToList();
                        newPhysObjs = new List<(int type, int x, int y, int z)>();
                        if (mFaces.Count > 0)
                        {
                            // Only facings on the outer shell of each type's block survive,
                            // meaning x, y or z is 1 or the largest value present. For example, a
                            // 10 by 10 by 20 main block of 2000 keeps 848 and drops the 8 by 8 by
                            // 18 = 1152 interior facings.
                            int x0Max = mFaces.Max(mf => mf.x), y0Max = mFaces.Max(mf => mf.y), z0Max = mFaces.Max(mf => mf.z);
                            newPhysObjs.AddRange(mFaces.Where(mf => (mf.x == 1) || (mf.x == x0Max) || (mf.y == 1) || (mf.y == y0Max) || (mf.z == 1) || (mf.z == z0Max)));

                        }
                        if (cFaces.Count > 0)
                        {
                            int x1Max = cFaces.Max(mf => mf.x), y1Max = cFaces.Max(mf => mf.y), z1Max = cFaces.Max(mf => mf.z);
                            newPhysObjs.AddRange(cFaces.Where(mf => (mf.x == 1) || (mf.x == x1Max) || (mf.y == 1) || (mf.y == y1Max) || (mf.z == 1) || (mf.z == z1Max)));

                        }
                        if (sFaces.Count > 0)
                        {
                            int x2Max = sFaces.Max(mf => mf.x), y2Max = sFaces.Max(mf => mf.y), z2Max = sFaces.Max(mf => mf.z);
                            newPhysObjs.AddRange(sFaces.Where(mf => (mf.x == 1) || (mf.x == x2Max) || (mf.y == 1) || (mf.y == y2Max) || (mf.z == 1) || (mf.z == z2Max)));

                        }
                    }

                    // Counts from 200 to 1000 reach this point unfiltered. If 2000 or more remain
                    // after thinning, no new models are built in this call.
                    if (newPhysObjs.Count < 2000)
                    {
                        foreach (var fr in newPhysObjs.GroupBy(mf => mf.type))
                        {
                            ThreeDModelObj fac = null;
                            foreach (var ac in fr)
                            {
                                if (fac == null)
                                {
                                    fac = ThreeDFacingModel(ac.type, ac.x, ac.y, ac.z);
                                }
                                else
                                {
                                    // Later models return their Model3DCollection alongside. Each
                                    // pair is queued on the planogram's postponedModels instead of
                                    // being added now.
                                    Tuple<ThreeDModelObj, Model3DCollection> mdt = ThreeDFacingModelTuple(ac.x, ac.y, ac.z, fac);
                                    fac = mdt.Item1;
                                    Planogram.postponedModels.Add(mdt);
                                }
                                posMod.Add(fac);
                            }
                        }
                        // AddPostponed is called after the loop only while the planogram's
                        // addingPostponed flag is false.
                        if (!Planogram.addingPostponed)
                        {
                            Planogram.AddPostponed();
                        }
                    }
                }

                if (addIfLive)
                {
                    // Models are added live only when this planogram is the selected planogram of
                    // the app's selected document. Otherwise, with addIfLive set, the new models
                    // are added nowhere.
                    if ((Planogram != null) && (Planogram.Doc != null) && (Planogram.Doc.App.SelectedDocument != null) && (Planogram.Doc.App.SelectedDocument.SelectedPlanogram != null) && (Planogram.Doc.App.SelectedDocument.SelectedPlanogram == Planogram))
                    {
                        // Null entries in posMod are skipped.
                        foreach (ThreeDModelObj fn in posMod.Where(fn => fn != null))
                        {
                            Planogram.Doc.App.AddExisting3D(fn.ui3D);
                        }
                    }
                }
                else
                {
                    foreach (ThreeDModelObj fn in posMod.Where(fn => fn != null))
                    {
                        // Without addIfLive, the new models are collected on the fitting's
                        // positionModels and not added to the scene here.
                        Fitting.positionModels.Add(fn);
                    }
                }
            }
        }
        #endregion
    }
}
