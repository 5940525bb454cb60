/*
 * Builds the per-frame change lists that animate a transition from a pre plan to a post plan, and
 * pairs up the objects of the two plans. MatchPositions pairs positions by product and
 * MatchFittings pairs fittings by their match code; each returns index-aligned matched pre and
 * post lists of equal length, plus removed and added lists. FadePhysicalObjects treats two lists
 * as pairs sharing an index, with any unmatched extras at the end of the longer list. It fades
 * those extras out or in and tweens each pair's position, size and colour. All its work is queued
 * onto the shared Frames collection from startFrame onwards, and animationObjects is both searched
 * and extended, so models built here can be found by later calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.Kernel;
using SkiaSharp;
using FFMpegCore;
using FFMpegCore.Arguments;
using FFMpegCore.Pipes;
using LiveChartsCore.Kernel.Sketches;

namespace Spanner2
{
    public partial class AnimationObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Only one of the fade-out and fade-in branches runs per call, then every index-aligned
        /// pair is tweened. Frames must hold entries from startFrame to startFrame + durationFrames
        /// - 1, since every step writes into that span. Each animationObjects tuple holds an
        /// object, its face groups (which take opacity and brush changes) and its 3D models (which
        /// take translate, scale, insert and remove).
        /// </summary>
        private void FadePhysicalObjects(List<PhysicalObj> prePlanObjects, List<PhysicalObj> postPlanObjects, int startFrame, int durationFrames, List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>> animationObjects)
        {
            if (prePlanObjects.Count > postPlanObjects.Count) // objects have been removed from pre plan
            {
                // The extra pre objects are the tail starting at index postPlanObjects.Count; e.g.
                // 5 pre and 3 post fade out pre items 3 and 4.
                foreach (var fadeOutObject in Enumerable.Range(postPlanObjects.Count, prePlanObjects.Count - postPlanObjects.Count).Select(i => prePlanObjects[i]).ToList())
                {
                    var aobj = animationObjects.FirstOrDefault(ao => ao.Item1 == fadeOutObject);
                    // An object with no built models has nothing on screen, so it is skipped
                    // rather than built just to fade out.
                    if (aobj != null)
                    {
                        for (var i = 0; i < durationFrames - 1; i++) // leave a frame at end
                        {
                            // Opacity steps down from full; with durationFrames 4 the first three
                            // frames get 0.75, 0.5 and 0.25, and the models are removed on the
                            // fourth frame instead of showing opacity 0.
                            var op = 1 - (i + 1) / (double)durationFrames;
                            aobj.Item2.ForEach(fg =>
                            {
                                Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "opacity", faces = fg, d1 = op });
                            });
                        }
                        aobj.Item3.ForEach(mdl => Frames[startFrame + durationFrames - 1].toRemove.Add(mdl));
                    }
                }
            }
            else if (postPlanObjects.Count > prePlanObjects.Count)
            {
                foreach (var fadeInObject in Enumerable.Range(prePlanObjects.Count, postPlanObjects.Count - prePlanObjects.Count).Select(i => postPlanObjects[i]).ToList())
                {
                    var aobj = animationObjects.FirstOrDefault(ao => ao.Item1 == fadeInObject);
                    // Objects new to the scene are built once, recorded in animationObjects so
                    // later lookups reuse them, and inserted on the first frame of the fade.
                    if (aobj == null)
                    {
                        aobj = ObjectModels(fadeInObject);
                        animationObjects.Add(aobj);
                        aobj.Item3.ForEach(mdl => Frames[startFrame].Insert(mdl));
                    }
                    for (var i = 0; i < durationFrames; i++)
                    {
                        // Opacity rises to full by the last frame; with durationFrames 4 it is
                        // 0.25, 0.5, 0.75 and 1.
                        var op = (i + 1) / (double)durationFrames;
                        aobj.Item2.ForEach(fg =>
                        {
                            Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "opacity", faces = fg, d1 = op });
                        });
                    }
                }
            }
            // The post object's models are shown at the post state and offset back towards the pre
            // state, replacing the pre object's models.
            for (var j = 0; j < Math.Min(prePlanObjects.Count, postPlanObjects.Count); j++)
            { // adjust position
                var preObj = prePlanObjects[j];
                var postObj = postPlanObjects[j];
                var preAnObj = animationObjects.FirstOrDefault(ao => ao.Item1 == preObj);
                var sAnObj = animationObjects.FirstOrDefault(ao => ao.Item1 == postObj);
                // Missing post models are built and inserted on startFrame, the same frame the pre
                // object's models are removed below.
                if (sAnObj == null)
                {
                    sAnObj = ObjectModels(postObj);
                    animationObjects.Add(sAnObj);
                    sAnObj.Item3.ForEach(mdl => Frames[startFrame].Insert(mdl));
                }
                for (var i = 0; i < durationFrames; i++)
                {
                    // Linear progress is eased with a half cosine: for durationFrames 4 the raw
                    // 0.25, 0.5, 0.75, 1 become about 0.15, 0.5, 0.85 and 1, so the last frame
                    // lands exactly on the post state.
                    var proportion = (i + 1) / (double)durationFrames;
                    // slow down at start and end
                    proportion = (1 - Math.Cos(proportion * Math.PI)) / 2;
                    if (preObj.X != postObj.X)
                    {
                        // Offsets are relative to the post position and shrink to zero; plan units
                        // are divided by 1000, so a move of 500 in X gives -0.5 × (1 -
                        // proportion), about -0.43 on the first of four frames and 0 on the last.
                        var delta = (postObj.X - preObj.X) / 1000.0;
                        sAnObj.Item3.ForEach(mdl => Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "translate x", threeDModel = mdl, d1 = -delta * (1 - proportion) }));
                    }
                    if (preObj.Y != postObj.Y)
                    {
                        var delta = (postObj.Y - preObj.Y) / 1000.0;
                        sAnObj.Item3.ForEach(mdl => Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "translate y", threeDModel = mdl, d1 = -delta * (1 - proportion) }));
                    }
                    if (preObj.Height != postObj.Height)
                    {
                        // Scale factors are relative to the post size and ease towards 1; pre
                        // height 200 and post 100 give sc 2, so the factor is 1.5 at proportion
                        // 0.5 and 1 at the end.
                        var sc = preObj.Height / (double)postObj.Height;
                        sAnObj.Item3.ForEach(mdl => Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "scale height", threeDModel = mdl, d1 = sc * (1 - proportion) + proportion }));
                    }
                    if (preObj.Width != postObj.Width)
                    {
                        var sc = preObj.Width / (double)postObj.Width;
                        sAnObj.Item3.ForEach(mdl => Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "scale width", threeDModel = mdl, d1 = sc * (1 - proportion) + proportion }));
                    }
                    if (preObj.Depth != postObj.Depth)
                    {
                        var sc = preObj.Depth / (double)postObj.Depth;
                        // For bays only models with yIndex 0 are scaled in depth; the other models
                        // keep their built depth.
                        if (preObj.typeIndex == PhysicalObj.TypeIndexBay) // Shelf where depth consists of first part of mesh
                        {
                            foreach (var mdl in sAnObj.Item3.Where(m => m.yIndex == 0))
                            {
                                Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "scale depth", threeDModel = mdl, d1 = (sc) * (1 - proportion) + proportion });
                            }
                        }
                        else
                        {
                            sAnObj.Item3.ForEach(mdl => Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "scale depth", threeDModel = mdl, d1 = (sc) * (1 - proportion) + proportion }));
                        }
                    }
                    if (preObj.Colour != postObj.Colour || preObj.BorderColour != postObj.BorderColour)
                    {
                        // A colour string that fails to parse or convert throws into the empty
                        // catch, so that frame gets no brush change while its position and scale
                        // changes already queued stay in place.
                        try
                        {
                            // Fill and border are both converted to HSL and each component is
                            // blended linearly by the eased proportion, so at 0.5 hue, saturation
                            // and lightness are each the midpoint of the pre and post values; both
                            // colours are recomputed even when only one changed.
                            List<double> preCHSL = SpannerFunctions.HSLFromColour((Color)ColorConverter.ConvertFromString(preObj.Colour));
                            List<double> postCHSL = SpannerFunctions.HSLFromColour((Color)ColorConverter.ConvertFromString(postObj.Colour));
                            List<double> preBHSL = SpannerFunctions.HSLFromColour((Color)ColorConverter.ConvertFromString(preObj.BorderColour));
                            List<double> postBHSL = SpannerFunctions.HSLFromColour((Color)ColorConverter.ConvertFromString(postObj.BorderColour));
                            var ch = proportion * postCHSL[0] + (1 - proportion) * preCHSL[0];
                            var cs = proportion * postCHSL[1] + (1 - proportion) * preCHSL[1];
                            var cl = proportion * postCHSL[2] + (1 - proportion) * preCHSL[2];
                            Color colour = SpannerFunctions.HSL2Color(ch, cs, cl);
                            var bh = proportion * postBHSL[0] + (1 - proportion) * preBHSL[0];
                            var bs = proportion * postBHSL[1] + (1 - proportion) * preBHSL[1];
                            var bl = proportion * postBHSL[2] + (1 - proportion) * preBHSL[2];
                            Color borderColour = SpannerFunctions.HSL2Color(bh, bs, bl);
                            // The post object's type picks the face groups for the brush: groups
                            // holding any face with yIndex 1 for bays, yIndex 0 otherwise.
                            if (postObj.typeIndex == PhysicalObj.TypeIndexBay) // change top of face - which in this case is the front
                            {
                                foreach (var faceGrp in sAnObj.Item2.Where(fn => fn.Any(f2 => f2.yIndex == 1)))
                                {
                                    Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "face brush", faces = faceGrp, colour = colour, borderColour = borderColour });
                                }
                            }
                            else // change front of face
                            {
                                foreach (var faceGrp in sAnObj.Item2.Where(fn => fn.Any(f2 => f2.yIndex == 0)))
                                {
                                    Frames[startFrame + i].toChange.Add(new Model3DChangeObj { change = "face brush", faces = faceGrp, colour = colour, borderColour = borderColour });
                                }
                            }
                        }
                        catch { }
                    }
                }
                // Pre models are queued for removal on startFrame, the frame the post models were
                // inserted, so the tween is drawn with the post models.
                if (preAnObj != null)
                {
                    preAnObj.Item3.ForEach(mdl => Frames[startFrame].toRemove.Add(mdl));
                }
            }
        }

        /// <summary>
        /// Positions from all fittings are grouped by product, and products found in only one plan
        /// contribute all their positions to removed or added. For shared products, positions pair
        /// by order within the group and the surplus goes to added or removed; e.g. 3 pre and 1
        /// post positions of a product give one pair and two removed.
        /// </summary>
        private Tuple<List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>> MatchPositions(PlanogramObj prePlan, PlanogramObj postPlan)
        {
            // preMatched - to be used with postMatched - preRemoved and postAdded can be ignored
            List<PhysicalObj> preMatched = new List<PhysicalObj>();
            List<PhysicalObj> postMatched = new List<PhysicalObj>();
            IEnumerable<PositionObj> allPrePositions = prePlan.Fittings.SelectMany(ft => ft.Positions).Select(psn => psn);
            IEnumerable<PositionObj> allPostPositions = postPlan.Fittings.SelectMany(ft => ft.Positions).Select(psn => psn);
            // GroupBy keeps groups in order of first appearance and positions in their original
            // order, which sets the pairing order below.
            var prePositions = allPrePositions.GroupBy(psn => psn.Product)
                .Select(g => new { pr = g.Key, psns = g.ToList() }).ToList();
            var postPositions = allPostPositions.GroupBy(psn => psn.Product)
                .Select(g => new { pr = g.Key, psns = g.ToList() }).ToList();
            // GroupJoin yields each pre group with its matching post groups; those with none are
            // products dropped entirely, so all their positions count as removed.
            var removedPhysical = prePositions.GroupJoin(postPositions, pre => pre.pr, post => post.pr, (pre, post) => new { pre, post = post.Count() > 0 }).Where(fn => !fn.post).Select(fn => fn.pre).SelectMany(fn => fn.psns).Select(psn => psn as PhysicalObj).ToList();
            var addedPhysical = postPositions.GroupJoin(prePositions, post => post.pr, pre => pre.pr, (post, pre) => new { post, pre = pre.Count() > 0 }).Where(fn => !fn.pre).Select(fn => fn.post).SelectMany(fn => fn.psns).Select(psn => psn as PhysicalObj).ToList();
            // Join pairs each shared product's pre group with its post group once, since each
            // product forms one group per plan.
            foreach (var ab in prePositions.Join(postPositions, pre => pre.pr, post => post.pr, (pre, post) => new { pre, post }))
            {
                for (var i = 0; i < Math.Min(ab.pre.psns.Count, ab.post.psns.Count); i++)
                {
                    preMatched.Add((PhysicalObj)ab.pre.psns[i]);
                    postMatched.Add((PhysicalObj)ab.post.psns[i]);
                }
                for (var i = ab.pre.psns.Count; i < ab.post.psns.Count; i++) // positions added
                {
                    addedPhysical.Add((PhysicalObj)ab.post.psns[i]);
                }
                for (var i = ab.post.psns.Count; i < ab.pre.psns.Count; i++) // positions removed
                {
                    removedPhysical.Add((PhysicalObj)ab.pre.psns[i]);
                }
            }
            return new Tuple<List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>>(preMatched, postMatched, removedPhysical, addedPhysical);
        }

        /// <summary>
        /// Fittings pair by MatchCode: each pre fitting with a non-empty code takes the first
        /// unclaimed post fitting with that code. Fittings with a null or empty code never match,
        /// so pre ones end up removed and post ones added.
        /// </summary>
        private Tuple<List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>> MatchFittings(PlanogramObj prePlan, PlanogramObj postPlan)
        {
            // preMatched - to be used with postMatched - preRemoved and postAdded can be ignored
            List<PhysicalObj> preMatched = new List<PhysicalObj>();
            List<PhysicalObj> postMatched = new List<PhysicalObj>();
            var allPreFittings = prePlan.Fittings.Select(ft => new { ft, id = ft.MatchCode() }).ToList();
            var postToMatch = postPlan.Fittings.Select(ft => new { ft, id = ft.MatchCode() }).ToList();
            foreach (var preItm in allPreFittings)
            {
                if (!string.IsNullOrEmpty(preItm.id) && postToMatch.Any(post => post.id == preItm.id))
                {
                    var match = postToMatch.First(post => post.id == preItm.id);
                    preMatched.Add(preItm.ft);
                    postMatched.Add(match.ft);
                    // Every post fitting sharing the code is withdrawn, not just the matched one,
                    // so further post fittings with that code appear in neither matched nor added,
                    // and a later pre fitting with the same code finds no match and counts as
                    // removed.
                    postToMatch.Where(fn => fn.id == preItm.id).ToList().ForEach(fn => postToMatch.Remove(fn));
                }
            }
            // Removed is every pre fitting not found in preMatched by Contains; added is whatever
            // is left in postToMatch.
            return new Tuple<List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>, List<PhysicalObj>>(preMatched, postMatched, allPreFittings.Where(fn => !preMatched.Contains(fn.ft)).Select(fn => (PhysicalObj)fn.ft).ToList(), postToMatch.Select(fn => (PhysicalObj)fn.ft).ToList());
        }
    }
}
