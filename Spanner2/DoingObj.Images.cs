/*
 * Applies or reverses recorded image, point-of-sale and fitting edits on the partial DoingObj,
 * each method taking asUndo to pick the direction. The edit's saved state lives in the object's
 * fields: targetObject, referenceObject1 and referenceObject2, index1, long1 and long2,
 * doingReference and positionsDetails. Several methods fill those fields for reversal on the
 * forward run, some only while they are still null so a later redo keeps the first capture.
 * Image-resource methods keep doc.ImageResources in step with each object's image dictionary, and
 * face-image methods turn a face name into a dictionary key and then refresh drawings and
 * bindings. The remaining methods change point-of-sale text and obstruction, combine shelves and
 * attach or detach cloned fittings, queuing affected fittings on doc.awaitingRemerch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

//For Undo and Redo actions

namespace Spanner2
{
    public partial class DoingObj

    {
        /// <summary>
        /// Removes the BitmapSource held in targetObject from doc.ImageResources and clears it from
        /// every bay, fitting and point of sale that shows it. Undo puts the image back at its old
        /// index and restores it on the same dictionary keys. The forward run records index1 and,
        /// in referenceObject1, the objects and keys it cleared, overwriting both each time it
        /// runs.
        /// </summary>
        public void DeleteImageResource(bool asUndo)
        {
            if(targetObject is BitmapSource)
            {
                BitmapSource imageResource = targetObject as BitmapSource;

                if (asUndo)
                {
                    // Reinserts at the saved position only while that index is below Count;
                    // otherwise it appends. For example, index1 2 with Count 2 falls through to
                    // Add, which still lands the image at index 2. The Contains checks stop a
                    // second copy from being added.
                    if (index1 > -1 && doc.ImageResources.Count > index1 && !doc.ImageResources.Contains(imageResource))
                    {
                        doc.ImageResources.Insert(index1, imageResource);
                    }
                    else if (!doc.ImageResources.Contains(imageResource))
                    {
                        doc.ImageResources.Add(imageResource);
                    }

                    // referenceObject1 holds the list built on the forward run: each tuple pairs
                    // an object with the keys that showed this image. Restoring overwrites
                    // whatever image has since been placed on those keys.
                    if(referenceObject1 is List<Tuple<PhysicalObj, List<int>>>)
                    {
                        foreach (Tuple<PhysicalObj, List<int>> gf in referenceObject1 as List<Tuple<PhysicalObj, List<int>>>)
                        {
                            foreach (int i in gf.Item2)
                            {
                                if (gf.Item1.ImagesDictionary().ContainsKey(i))
                                {
                                    gf.Item1.ImagesDictionary()[i] = imageResource;
                                }
                                else
                                {
                                    gf.Item1.ImagesDictionary().Add(i, imageResource);
                                }

                                // Each key raises its own change notice, and the face and front-on
                                // sources are then refreshed once per object.
                                gf.Item1.ImageContextPropertyChanged(i);
                            }

                            gf.Item1.UpdateFaceImageSources();
                            gf.Item1.UpdateFrontOnImageSources();
                        }
                    }
                } 
                else
                {
                    // index1 is taken again on every forward run, so a redo after an undo records
                    // the position the image has at that moment.
                    index1 = doc.ImageResources.IndexOf(imageResource);

                    // If the image is no longer in the collection, nothing changes and
                    // referenceObject1 keeps its previous value.
                    if(index1 > -1)
                    {
                        // The candidates are the bays, fittings and points of sale of every
                        // planogram in the document.
                        List<PhysicalObj> lstPyObj = doc.Planograms.SelectMany(pln => pln.Bays).Select(b => b as PhysicalObj).ToList();
                        lstPyObj.AddRange(doc.Planograms.SelectMany(pln => pln.Fittings).Select(f => f as PhysicalObj));
                        lstPyObj.AddRange(doc.Planograms.SelectMany(pln => pln.PointsOfSale).Select(ps => ps as PhysicalObj));

                        // Built before the image is removed so the keys that used it are still
                        // known, and only objects with at least one such key are kept. For
                        // example, a fitting showing the image on keys 1 and 3 becomes (fitting,
                        // [1, 3]).
                        List<Tuple<PhysicalObj, List<int>>> gfPypList = lstPyObj.Where(obj => obj.ImagesDictionary().Any(dic => dic.Value == imageResource)).Select(obj => 
                        {
                            return new Tuple<PhysicalObj, List<int>>(obj, obj.ImagesDictionary().Where(dic => dic.Value == imageResource).Select(kvp => kvp.Key).ToList());
                        }).ToList();

                        doc.ImageResources.Remove(imageResource);
                        foreach (Tuple<PhysicalObj, List<int>> gf in gfPypList)
                        {
                            foreach (int i in gf.Item2)
                            {
                                if (gf.Item1.ImagesDictionary().ContainsKey(i))
                                {
                                    gf.Item1.ImagesDictionary().Remove(i);
                                }

                                gf.Item1.ImageContextPropertyChanged(i);
                            }

                            gf.Item1.UpdateFaceImageSources();
                            gf.Item1.UpdateFrontOnImageSources();
                        }

                        // Kept so the undo branch can put the image back on exactly these objects
                        // and keys.
                        referenceObject1 = gfPypList;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the image in targetObject one place within doc.ImageResources. With doingReference
        /// "Up" the forward run moves it toward index 0 and undo moves it back; any other value
        /// reverses both directions. For example, an image at 3 with "Up" goes to 2, and undo takes
        /// it from 2 back to 3.
        /// </summary>
        public void MoveImageResource(bool asUndo)
        {
            if(targetObject is BitmapSource)
            {
                BitmapSource imageResource = targetObject as BitmapSource;

                int index = doc.ImageResources.IndexOf(imageResource);

                if(index > -1)
                {
                    int newIndex;

                    if(doingReference == "Up")
                    {
                        newIndex = index + (asUndo ? 1 : -1);
                    }
                    else
                    {
                        newIndex = index + (asUndo ? -1 : 1);
                    }

                    // A negative target, such as moving the first image up, leaves the list
                    // unchanged.
                    if(newIndex > -1)
                    {
                        doc.ImageResources.Remove(imageResource);

                        // Remove has already shortened the list by one, and Insert accepts an
                        // index equal to Count, which appends. For example, with 4 images and the
                        // last at 3 moving down, newIndex is 4, Count drops to 3, and Add puts it
                        // back at index 3.
                        if (doc.ImageResources.Count >= newIndex)
                        {
                            doc.ImageResources.Insert(newIndex, imageResource);
                        }
                        else
                        {
                            doc.ImageResources.Add(imageResource);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the image referenceObject1 with referenceObject2 at the same index in
        /// doc.ImageResources, then points every face key that showed the old image at the new one.
        /// Undo swaps the roles of the two references, and both must be BitmapSource for anything
        /// to happen.
        /// </summary>
        public void EditImageResource(bool asUndo)
        {
            if(referenceObject1 is BitmapSource && referenceObject2 is BitmapSource)
            {
                BitmapSource pre = asUndo ? referenceObject2 as BitmapSource : referenceObject1 as BitmapSource;
                BitmapSource post = asUndo ? referenceObject1 as BitmapSource : referenceObject2 as BitmapSource;

                int index = doc.ImageResources.IndexOf(pre);

                // When the image being replaced is absent from the collection, the face
                // dictionaries are not touched either.
                if (index > -1)
                {
                    doc.ImageResources.Remove(pre);
                    doc.ImageResources.Insert(index, post);

                    foreach (PlanogramObj pln in doc.Planograms)
                    {
                        // Only the objects returned by PlanogramNonPositionPhysicalObjects are
                        // searched for the old image.
                        foreach (PhysicalObj py in pln.PlanogramNonPositionPhysicalObjects())
                        {
                            // The matches are copied into a list first, so the loop below writes
                            // to the dictionary while reading from that separate list.
                            List<KeyValuePair<int, BitmapSource>> keySource = py.ImagesDictionary().Where(id => id.Value == pre).ToList();

                            if(keySource.Count > 0)
                            {
                                foreach (KeyValuePair<int, BitmapSource> ks in keySource)
                                {
                                    py.ImagesDictionary()[ks.Key] = post;

                                    py.ImageContextPropertyChanged(ks.Key);
                                }

                                py.UpdateFaceImageSources();
                                py.UpdateFrontOnImageSources();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes one face image from targetObject, which must be the FittingObj, BayObj or
        /// PointOfSaleObj that doingReference names, and undo puts the saved image back. The
        /// forward run stores the removed image in referenceObject1 only the first time, so a redo
        /// keeps the original image.
        /// </summary>
        public void DeleteImage(bool asUndo)
        {
            // For an unmatched doingReference, the default case leaves the image dictionaries
            // unchanged, but the refresh after the switch still runs.
            int index = 0;

            switch (doingReference)
            {
                case "Fitting Left":
                case "Fitting Right":
                case "Fitting Front":
                case "Fitting Top":
                case "Shelf Riser":
                case "Fitting Bottom":
                case "Fitting Back":

                    // The position in this array is the image dictionary key, so the order must
                    // match AddImage's list.
                    index = Array.IndexOf(new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", "Fitting Back" }, doingReference);

                    if (asUndo)
                    {
                        // Undo restores only a captured bitmap. If the face was empty when the
                        // delete first ran, referenceObject1 stays null and nothing is added back.
                        if (referenceObject1 != null && referenceObject1 is BitmapSource)
                        {
                            if((targetObject as FittingObj).Images.ContainsKey(index))
                            {
                                (targetObject as FittingObj).Images[index] = referenceObject1 as BitmapSource;
                            }
                            else
                            {
                                (targetObject as FittingObj).Images.Add(index, referenceObject1 as BitmapSource);
                            }
                        }
                    }
                    else
                    {
                        // The capture happens only while referenceObject1 is null, so repeated
                        // undo and redo cycles keep the image first removed.
                        if (referenceObject1 == null && (targetObject as FittingObj).Images.ContainsKey(index))
                        {
                            referenceObject1 = (targetObject as FittingObj).Images[index];
                        }

                        if ((targetObject as FittingObj).Images.ContainsKey(index))
                        {
                            (targetObject as FittingObj).Images.Remove(index);
                        }
                    }

                    break;

                case "Base Bottom":
                case "Bay Back":
                case "Base Top":
                case "Base Front":
                case "Base Right":
                case "Base Left":
                case "Base Back":

                    // Bay face keys: "Bay Back" is 0 up to "Base Back" at 6; the order must match
                    // AddImage.
                    index = Array.IndexOf(new string[] { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left", "Base Back" }, doingReference);

                    if (asUndo)
                    {

                        if (referenceObject1 != null && referenceObject1 is BitmapSource)
                        {
                            if ((targetObject as BayObj).Images.ContainsKey(index))
                            {
                                (targetObject as BayObj).Images[index] = referenceObject1 as BitmapSource;
                            }
                            else
                            {
                                (targetObject as BayObj).Images.Add(index, referenceObject1 as BitmapSource);
                            }
                        }
                    }
                    else
                    {
                        if (referenceObject1 == null && (targetObject as BayObj).Images.ContainsKey(index))
                        {
                            referenceObject1 = (targetObject as BayObj).Images[index];
                        }

                        if ((targetObject as BayObj).Images.ContainsKey(index))
                        {
                            (targetObject as BayObj).Images.Remove(index);
                        }

                    }

                    break;

                case "Point_of_Sale Front":
                case "Point_of_Sale Right":
                case "Point_of_Sale Top":
                case "Point_of_Sale Bottom":
                case "Point_of_Sale Left":
                case "Point_of_Sale Back":

                    // "Not Used" takes slot 0, so point-of-sale faces start at key 1:
                    // "Point_of_Sale Front" maps to 1 and "Point_of_Sale Back" to 6.
                    index = Array.IndexOf(new string[] { "Not Used", "Point_of_Sale Front", "Point_of_Sale Right", "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" }, doingReference);

                    if (asUndo)
                    {
                        if (referenceObject1 != null && referenceObject1 is BitmapSource)
                        {
                            if ((targetObject as PointOfSaleObj).Images.ContainsKey(index))
                            {
                                (targetObject as PointOfSaleObj).Images[index] = referenceObject1 as BitmapSource;
                            }
                            else
                            {
                                (targetObject as PointOfSaleObj).Images.Add(index, referenceObject1 as BitmapSource);
                            }
                        }
                    }
                    else
                    {
                        if (referenceObject1 == null && (targetObject as PointOfSaleObj).Images.ContainsKey(index))
                        {
                            referenceObject1 = (targetObject as PointOfSaleObj).Images[index];
                        }

                        if ((targetObject as PointOfSaleObj).Images.ContainsKey(index))
                        {
                            (targetObject as PointOfSaleObj).Images.Remove(index);
                        }

                    }

                    break;

                default:

                    break;
            }


            // Each of the target's drawings reloads its image after the dictionary change.
            foreach (var gf in (targetObject as PhysicalObj).NonNullDrawings)
            {
                gf.UpdateImage();
            }

            // typeIndex picks the subclass whose face sources are refreshed. Here
            // ImageContextPropertyChanged is given the face name, whereas the resource methods
            // above pass an integer key.
            int typeIndex = (targetObject as PhysicalObj).typeIndex;

            if (typeIndex == PhysicalObj.TypeIndexBay)
            {
                (targetObject as BayObj).UpdateFaceImageSources();
                (targetObject as BayObj).ImageContextPropertyChanged(doingReference);
            }
            else if (typeIndex == PhysicalObj.TypeIndexFitting)
            {
                (targetObject as FittingObj).UpdateFaceImageSources();
                (targetObject as FittingObj).ImageContextPropertyChanged(doingReference);
            }
            else if (typeIndex == 4)
            {
                (targetObject as PointOfSaleObj).UpdateFaceImageSources();
                (targetObject as PointOfSaleObj).ImageContextPropertyChanged(doingReference);
            }
        }

        /// <summary>
        /// Runs the DoingObj list in targetObject as one step. Undo walks the list backwards so
        /// each step is reversed against the state its forward run left; for steps A, B and C, undo
        /// runs C, B, then A.
        /// </summary>
        public void ConsolodateImages(bool asUndo)
        {
            if (targetObject is List<DoingObj>)
            {
                List<DoingObj> doingObjs = targetObject as List<DoingObj>;

                if (asUndo)
                {
                    for (int i = doingObjs.Count - 1; i >= 0; i--)
                    {
                        doingObjs[i].DoingDo(true);
                    }
                }
                else
                {
                    foreach (DoingObj dobj in doingObjs)
                    {
                        dobj.DoingDo(false);
                    }
                }
            }
        }

        /// <summary>
        /// Puts the image in referenceObject2 on the face that doingReference names. If the face
        /// already had an image and referenceObject1 is still null, the forward run saves that
        /// image in referenceObject1 and renames doingAction to "Change Image", so undo restores
        /// the old image rather than removing the new one.
        /// </summary>
        public void AddImage(bool asUndo)
        {
            int index = 0;

            switch(doingReference)
            {
                case "Fitting Left":
                case "Fitting Back":
                case "Fitting Right":
                case "Fitting Front":
                case "Fitting Top":
                case "Shelf Riser":
                case "Fitting Bottom":

                    // Same key order as DeleteImage, with "Fitting Back" at key 6.
                    index = Array.IndexOf(new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", "Fitting Back" }, doingReference);

                    if (asUndo)
                    {
                        // With referenceObject1 null the face was empty before, so undo removes
                        // the added image; otherwise the saved image is put back. When the key is
                        // absent, neither branch acts.
                        if (referenceObject1 == null && (targetObject as FittingObj).Images.ContainsKey(index))
                        {
                            (targetObject as FittingObj).Images.Remove(index);
                        }
                        else if(referenceObject1 is BitmapSource && (targetObject as FittingObj).Images.ContainsKey(index))
                        {
                            (targetObject as FittingObj).Images[index] = referenceObject1 as BitmapSource;
                        }
                    }
                    else
                    {
                        // Only the first forward run captures the old image. On a redo,
                        // referenceObject1 already holds it and is not replaced by the image being
                        // added.
                        if (referenceObject1 == null && (targetObject as FittingObj).Images.ContainsKey(index))
                        {
                            doingAction = "Change Image";
                            referenceObject1 = (targetObject as FittingObj).Images[index];
                        }


                        if ((targetObject as FittingObj).Images.ContainsKey(index))
                        {
                            (targetObject as FittingObj).Images[index] = referenceObject2 as BitmapSource;
                        }
                        else
                        {
                            (targetObject as FittingObj).Images.Add(index, referenceObject2 as BitmapSource);
                        }
                    }
                    break;
                
                case "Base Bottom":
                case "Bay Back":
                case "Base Top":
                case "Base Front":
                case "Base Right":
                case "Base Left":
                case "Base Back":

                    index = Array.IndexOf(new string[] { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left", "Base Back" }, doingReference);

                    if (asUndo)
                    {
                        if (referenceObject1 == null && (targetObject as BayObj).Images.ContainsKey(index))
                        {
                            (targetObject as BayObj).Images.Remove(index);
                        }
                        else if(referenceObject1 is BitmapSource && (targetObject as BayObj).Images.ContainsKey(index))
                        {
                            (targetObject as BayObj).Images[index] = referenceObject1 as BitmapSource;
                        }

                    }
                    else
                    {
                        if (referenceObject1 == null && (targetObject as BayObj).Images.ContainsKey(index))
                        {
                            doingAction = "Change Image";
                            referenceObject1 = (targetObject as BayObj).Images[index];
                        }

                        if ((targetObject as BayObj).Images.ContainsKey(index))
                        {
                            (targetObject as BayObj).Images[index] = referenceObject2 as BitmapSource;
                        }
                        else
                        {
                            (targetObject as BayObj).Images.Add(index, referenceObject2 as BitmapSource);
                        }
                    }
                    break;

                case "Point_of_Sale Front":
                case "Point_of_Sale Right":
                case "Point_of_Sale Top":
                case "Point_of_Sale Bottom":
                case "Point_of_Sale Left":
                case "Point_of_Sale Back":

                    index = Array.IndexOf(new string[] { "Not Used", "Point_of_Sale Front", "Point_of_Sale Right", "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" }, doingReference);

                    if (asUndo)
                    {
                        if (referenceObject1 == null && (targetObject as PointOfSaleObj).Images.ContainsKey(index))
                        {
                            (targetObject as PointOfSaleObj).Images.Remove(index);
                        }
                        else if(referenceObject1 is BitmapSource && (targetObject as PointOfSaleObj).Images.ContainsKey(index))
                        {
                            (targetObject as PointOfSaleObj).Images[index] = referenceObject1 as BitmapSource;
                        }

                    }
                    else
                    {
                        if (referenceObject1 == null && (targetObject as PointOfSaleObj).Images.ContainsKey(index))
                        {
                            doingAction = "Change Image";
                            referenceObject1 = (targetObject as PointOfSaleObj).Images[index];
                        }

                        if ((targetObject as PointOfSaleObj).Images.ContainsKey(index))
                        {
                            (targetObject as PointOfSaleObj).Images[index] = referenceObject2 as BitmapSource;
                        }
                        else
                        {
                            (targetObject as PointOfSaleObj).Images.Add(index, referenceObject2 as BitmapSource);
                        }

                    }
                    break;

                // The "Loaded" case uses index1 directly as the key and referenceObject1 as the
                // image, with no face-name lookup. Undo removes that key whatever it held before,
                // and the refresh below passes "Loaded" as the face name.
                case "Loaded":
                    if(targetObject is PhysicalObj pyObj)
                    {
                        Dictionary<int, BitmapSource> imgs = pyObj.ImagesDictionary();
                        if (asUndo)
                        {
                            if (imgs.ContainsKey(index1))
                            {
                                imgs.Remove(index1);
                            }
                        }
                        else
                        {
                            if (imgs.ContainsKey(index1))
                            {
                                imgs[index1] = referenceObject1 as BitmapSource;
                            }
                            else
                            {
                                imgs.Add(index1, referenceObject1 as BitmapSource);
                            }
                        }
                    }
                    break;

                default:
                    
                    break;
            }


            foreach (var gf in (targetObject as PhysicalObj).NonNullDrawings)
            {
                gf.UpdateImage();
            }

            int typeIndex = (targetObject as PhysicalObj).typeIndex;

            if(typeIndex == PhysicalObj.TypeIndexBay)
            {
                (targetObject as BayObj).UpdateFaceImageSources();
                (targetObject as BayObj).ImageContextPropertyChanged(doingReference);
            }
            else if(typeIndex == PhysicalObj.TypeIndexFitting)
            {
                (targetObject as FittingObj).UpdateFaceImageSources();
                (targetObject as FittingObj).ImageContextPropertyChanged(doingReference);
            }
            else if(typeIndex == 4)
            {
                (targetObject as PointOfSaleObj).UpdateFaceImageSources();
                (targetObject as PointOfSaleObj).ImageContextPropertyChanged(doingReference);
            }
        }

        /// <summary>
        /// referenceObject1 holds the old text and referenceObject2 the new. Undo applies the old
        /// one, and nothing changes unless both are strings.
        /// </summary>
        public void ChangePointOfSaleText(bool asUndo)
        {
            if(targetObject is PointOfSaleObj && referenceObject1 is string && referenceObject2 is string)
            {
                (targetObject as PointOfSaleObj).Txt = asUndo ? (string)referenceObject1 : (string)referenceObject2;
            }
        }

        /// <summary>
        /// With doingReference "Obstruct" the forward run turns Obstructs on, undo applies the
        /// opposite, and any other value reverses both. The forward run records positionsDetails
        /// from ReMerchandiseClashingFittings only once, and undo restores them through
        /// RevertPositionsDetails before the clash checks.
        /// </summary>
        public void ChangeObstructs(bool asUndo)
        {
            if(targetObject is PointOfSaleObj)
            {
                PointOfSaleObj pointOfSale = targetObject as PointOfSaleObj;

                bool newObstructs = doingReference == "Obstruct";

                if (asUndo)
                {
                    newObstructs = !newObstructs;

                    RevertPositionsDetails();
                }
                else
                {
                    if (positionsDetails == null)
                    {
                        positionsDetails = pointOfSale.Planogram.ReMerchandiseClashingFittings(pointOfSale);
                    }
                }

                // Pairs each fitting whose FittingType is "Shelf" with its merchandisable
                // shelf-space object, then gives every such object a new EncapsulateObj before the
                // clash tests use it.
                List<(FittingObj shelf, PhysicalObj obj)> lstGyph = pointOfSale.Planogram.Fittings.Where(ft => ft.FittingType == "Shelf").Select(ft => (shelf: ft, obj: ft.MerchandisableShelfSpaceObject())).ToList();

                lstGyph.ForEach(fn => 
                { 
                    fn.obj.encapsulate = new EncapsulateObj(fn.obj); 
                });

                List<PhysicalObj> fittingsToReMerch;

                // Obstructs is set before the clash tests when it turns on and cleared after them
                // when it turns off. The tests therefore see the point of sale as obstructing in
                // whichever state it has been flagged obstructing.
                if (newObstructs)
                {
                    pointOfSale.Obstructs = newObstructs;

                    fittingsToReMerch = pointOfSale.Planogram.EncapsulatesClash(pointOfSale);
                    fittingsToReMerch.AddRange(lstGyph.Where(fn => pointOfSale.Planogram.PhysicalObjectsClash(fn.obj, pointOfSale)).Select(fn => fn.shelf));
                }
                else
                {
                    fittingsToReMerch = pointOfSale.Planogram.EncapsulatesClash(pointOfSale);
                    fittingsToReMerch.AddRange(lstGyph.Where(fn => pointOfSale.Planogram.PhysicalObjectsClash(fn.obj, pointOfSale)).Select(fn => fn.shelf));

                    pointOfSale.Obstructs = newObstructs;
                }

                // Only FittingObj entries from the clash results are queued for remerchandising.
                doc.awaitingRemerch.AddRange(fittingsToReMerch.OfType<FittingObj>());

                // The point-of-sale resize formatting runs only while the app's ReSizeVisibility
                // is the string "Visible".
                if (pointOfSale.Planogram.Doc.App.ReSizeVisibility == "Visible")
                {
                    pointOfSale.Planogram.FormatPointOfSaleResize();
                }
            }
        }

        /// <summary>
        /// Merges shelfTwo (referenceObject2) into shelfOne (referenceObject1). The forward run
        /// removes shelfTwo and its drawings from the planogram, moves its positions onto shelfOne
        /// in order, and sets shelfOne.Width to long2. Undo adds shelfTwo back, points its
        /// positions at it, restores the recorded position details, and sets the width to long1.
        /// </summary>
        public void CombineShelves(bool asUndo)
        {
            if(referenceObject1 is FittingObj && referenceObject2 is FittingObj)
            {
                FittingObj shelfOne = referenceObject1 as FittingObj;
                FittingObj shelfTwo = referenceObject2 as FittingObj;

                if (asUndo)
                {
                    if (!shelfTwo.Planogram.Fittings.Contains(shelfTwo))
                    {
                        shelfTwo.Planogram.Fittings.Add(shelfTwo);
                    }

                    // Each position in shelfTwo.Positions is pointed back at shelfTwo and taken
                    // out of shelfOne's list.
                    foreach (PositionObj pn in shelfTwo.Positions)
                    {
                        pn.Fitting = shelfTwo;
                        shelfOne.Positions.Remove(pn);
                    }

                    // Runs after the positions are reassigned, so the recorded details of both
                    // shelves' positions are applied last.
                    RevertPositionsDetails();

                    // 3D drawings are rebuilt only for a shelf that has none while the planogram's
                    // 3D view is initialised.
                    if(shelfOne.threeDModels.Count == 0 && shelfOne.Planogram.Is3DInitialised)
                    {
                        shelfOne.Initialise3DDrawings();
                    }

                    if (shelfTwo.threeDModels.Count == 0 && shelfTwo.Planogram.Is3DInitialised)
                    {
                        shelfTwo.Initialise3DDrawings();
                    }

                    shelfOne.Width = this.long1;

                    shelfTwo.AddDrawings();
                }
                else
                {
                    // Records the details of both shelves' positions once, before anything moves,
                    // so every undo restores the same starting state.
                    if(positionsDetails == null)
                    {
                        positionsDetails = shelfOne.PositionsDetails();
                        positionsDetails.AddRange(shelfTwo.PositionsDetails());
                    }

                    if (shelfTwo.Planogram.Fittings.Contains(shelfTwo))
                    {
                        shelfTwo.Planogram.Fittings.Remove(shelfTwo);
                    }

                    shelfTwo.RemoveDrawings();

                    // Positions are taken left to right by X, and each is inserted before the
                    // first shelfOne position with a greater MidX, keeping the list ordered by
                    // MidX. For example, with shelfOne MidX values 10 and 50, a position at MidX
                    // 30 goes to index 1, and one at 70 is appended.
                    foreach (PositionObj position in shelfTwo.Positions.OrderBy(psn => psn.X))
                    {
                        position.Fitting = shelfOne;

                        if (shelfOne.Positions.Any(psn => psn.MidX > position.MidX))
                        {
                            shelfOne.Positions.Insert(shelfOne.Positions.IndexOf(shelfOne.Positions.First(psn => psn.MidX > position.MidX)), position);
                        }
                        else
                        {
                            shelfOne.Positions.Add(position);
                        }
                    }

                    shelfOne.Width = long2;
                }

                // Every fitting in the planogram is queued for remerchandising, in both
                // directions.
                doc.awaitingRemerch.AddRange(shelfOne.Planogram.Fittings);
            }
        }

        /// <summary>
        /// targetObject is a fitting already built with its positions. The forward run attaches it:
        /// position drawings, product position lists, fitting drawings and the planogram's fitting
        /// list. Undo detaches each of those and reverts the recorded position details. Both
        /// directions then remerchandise clashing fittings, queue this fitting and resize the
        /// planogram.
        /// </summary>
        public void CloneFittingsAndPositions(bool asUndo)
        {
            if(targetObject is FittingObj)
            {
                FittingObj fittingObj = targetObject as FittingObj;
                PlanogramObj planogram = fittingObj.Planogram;

                List<Tuple<PositionObj, List<Tuple<System.Reflection.PropertyInfo, object>>>> lstPosDet;

                if (asUndo)
                {
                    foreach (PositionObj pn in fittingObj.Positions)
                    {
                        pn.RemoveDrawings();

                        // The Contains checks keep each product's position list free of duplicates
                        // and skip removing what is already gone.
                        if (pn.Product.Positions.Contains(pn))
                        {
                            pn.Product.Positions.Remove(pn);
                        }
                    }

                    fittingObj.RemoveDrawings();

                    if (planogram.Fittings.Contains(fittingObj))
                    {
                        planogram.Fittings.Remove(fittingObj);
                    }

                    RevertPositionsDetails();
                }
                else
                {
                    foreach (PositionObj position in fittingObj.Positions)
                    {
                        position.AddDrawings();

                        if (!position.Product.Positions.Contains(position))
                        {
                            position.Product.Positions.Add(position);
                        }
                    }

                    fittingObj.AddDrawings();

                    if (!planogram.Fittings.Contains(fittingObj))
                    {
                        planogram.Fittings.Add(fittingObj);
                    }
                }

                // Runs in both directions, but its result is kept only on the first forward run,
                // so undo keeps reverting to the details captured then.
                lstPosDet = planogram.ReMerchandiseClashingFittings(fittingObj);

                if(!asUndo && positionsDetails == null)
                {
                    positionsDetails = lstPosDet;
                }

                planogram.Doc.awaitingRemerch.Add(fittingObj);

                planogram.ReSize();
            }
        }
    }
}
