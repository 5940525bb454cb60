/*
 * Schedules a frame-by-frame 3D animation that carries the models of one list of positions over to
 * the models of a matching list of positions. TransitionPositions pairs the positions by index and
 * keys each model by its facing and grid indices. It then sorts every model into one of three
 * groups: fading out, newly fading in, or matched. For each group it writes insert, remove,
 * opacity and translate changes into the shared Frames timeline, starting at frame start.
 * PositionModelMovement builds the arcing translate path for each moving model. It reads
 * ceilingHeight and a per-position tempDbl that TransitionPositions sets beforehand, so Frames
 * must already hold entries up to index start + dur.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class AnimationObj : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Adds nothing to Frames unless both lists have the same nonzero length and hold only
        /// position objects. animationObjects pairs each object with its face lists and models, and
        /// it is extended in place when a post position has no entry yet. dur counts frames: fades
        /// and movement use dur - 1 frames from start, and delayed removals and inserts land on
        /// frame start + dur.
        /// </summary>
        private void TransitionPositions(List<PhysicalObj> prePlanPositions, List<PhysicalObj> postPlanPositions, List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>> animationObjects, int start, int dur)
        {
            // Positions are paired purely by list index, so the two lists must be in corresponding
            // order.
            if (prePlanPositions.Count == postPlanPositions.Count)
            {
                if (prePlanPositions.Count > 0)
                {
                    if (prePlanPositions.All(obj => obj.typeIndex == PhysicalObj.TypeIndexPosition))
                    {
                        if (postPlanPositions.All(obj => obj.typeIndex == PhysicalObj.TypeIndexPosition))
                        {
                            for (int i = 0; i < prePlanPositions.Count; i++)
                            {
                                PhysicalObj preFoln = prePlanPositions[i];
                                PhysicalObj postFoln = postPlanPositions[i];
                                if (preFoln.typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    // Gives each index a fixed weight from an eight-step cycle,
                                    // such as 1 for index 0 or 8 and -0.75 for index 3.
                                    // PositionModelMovement reads it as the sign and scale of the
                                    // sideways bulge in y. Both the pre and the post position of
                                    // an index get the same value, so the arc keeps its shape
                                    // whichever of the two owns the moving model.
                                    switch (i % 8)
                                    {
                                        case 0:
                                            ((PositionObj)preFoln).tempDbl = 1;
                                            break;
                                        case 1:
                                            ((PositionObj)preFoln).tempDbl = -0.25;
                                            break;
                                        case 2:
                                            ((PositionObj)preFoln).tempDbl = 0.5;
                                            break;
                                        case 3:
                                            ((PositionObj)preFoln).tempDbl = -0.75;
                                            break;
                                        case 4:
                                            ((PositionObj)preFoln).tempDbl = 0.75;
                                            break;
                                        case 5:
                                            ((PositionObj)preFoln).tempDbl = -0.25;
                                            break;
                                        case 6:
                                            ((PositionObj)preFoln).tempDbl = 0.5;
                                            break;
                                        case 7:
                                            ((PositionObj)preFoln).tempDbl = -1;
                                            break;
                                    }
                                }
                                if (postFoln.typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    switch (i % 8)
                                    {
                                        case 0:
                                            ((PositionObj)postFoln).tempDbl = 1;
                                            break;
                                        case 1:
                                            ((PositionObj)postFoln).tempDbl = -0.25;
                                            break;
                                        case 2:
                                            ((PositionObj)postFoln).tempDbl = 0.5;
                                            break;
                                        case 3:
                                            ((PositionObj)postFoln).tempDbl = -0.75;
                                            break;
                                        case 4:
                                            ((PositionObj)postFoln).tempDbl = 0.75;
                                            break;
                                        case 5:
                                            ((PositionObj)postFoln).tempDbl = -0.25;
                                            break;
                                        case 6:
                                            ((PositionObj)postFoln).tempDbl = 0.5;
                                            break;
                                        case 7:
                                            ((PositionObj)postFoln).tempDbl = -1;
                                            break;
                                    }
                                }
                                List<(string id, ThreeDModelObj mdl)> preModels = animationObjects.Where(tpl => (object)tpl.Item1 == preFoln).SelectMany(tpl => tpl.Item3).Select(mdl => (mdl.facingType + "." + mdl.xIndex + "." + mdl.yIndex + "." + mdl.zIndex, mdl)).ToList();
                                // Builds and caches the post position's models on first need, so
                                // later lookups in this call and by callers see them.
                                if (!animationObjects.Any(tpl => (object)tpl.Item1 == postFoln))
                                {
                                    Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>> aitm = ObjectModels(postFoln);
                                    animationObjects.Add(aitm);
                                }
                                List<(string id, ThreeDModelObj mdl)> postModels = animationObjects.Where(tpl => (object)tpl.Item1 == postFoln).SelectMany(tpl => tpl.Item3).Select(mdl => (mdl.facingType + "." + mdl.xIndex + "." + mdl.yIndex + "." + mdl.zIndex, mdl)).ToList();
                                // An inner join on the key. If one key appears twice on each side,
                                // it yields four pairs.
                                List<((string id, ThreeDModelObj mdl) pre, (string id, ThreeDModelObj mdl) post)> matchedModels = preModels.Join(postModels, pre => pre.id, post => post.id, (pre, post) => (pre, post)).ToList();
                                // Pre models whose key has no post counterpart. These fade out
                                // while moving and are removed after the transition.
                                List<ThreeDModelObj> fadingOutModels = preModels.GroupJoin(postModels, pre => pre.id, post => post.id, (pre, post) => (pre, post: post.Count() > 0)).Where(fn => !fn.post).Select(fn => fn.pre.mdl).ToList();
                                // Post models whose key has no pre counterpart. These fade in
                                // while moving.
                                List<ThreeDModelObj> newModels = postModels.GroupJoin(preModels, post => post.id, pre => pre.id, (post, pre) => (post, pre: pre.Count() > 0)).Where(fn => !fn.pre).Select(fn => fn.post.mdl).ToList();
                                PositionObj preFln = (PositionObj)preFoln;
                                PositionObj postFln = (PositionObj)postFoln;
                                foreach (ThreeDModelObj item in fadingOutModels)
                                {
                                    // Opacity falls from 1 toward 1/(dur-1) over frames start to
                                    // start + dur - 2. For dur = 5 the steps are 1, 0.75, 0.5,
                                    // 0.25, and the model then disappears through the removal at
                                    // start + dur. When dur is 1 the loop body never runs, so the
                                    // zero divisor is never evaluated.
                                    for (int j = 0; j < dur - 1; j++)
                                    {
                                        Frames[start + j].toChange.Add(new Model3DChangeObj()
                                        {
                                            change = "model opacity",
                                            threeDModel = item,
                                            d1 = (dur - j - 1d) / (dur - 1d)
                                        });
                                    };
                                    preFln.FacingX(item.facingType, item.xIndex);
                                    // Moves the fading model between the coordinates its facing
                                    // and indices have in the pre and post positions. These come
                                    // from FacingX, FacingY and FacingZ, scaled by 1/1000.
                                    PositionModelMovement(item, start, dur - 1,
                                        preFln.FacingX(item.facingType, item.xIndex) / 1000d,
                                        postFln.FacingX(item.facingType, item.xIndex) / 1000d,
                                        preFln.FacingY(item.facingType, item.yIndex, item.zIndex, false) / 1000d,
                                        postFln.FacingY(item.facingType, item.yIndex, item.zIndex, false) / 1000d,
                                        preFln.FacingZ(item.facingType, item.yIndex, item.zIndex) / 1000d,
                                        postFln.FacingZ(item.facingType, item.yIndex, item.zIndex) / 1000d);
                                    // Removal waits until frame start + dur, after the last fade
                                    // and movement frame at start + dur - 2.
                                    Frames[start + dur].toRemove.Add(item);
                                }
                                // Models are added in ascending sortingZ order, so frames receive
                                // them in that order.
                                foreach(ThreeDModelObj item in newModels.OrderBy(mdl => mdl.sortingZ))
                                {
                                    // A negative-facing model is left out entirely when its owning
                                    // position has a front image available and shows a facingType
                                    // -1 face image. Such a model gets no insert, fade or
                                    // movement.
                                    if (item.facingType<0 && ((PositionObj)item.objectOf).FrontImageAvailable() && ((PositionObj)item.objectOf).threeDFaces.Any(fcs => fcs.Any(fc => fc.facingType == -1 && fc.ShowImage)))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        Frames[start].Insert(item);
                                    }
                                    // Opacity rises as (j+1)/(dur-1). For dur = 5 that gives 0.25,
                                    // 0.5, 0.75, 1, so the model is fully opaque on frame start +
                                    // dur - 2.
                                    for (int j = 0; j < dur - 1; j++)
                                    {
                                        Frames[start + j].toChange.Add(new Model3DChangeObj()
                                        {
                                            change = "model opacity",
                                            threeDModel = item,
                                            d1 = (j + 1d) / (dur - 1d)
                                        });
                                    };
                                    PositionModelMovement(item, start, dur - 1,
                                        preFln.FacingX(item.facingType, item.xIndex) / 1000d,
                                        postFln.FacingX(item.facingType, item.xIndex) / 1000d,
                                        preFln.FacingY(item.facingType, item.yIndex, item.zIndex, false) / 1000d,
                                        postFln.FacingY(item.facingType, item.yIndex, item.zIndex, false) / 1000d,
                                        preFln.FacingZ(item.facingType, item.yIndex, item.zIndex) / 1000d,
                                        postFln.FacingZ(item.facingType, item.yIndex, item.zIndex) / 1000d);
                                };
                                // Matched pairs are processed in ascending sortingZ order of the
                                // post model.
                                foreach (var joinModel in matchedModels.OrderBy(jm => jm.post.mdl.sortingZ))
                                {
                                    if (joinModel.post.mdl.ui3D.Model is Model3DGroup postGroup && postGroup.Transform is Transform3DGroup toTransform)
                                    {
                                        if (joinModel.pre.mdl.ui3D.Model is Model3DGroup preGroup && preGroup.Transform is Transform3DGroup fromTransform)
                                        {
                                            // The pre model's translation supplies the start
                                            // offsets and the post model's the end offsets.
                                            // Pairs without a Model3DGroup carrying a
                                            // TranslateTransform3D are skipped, so they get no
                                            // insert, removal or movement.
                                            TranslateTransform3D startTranslate = fromTransform.Children.OfType<TranslateTransform3D>()
                                                .FirstOrDefault();
                                            TranslateTransform3D endTranslate = toTransform.Children.OfType<TranslateTransform3D>()
                                                .FirstOrDefault();
                                            if (startTranslate is TranslateTransform3D)
                                            {
                                                if (endTranslate is TranslateTransform3D)
                                                {
                                                    // The pair counts as disappearing when new models
                                                    // share the pre model's facing and the pre model
                                                    // lies below their smallest xIndex or smallest
                                                    // yIndex. For example, if new models of that facing
                                                    // start at xIndex 3, a pre model at xIndex 1
                                                    // qualifies. In that case the old model stays and
                                                    // moves until frame start + dur, where it is swapped
                                                    // for the post model. Otherwise the swap happens at
                                                    // start and the post model moves instead.
                                                    bool disappearingModel = newModels.Where(m => m.facingType == joinModel.pre.mdl.facingType).Count() > 0
                                                        && (joinModel.pre.mdl.xIndex < newModels.Where(m => m.facingType == joinModel.pre.mdl.facingType).Min(m => m.xIndex)
                                                        || joinModel.pre.mdl.yIndex < newModels.Where(m => m.facingType == joinModel.pre.mdl.facingType).Min(m => m.yIndex));
                                                    if (disappearingModel)
                                                    {
                                                        Frames[start + dur].toRemove.Add(joinModel.pre.mdl);
                                                    }
                                                    else
                                                    {
                                                        Frames[start].toRemove.Add(joinModel.pre.mdl);
                                                    };
                                                    // The pre model's removal is already scheduled, so
                                                    // skipping here drops the post model's insert and
                                                    // its movement.
                                                    if (joinModel.post.mdl.facingType < 0 && ((PositionObj)joinModel.post.mdl.objectOf).FrontImageAvailable() && ((PositionObj)joinModel.post.mdl.objectOf).threeDFaces.Any(fcs => fcs.Any(fc => fc.facingType == -1 && fc.ShowImage)))
                                                    {
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        if (disappearingModel)
                                                        {
                                                            Frames[start + dur].Insert(joinModel.post.mdl);
                                                        }
                                                        else
                                                        {
                                                            Frames[start].Insert(joinModel.post.mdl);
                                                        };
                                                    };
                                                    // Matched pairs move between their actual translate
                                                    // offsets. These offsets are used unscaled, unlike
                                                    // the Facing-based coordinates above.
                                                    double startX = startTranslate.OffsetX;
                                                    double startY = startTranslate.OffsetY;
                                                    double startZ = startTranslate.OffsetZ;
                                                    double endX = endTranslate.OffsetX;
                                                    double endY = endTranslate.OffsetY;
                                                    double endZ = endTranslate.OffsetZ;
                                                    // The model that stays visible during the transition
                                                    // is the one moved: the pre model when disappearing,
                                                    // otherwise the post model.
                                                    PositionModelMovement(disappearingModel ? joinModel.pre.mdl : joinModel.post.mdl, start, dur-1, startX, endX, startY, endY, startZ, endZ);
                                                }
                                            }
                                        }
                                    }
                                };
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes "translate x", "translate y" and "translate z" changes to frames start through
        /// start + dur - 1. On the last frame, frac1 is 1 and the sine term is effectively 0, so
        /// the model ends at the post coordinates. For dur = 0 nothing is written.
        /// </summary>
        private void PositionModelMovement(ThreeDModelObj threeDModel, int start, int dur, double preX, double postX, double preY, double postY, double preZ, double postZ)
        {
            // When the start and end points coincide, no change is written at all, so the model
            // keeps whatever translation it already has.
            if (preX != postX || preY != postY || preZ != postZ)
            {
                // Straight-line distance between the two points. It sets how high the path lifts
                // in z.
                double axisLength = System.Math.Pow(
                    (preX - postX) * (preX - postX) +
                    (preY - postY) * (preY - postY) +
                    (preZ - postZ) * (preZ - postZ),
                    0.5);

                // The x travel feeds the bulge in y, and the y travel feeds the bulge in x. This
                // makes the path sweep sideways rather than along the straight line.
                double axisXLength = postX - preX;
                double axisYLength = postY - preY;
                for (int i=0;i<dur;i++)
                {
                    // Progress runs from 1/dur up to exactly 1. For dur = 4 the values are 0.25,
                    // 0.5, 0.75, 1.
                    double frac1 = System.Convert.ToDouble(i+1) / System.Convert.ToDouble(dur);
                    double frac2 = 1 - frac1;
                    // A sine bump that is 0 at both ends and peaks at 1 at the midpoint. It scales
                    // every sideways and upward offset.
                    double frac3 = System.Math.Sin(frac1 * System.Math.PI);
                    // The owning position's FacingHeight scaled by 1/1000. It lowers the upper
                    // limit for y so the model stays below ceilingHeight/1000. Non-position owners
                    // use 0.
                    double height = threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexPosition ? ((PositionObj)threeDModel.objectOf).FacingHeight()/1000d : 0;
                    // The weight assigned in TransitionPositions. Non-position owners use 1.
                    double direction = threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexPosition ? ((PositionObj)threeDModel.objectOf).tempDbl : 1;
                    // x is the linear blend plus the full y travel times the bump. For example,
                    // going from (0,0,0) to (1,0,0) with dur = 2, the first frame has frac1 0.5
                    // and gives x = 0.5.
                    Frames[start + i].toChange.Add(new Model3DChangeObj()
                    {
                        change = "translate x",
                        threeDModel = threeDModel,
                        d1 = frac1 * postX + frac2 * preX + frac3 * axisYLength
                    });
                    // The y value is clamped to the range 0 to ceilingHeight/1000 - height. In the
                    // same example with direction 1, the raw y is 0.5 * 1 * 1 = 0.5, which is kept
                    // if the ceiling allows it.
                    Frames[start + i].toChange.Add(new Model3DChangeObj()
                    {
                        change = "translate y",
                        threeDModel = threeDModel,
                        d1 = System.Math.Max(0,System.Math.Min(frac1 * postY + frac2 * preY + 0.5 * frac3 * axisXLength*direction,
                            (ceilingHeight / 1000d) - height))
                    });
                    // Recomputes the unclamped y. Any part cut off below 0 or above the limit is
                    // moved into z at a quarter of its size.
                    if ((frac1 * postY + frac2 * preY + 0.5 * frac3 * axisXLength * direction) < 0)
                    {
                        // The overshoot here is negative, so subtracting a quarter of it raises z.
                        // With direction -0.25 in the example, the raw y is -0.125, y clamps to 0,
                        // and z becomes 0.5 + 0.125/4 = 0.53125.
                        double overshoot = (frac1 * postY + frac2 * preY + 0.5 * frac3 * axisXLength * direction);
                        Frames[start + i].toChange.Add(new Model3DChangeObj()
                        {
                            change = "translate z",
                            threeDModel = threeDModel,
                            d1 = frac1 * postZ + frac2 * preZ + System.Math.Pow(frac3, 0.5) * axisLength / 2 - overshoot/4
                        });
                    }
                    else if ((frac1 * postY + frac2 * preY + 0.5 * frac3 * axisXLength * direction) > (ceilingHeight / 1000d) - height)
                    {
                        // The overshoot is how far the raw y exceeds ceilingHeight/1000 - height.
                        // A quarter of it is added to z.
                        double overshoot = (frac1 * postY + frac2 * preY + 0.5 * frac3 * axisXLength * direction) - (ceilingHeight / 1000d) + height;
                        Frames[start + i].toChange.Add(new Model3DChangeObj()
                        {
                            change = "translate z",
                            threeDModel = threeDModel,
                            d1 = frac1 * postZ + frac2 * preZ + System.Math.Pow(frac3, 0.5) * axisLength / 2 + overshoot/4
                        });
                    }
                    else
                    {
                        // With no clamping, z is the linear blend plus half the travel distance
                        // times the square root of the bump. The square root makes the lift rise
                        // faster near the ends than the sine itself. In the example, z is 0.5 at
                        // the midpoint frame.
                        Frames[start + i].toChange.Add(new Model3DChangeObj()
                        {
                            change = "translate z",
                            threeDModel = threeDModel,
                            d1 = frac1 * postZ + frac2 * preZ + System.Math.Pow(frac3, 0.5) * axisLength / 2
                        });
                    }
                }
            };
        }
    }
}
