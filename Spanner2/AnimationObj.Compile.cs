/*
 * Compiles an animation into its list of frames, each holding a camera position, look vector and
 * field of view plus queued model inserts, removals and changes. A first frame is built from the
 * start point and filled with the start planogram's models. Each movement then appends eased
 * camera frames. Each action, taken in start-frame order, pads the frame list with still frames
 * where needed and writes its inserts, removals and changes into the frames it covers, looking up
 * models through one shared list of object tuples. A last pass walks the frames in order, drops
 * removals of models not present and gives every insert its index in a running scene list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using static Spanner2.SpannerFunctions;
namespace Spanner2;
public partial class AnimationObj : INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds Frames from nothing in a fixed order: first frame, movement frames, action effects,
    /// then insert indexing. Actions index into frames that the movements created, and the last
    /// pass needs every insert and removal already queued.
    /// </summary>
    public void Compile()
    {
        // Clearing first keeps frames from an earlier compile out of this one, so every later
        // index into Frames counts from the new first frame.
        this.Frames.Clear();
        // Frame 0's view point coordinates are divided by 1000, while the look vector and field of
        // view are used as stored; every movement frame below scales its target the same way.
        FrameObj frame0 = new(this)
        {
            cameraPosition = new System.Windows.Media.Media3D.Point3D(StartPoint.ViewPointX / 1000.0, StartPoint.ViewPointY / 1000.0,
            StartPoint.ViewPointZ / 1000.0),
            cameraLook = new System.Windows.Media.Media3D.Vector3D(StartPoint.LookX, StartPoint.LookY, StartPoint.LookZ),
            fieldOfView = StartPoint.FieldOfView
        };
        // With no start planogram chosen, the document's first planogram becomes the start, and
        // the choice is stored on the object for later compiles.
        if (this.startPlanogram == null && this.doc.Planograms.Count > 0)
        {
            this.startPlanogram = this.doc.Planograms[0];
        }
        // 3D data must exist before ObjectModels reads the start planogram's objects below.
        if (!this.startPlanogram.Is3DInitialised)
        {
            doc.App.AddExisting3D(this.startPlanogram);
        }
        // Each action target's planogram also gets 3D data here, whether the target is an object
        // on a planogram or a planogram itself, so later steps that work on planograms other than
        // the start one find that data in place.
        foreach (AnimationActionObj animationAction in this.Actions)
        {
            if (animationAction.Target is PhysicalObj && !((PhysicalObj)animationAction.Target).Planogram.Is3DInitialised)
            {
                doc.App.AddExisting3D(((PhysicalObj)animationAction.Target).Planogram);
            }
            else if (animationAction.Target is PlanogramObj && !((PlanogramObj)animationAction.Target).Is3DInitialised)
            {
                doc.App.AddExisting3D((PlanogramObj)animationAction.Target);
            }
        }
        // Get 3D objects
        List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>> objectModels = new List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>>();
        // One tuple per object of the start planogram: the object, its groups of faces, and its
        // models. Every action below finds, fades and moves objects through this shared list.
        foreach (PhysicalObj po in this.startPlanogram.PlanogramPhysicalObjects())
        {
            objectModels.Add(ObjectModels(po));
        }
        // Running insert position in frame 0, so low-type models come first and the rest follow in
        // sortingZ order.
        int insertAt = 0;

        // Objects with typeIndex below 3 go in first, grouped by ascending typeIndex; OrderBy is
        // stable, so models of the same type keep the order of objectModels.
        foreach (ThreeDModelObj mdl in objectModels.Where(tpl => tpl.Item1.typeIndex < 3).SelectMany(tpl => tpl.Item3).OrderBy(m => m.objectOf.typeIndex))
        {
            frame0.InsertAt(mdl, insertAt++);
        }
        // Objects with typeIndex 4 get their models' sortingZ set here, before the next step sorts
        // by it.
        foreach (Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>> tpl in objectModels.Where(tpl => tpl.Item1.typeIndex == 4))
        {
            SetPointOfSaleSortingZ(tpl.Item3);
        }

        // Models of objects with typeIndex above 2 follow in ascending sortingZ. A model is left
        // out only when all four tests fail: its object's typeIndex is not 4, its facingType is
        // negative, the object, read as a PositionObj, has a front image, and some face group
        // holds a face with facingType -1 and ShowImage set.
        objectModels.Where(tpl => tpl.Item1.typeIndex > 2).SelectMany(tpl => tpl.Item3.Where(mdl => mdl.objectOf.typeIndex == 4 || mdl.facingType >= 0 || !((PositionObj)tpl.Item1).FrontImageAvailable()
        || !tpl.Item2.Any(fcs => fcs.Any(fc => fc.facingType == -1 && fc.ShowImage)))).OrderBy(fn => fn.sortingZ).ToList().ForEach(mdl => frame0.InsertAt(mdl, insertAt++));
        // Frame 0 must be in Frames before the movement loop, since each movement blends from the
        // current last frame.
        this.Frames.Add(frame0);
        // Construct frames

        foreach (AnimationMovementObj ao in this.Movements)
        {
            // previousFrame stays fixed for the whole movement, so every step blends the same
            // start camera with this movement's target rather than compounding from step to step.
            FrameObj previousFrame = this.Frames.Last();
            // TransitionTime is scaled by 30 frames per unit and rounded: 1.5 gives 45 frames,
            // while anything below 1/60 gives 0, so that movement adds no frames and the next one
            // starts from the same camera.
            int transitionFrames = (int)Math.Round(ao.TransitionTime * 30);
            // i starts at 1 because sigma 0 would repeat previousFrame; the last step, where i
            // equals the count, lands exactly on the target.
            for (int i = 1; i <= transitionFrames; i++)
            {
                // Linear progress: with 45 frames, step 9 gives 0.2.
                double sigma = (double)i / (double)transitionFrames;
                // Each easing maps 0 to 0 and 1 to 1, so only the pacing in between changes; any
                // other TransitionType stays linear.
                if (ao.TransitionType == "SmoothStartEnd")
                {
                    // Eases at both ends: 0.25 becomes (1 - cos 45°)/2, about 0.146, while 0.5
                    // stays 0.5.
                    sigma = (1 - Math.Cos(sigma * Math.PI)) / 2;
                }
                else if (ao.TransitionType == "SmoothStart")
                {
                    // Slow start, fast finish: 0.5 becomes 1 - cos 45°, about 0.293.
                    sigma = 1 - Math.Cos(sigma * Math.PI / 2);
                }
                else if (ao.TransitionType == "SmoothEnd")
                {
                    // Equal to sin(sigma·π/2), a fast start and slow finish: 0.5 becomes about
                    // 0.707.
                    sigma = -Math.Cos(Math.PI / 2 + sigma * Math.PI / 2);
                }

                // omega and sigma sum to 1, so each camera value is a weighted average of the
                // start and the target; the target view point is divided by 1000 like frame 0's.
                double omega = 1 - sigma;
                Point3D cameraPosition = new Point3D(omega * previousFrame.cameraPosition.X + sigma * ao.ViewPointX / 1000.0,
                omega * previousFrame.cameraPosition.Y + sigma * ao.ViewPointY / 1000.0, omega * previousFrame.cameraPosition.Z + sigma * ao.ViewPointZ / 1000.0);
                Vector3D cameraLook = new Vector3D(omega * previousFrame.cameraLook.X + sigma * ao.LookX, omega * previousFrame.cameraLook.Y + sigma * ao.LookY,
                omega * previousFrame.cameraLook.Z + sigma * ao.LookZ);
                // Field of view is blended with the same weights: from 40 to 60 at sigma 0.25
                // gives 45.
                double cameraFoV = omega * previousFrame.fieldOfView + sigma * ao.FieldOfView;
                FrameObj frame = new(this) { cameraPosition = cameraPosition, cameraLook = cameraLook, fieldOfView = cameraFoV };
                this.Frames.Add(frame);
            }
        }
        // Actions run in start-frame order. OrderBy is stable, so actions that share a start frame
        // keep their list order, and that order decides the order their changes land in each
        // frame.
        foreach (AnimationActionObj animationAction in this.Actions.OrderBy(a => a.startFrame))
        {
            object? target = animationAction.Target;
            // Actions without a target are skipped, except the two that undo an earlier action and
            // find it through objectReference instead.
            if (target == null && animationAction.Action != "ClearCustomHighlight" && animationAction.Action != "Un-Gray-Out")
            {
                continue;
            }
            // Extend animation frames
            if (this.Frames.Count < animationAction.startFrame + animationAction.durationFrames)
            {
                // Added frames copy the last frame's camera, so the view holds still. The loop
                // runs to start + duration inclusive: with 10 frames, start 8 and duration 5, it
                // adds frames 10 to 13, leaving 14 frames, one past the action's last frame at
                // index 12.
                FrameObj previousFrame = this.Frames.Last();
                for (int i = this.Frames.Count; i <= animationAction.startFrame + animationAction.durationFrames; i++)
                {
                    this.Frames.Add(new FrameObj(this) { cameraPosition = new Point3D(previousFrame.cameraPosition.X, previousFrame.cameraPosition.Y,
                    previousFrame.cameraPosition.Z), cameraLook = new Vector3D(previousFrame.cameraLook.X, previousFrame.cameraLook.Y, previousFrame.cameraLook.Z),
                    fieldOfView = previousFrame.fieldOfView });
                }
            }
            // framePlan is what FramePlan returns for the action's first frame; most cases below
            // compare targets with it or collect positions from it.
            PlanogramObj framePlan = this.FramePlan(animationAction.startFrame);
            switch (animationAction.Action)
            {
                case "PlanogramChange":
                    {
                        // Needs a planogram target and at least one frame.
                        if (!(target is PlanogramObj toPlanogram) || animationAction.durationFrames <= 0)
                        {
                            continue;
                        }
                        // The source is the planogram in effect on the frame before the action, or
                        // the start planogram when the action begins at frame 0. If it is the same
                        // object as framePlan, nothing changes and the action is dropped.
                        PlanogramObj fromPlanogram = animationAction.startFrame == 0 ? this.startPlanogram : this.FramePlan(animationAction.startFrame - 1);
                        if (object.ReferenceEquals(fromPlanogram, framePlan))
                        {
                            continue;
                        }
                        // Remove objects that are not in new planogram
                        FadePhysicalObjects(fromPlanogram.Bays.Select(fn => (PhysicalObj)fn).ToList(), framePlan.Bays.Select(fn => (PhysicalObj)fn).ToList(), animationAction.startFrame, animationAction.durationFrames, objectModels);
                        // transition existing fittings
                        var positionMatches = MatchFittings(fromPlanogram, framePlan);
                        // MatchFittings returns four lists: the first two go to
                        // FadePhysicalObjects together as the old and new lists, the third only as
                        // old objects and the fourth only as new, each paired with an empty list.
                        FadePhysicalObjects(positionMatches.Item1, positionMatches.Item2, animationAction.startFrame, animationAction.durationFrames, objectModels);
                        // fade-in / out new/removed fittings
                        FadePhysicalObjects(positionMatches.Item3, new List<PhysicalObj> { }, animationAction.startFrame, animationAction.durationFrames, objectModels);
                        FadePhysicalObjects(new List<PhysicalObj> { }, positionMatches.Item4, animationAction.startFrame, animationAction.durationFrames, objectModels);

                        // transition existing points of sale
                        FadePointsOfSale(fromPlanogram, framePlan, animationAction.startFrame, animationAction.durationFrames, objectModels);

                        // match positions and move/rotate
                        var positionMatches2 = MatchPositions(fromPlanogram, framePlan);
                        // TransitionPositions gets MatchPositions' first two lists; the third and
                        // fourth go to FadePhysicalObjects on the old side and the new side, as
                        // with the fittings, unless switched off below.
                        TransitionPositions(positionMatches2.Item1, positionMatches2.Item2, objectModels, animationAction.startFrame, animationAction.durationFrames);
                        // The third list is faded unless String1 contains nohide, compared in
                        // lower case with spaces removed, so "No Hide" also matches.
                        if (string.IsNullOrEmpty(animationAction.Parameters.String1) || !animationAction.Parameters.String1.ToLower().Replace(" ", string.Empty).Contains("nohide"))
                        {
                            FadePhysicalObjects(positionMatches2.Item3, new List<PhysicalObj> { }, animationAction.startFrame, animationAction.durationFrames, objectModels);
                        }
                        // noshow in String1 or String2 skips the fourth list; continue simply ends
                        // this action, since nothing else follows in this case.
                        if (!string.IsNullOrEmpty(animationAction.Parameters.String1) && animationAction.Parameters.String1.ToLower().Replace(" ", string.Empty).Contains("noshow")
                        || !string.IsNullOrEmpty(animationAction.Parameters.String2) && animationAction.Parameters.String2.ToLower().Replace(" ", string.Empty).Contains("noshow"))
                        {
                            continue;
                        }
                        FadePhysicalObjects(new List<PhysicalObj> { }, positionMatches2.Item4, animationAction.startFrame, animationAction.durationFrames, objectModels);
                        break;
                    }
                case "Text":
                    {
                        // Text needs a non-empty string target and at least two frames, since a
                        // fade runs in from the first frame and out to the last.
                        if (target == null || !(target is string) || string.IsNullOrEmpty((string)target) || animationAction.durationFrames <= 1)
                        {
                            continue;
                        }
                        // The pilcrow becomes a line break before "<Pilcrow>" becomes a pilcrow,
                        // so the escaped form survives as a literal pilcrow; swapping the two
                        // calls would turn it into a line break as well.
                        TextBlock tb = new TextBlock { Text = ((string)target).Replace("¶", "\r\n").Replace("<Pilcrow>", "¶") };
                        // These defaults hold unless a spec token below overrides them: margin 10
                        // on every side, white background, font size 36.
                        tb.Margin = new Thickness(10);
                        tb.Background = Brushes.White;
                        tb.FontSize = 36;

                        // The three parameter strings are joined, then split on spaces into tokens
                        // such as FontSize=48. For most settings only the first token with a given
                        // prefix is read, and a value that fails to parse keeps the default.
                        List<string> spec = new List<string>();
                        if (!string.IsNullOrEmpty(animationAction.Parameters.String1))
                        {
                            spec.Add(animationAction.Parameters.String1);
                        }
                        if (!string.IsNullOrEmpty(animationAction.Parameters.String2))
                        {
                            spec.Add(animationAction.Parameters.String2);
                        }
                        if (!string.IsNullOrEmpty(animationAction.Parameters.String3))
                        {
                            spec.Add(animationAction.Parameters.String3);
                        }
                        // Splitting on single spaces means no value can hold a space, which is why
                        // FontFamily below uses underscores instead.
                        spec = string.Join(" ", spec).Split(" ").ToList();
                        if (spec.Any(sp => sp.StartsWith("FontSize=")))
                        {
                            string[] fontSpec = spec.First(sp => sp.StartsWith("FontSize=")).Split("=");
                            // Numbers are parsed with the invariant culture, so 1.5 needs a dot
                            // whatever the locale; sizes of 0 or less, or 1000 or more, are
                            // ignored.
                            if (fontSpec.Length > 1 && double.TryParse(fontSpec[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double fontSize)
                                && fontSize > 0 && fontSize < 1000)
                            {
                                tb.FontSize = fontSize;
                            }
                        }

                        if (spec.Any(sp => sp.StartsWith("Background=")))
                        {
                            string[] fontSpec = spec.First(sp => sp.StartsWith("Background=")).Split("=");
                            try
                            {
                                // ColorConverter accepts names such as Yellow or hex such as
                                // #FF102030; a value it cannot read throws, and the empty catch
                                // keeps the white background.
                                Color backgroundColour = (Color)ColorConverter.ConvertFromString(fontSpec[1]);
                                tb.Background = new SolidColorBrush(backgroundColour);
                            }
                            catch { }
                        }
                        if (spec.Any(sp => sp.StartsWith("Foreground=")))
                        {
                            string[] fontSpec = spec.First(sp => sp.StartsWith("Foreground=")).Split("=");
                            try
                            {
                                // Foreground uses the same parsing, and on failure the TextBlock
                                // keeps its own default foreground.
                                Color foregroundColour = (Color)ColorConverter.ConvertFromString(fontSpec[1]);
                                tb.Foreground = new SolidColorBrush(foregroundColour);
                            }
                            catch { }
                        }
                        // FontWeight= takes one of the named weights, matched case-sensitively; an
                        // unknown name leaves the weight unchanged. Only when no FontWeight= token
                        // is present does a bare Bold token set bold.
                        if (spec.Any(sp => sp.StartsWith("FontWeight=")))
                        {
                            string[] fontSpec = spec.First(sp => sp.StartsWith("FontWeight=")).Split("=");
                            if (fontSpec.Length > 1 && !string.IsNullOrEmpty(fontSpec[1]))
                            {
                                switch (fontSpec[1])
                                {
                                    case "Bold":
                                        tb.FontWeight = FontWeights.Bold;
                                        break;
                                    case "Light":
                                        tb.FontWeight = FontWeights.Light;
                                        break;
                                    case "Thin":
                                        tb.FontWeight = FontWeights.Thin;
                                        break;
                                    case "UltraLight":
                                        tb.FontWeight = FontWeights.UltraLight;
                                        break;
                                    case "Black":
                                        tb.FontWeight = FontWeights.Black;
                                        break;
                                    case "DemiBold":
                                        tb.FontWeight = FontWeights.DemiBold;
                                        break;
                                    case "ExtraBlack":
                                        tb.FontWeight = FontWeights.ExtraBlack;
                                        break;
                                    case "ExtraBold":
                                        tb.FontWeight = FontWeights.ExtraBold;
                                        break;
                                    case "ExtraLight":
                                        tb.FontWeight = FontWeights.ExtraLight;
                                        break;
                                    case "Heavy":
                                        tb.FontWeight = FontWeights.Heavy;
                                        break;
                                    case "Medium":
                                        tb.FontWeight = FontWeights.Medium;
                                        break;
                                    case "Normal":
                                        tb.FontWeight = FontWeights.Normal;
                                        break;
                                    case "UltraBold":
                                        tb.FontWeight = FontWeights.UltraBold;
                                        break;
                                    case "Regular":
                                        tb.FontWeight = FontWeights.Regular;
                                        break;
                                    case "SemiBold":
                                        tb.FontWeight = FontWeights.SemiBold;
                                        break;
                                }
                            }
                        }
                        else if (spec.Any(sp => sp == "Bold"))
                        {
                            tb.FontWeight = FontWeights.Bold;
                        }
                        // Vertical alignment defaults to Center, and any value other than Top,
                        // Bottom or Stretch, including a misspelling, also falls back to Center.
                        string vAlign = "Center";
                        if (spec.Any(sp => sp.StartsWith("VerticalAlignment=")))
                        {
                            string[] fontSpec = spec.First(sp => sp.StartsWith("VerticalAlignment=")).Split("=");
                            if (fontSpec.Length > 1 && !string.IsNullOrEmpty(fontSpec[1]))
                            {
                                vAlign = fontSpec[1];
                            }
                        }
                        switch (vAlign)
                        {
                            case "Top":
                                tb.VerticalAlignment = VerticalAlignment.Top;
                                break;
                            case "Bottom":
                                tb.VerticalAlignment = VerticalAlignment.Bottom;
                                break;
                            case "Stretch":
                                tb.VerticalAlignment = VerticalAlignment.Stretch;
                                break;
                            default:
                                tb.VerticalAlignment = VerticalAlignment.Center;
                                break;
                        }
                        // Horizontal alignment follows the same rule: anything but Left, Right or
                        // Stretch gives Center.
                        string hAlign = "Center";
                        if (spec.Any(sp => sp.StartsWith("HorizontalAlignment=")))
                        {
                            string[] fontSpec = spec.First(sp => sp.StartsWith("HorizontalAlignment=")).Split("=");
                            if (fontSpec.Length > 1 && !string.IsNullOrEmpty(fontSpec[1]))
                            {
                                hAlign = fontSpec[1];
                            }
                        }
                        switch (hAlign)
                        {
                            case "Left":
                                tb.HorizontalAlignment = HorizontalAlignment.Left;
                                break;
                            case "Right":
                                tb.HorizontalAlignment = HorizontalAlignment.Right;
                                break;
                            case "Stretch":
                                tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                                break;
                            default:
                                tb.HorizontalAlignment = HorizontalAlignment.Center;
                                break;
                        }
                        // Margin= takes one, two or four comma-separated numbers: Margin=5 sets
                        // all sides, Margin=5,8 sets left and right to 5 and top and bottom to 8,
                        // and Margin=1,2,3,4 sets left, top, right, bottom. Any other count, or a
                        // number that fails to parse, keeps the default 10.
                        if (spec.Any(sp => sp.StartsWith("Margin=")))
                        {
                            string[] marginSpec = spec.First(sp => sp.StartsWith("Margin=")).Split("=");
                            if (marginSpec.Length > 1)
                            {
                                string[] margins = marginSpec[1].Split(",");
                                if (margins.Length == 1)
                                {
                                    if (double.TryParse(margins[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double m))
                                    {
                                        tb.Margin = new Thickness(m);
                                    }
                                } else if (margins.Length == 2)
                                {
                                    if (double.TryParse(margins[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ml)
                                    && double.TryParse(margins[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mt))
                                    {
                                        tb.Margin = new Thickness(ml, mt, ml, mt);
                                    }
                                } else if (margins.Length == 4 && double.TryParse(margins[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ml)
                                    && double.TryParse(margins[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mt)
                                    && double.TryParse(margins[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mr)
                                    && double.TryParse(margins[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mb))
                                    {
                                        tb.Margin = new Thickness(ml, mt, mr, mb);
                                    }
                            }
                        }
                        else
                        {
                            // Without Margin=, each MarginLeft=, MarginRight=, MarginTop= or
                            // MarginBottom= token replaces one side, starting from the default 10;
                            // tokens apply in order, so a repeated side takes its last value.
                            foreach (string[] marginSpec in spec.Where(sp => sp.StartsWith("Margin")).Select(sp => sp.Split("=")).Where(sp => sp.Length > 1 && !string.IsNullOrEmpty(sp[1])))
                            {
                                if (double.TryParse(marginSpec[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sigma))
                                {
                                    double mMarginL = tb.Margin.Left;
                                    double mMarginR = tb.Margin.Right;
                                    double mMarginT = tb.Margin.Top;
                                    double mMarginB = tb.Margin.Bottom;
                                    switch (marginSpec[0])
                                    {
                                        case "MarginLeft":
                                            tb.Margin = new Thickness(sigma, mMarginT, mMarginR, mMarginB);
                                            break;
                                        case "MarginRight":
                                            tb.Margin = new Thickness(mMarginL, mMarginT, sigma, mMarginB);
                                            break;
                                        case "MarginTop":
                                            tb.Margin = new Thickness(mMarginL, sigma, mMarginR, mMarginB);
                                            break;
                                        case "MarginBottom":
                                            tb.Margin = new Thickness(mMarginL, mMarginT, mMarginR, sigma);
                                            break;
                                    }
                                }
                            }
                        }
                        // Padding follows the same one-, two- or four-value rule and the same
                        // per-side tokens as the margin; with neither given, the TextBlock keeps
                        // its own default padding.
                        if (spec.Any(sp => sp.StartsWith("Padding=")))
                        {
                            string[] marginSpec = spec.First(sp => sp.StartsWith("Padding=")).Split("=");
                            if (marginSpec.Length > 1)
                            {
                                string[] margins = marginSpec[1].Split(",");
                                if (margins.Length == 1)
                                {
                                    if (double.TryParse(margins[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double m))
                                    {
                                        tb.Padding = new Thickness(m);
                                    }
                                }
                                else if (margins.Length == 2)
                                {
                                    if (double.TryParse(margins[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ml)
                                    && double.TryParse(margins[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mt))
                                    {
                                        tb.Padding = new Thickness(ml, mt, ml, mt);
                                    }
                                }
                                else if (margins.Length == 4 && double.TryParse(margins[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ml)
                                    && double.TryParse(margins[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mt)
                                    && double.TryParse(margins[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mr)
                                    && double.TryParse(margins[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mb))
                                {
                                    tb.Padding = new Thickness(ml, mt, mr, mb);
                                }
                            }
                        }
                        else
                        {
                            foreach (string[] marginSpec in spec.Where(sp => sp.StartsWith("Padding")).Select(sp => sp.Split("=")).Where(sp => sp.Length > 1 && !string.IsNullOrEmpty(sp[1])))
                            {
                                if (double.TryParse(marginSpec[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sigma))
                                {
                                    double mMarginL = tb.Padding.Left;
                                    double mMarginR = tb.Padding.Right;
                                    double mMarginT = tb.Padding.Top;
                                    double mMarginB = tb.Padding.Bottom;
                                    switch (marginSpec[0])
                                    {
                                        case "PaddingLeft":
                                            tb.Padding = new Thickness(sigma, mMarginT, mMarginR, mMarginB);
                                            break;
                                        case "PaddingRight":
                                            tb.Padding = new Thickness(mMarginL, mMarginT, sigma, mMarginB);
                                            break;
                                        case "PaddingTop":
                                            tb.Padding = new Thickness(mMarginL, sigma, mMarginR, mMarginB);
                                            break;
                                        case "PaddingBottom":
                                            tb.Padding = new Thickness(mMarginL, mMarginT, mMarginR, sigma);
                                            break;
                                    }
                                }
                            }
                        }

                        // Underscores stand for spaces here, so FontFamily=Some_Font asks for
                        // "Some Font".
                        if (spec.Any(sp => sp.StartsWith("FontFamily=")))
                        {
                            string[] ffSpec = spec.First(sp => sp.StartsWith("FontFamily=")).Split("=");
                            if (ffSpec.Length > 1)
                            {
                                bool b = false;
                                // The family is used only if an installed font has exactly that
                                // name, checked through System.Drawing's installed font
                                // collection, which is disposed straight after the check.
                                using (var fontsCollection = new System.Drawing.Text.InstalledFontCollection())
                                {
                                    b = fontsCollection.Families.Any(f => f.Name == ffSpec[1].Replace("_", " "));
                                }
                                if (b)
                                {
                                    try
                                    {
                                        // A FontFamily that fails to construct is swallowed,
                                        // leaving the default family.
                                        FontFamily fontFamily = new FontFamily(ffSpec[1].Replace("_", " "));
                                        if (fontFamily != null)
                                        {
                                            tb.FontFamily = fontFamily;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }

                        // The text is added on the action's first frame and removed on its last.
                        this.Frames[animationAction.startFrame].toChange.Add(new Model3DChangeObj { change = "Add Text", textBlock = tb });
                        // Fades default to a fifth of the duration, rounded, with at least one
                        // frame: 20 frames give 4, and 3 frames give 1.
                        int fadeInFrames = Math.Max(1, (int)Math.Round(Convert.ToDouble(animationAction.durationFrames) / 5));
                        // FadeIn= is multiplied by 30 to give frames, and it is taken only when
                        // longer than one frame and shorter than half the action. With 20 frames,
                        // FadeIn=0.2 gives 6; FadeIn=0.4 would give 12, which is not under 10, so
                        // the default 4 stays.
                        if (spec.Any(sp => sp.StartsWith("FadeIn=")))
                        {
                            string[] fadeInSpec = spec.First(sp => sp.StartsWith("FadeIn=")).Split("=");
                            if (fadeInSpec.Length > 1 && double.TryParse(fadeInSpec[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double fadeInTime)
                                && fadeInTime > (1.0 / 30) && fadeInTime * 30 < animationAction.durationFrames / 2.0)
                            {
                                fadeInFrames = (int)Math.Round(30.0 * fadeInTime);
                            }
                        }
                        // Opacity climbs 1/n, 2/n and so on up to 1 over the first n frames: with
                        // 4 frames it reads 0.25, 0.5, 0.75, 1.
                        for (int f = 0; f < fadeInFrames; f++)
                        {
                            this.Frames[animationAction.startFrame + f].toChange.Add(new Model3DChangeObj { change = "Text Opacity", textBlock = tb, d1 = (double)(f + 1) / (double)fadeInFrames });
                        }
                        // The fade-out default and FadeOut= follow the same rules as the fade-in,
                        // checked on their own.
                        int fadeOutFrames = Math.Max(1, (int)Math.Round(Convert.ToDouble(animationAction.durationFrames) / 5));
                        if (spec.Any(sp => sp.StartsWith("FadeOut=")))
                        {
                            string[] fadeOutSpec = spec.First(sp => sp.StartsWith("FadeOut=")).Split("=");
                            if (fadeOutSpec.Length > 1 && double.TryParse(fadeOutSpec[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double fadeOutTime)
                                && fadeOutTime > (1.0 / 30) && fadeOutTime * 30 < animationAction.durationFrames / 2.0)
                            {
                                fadeOutFrames = (int)Math.Round(30.0 * fadeOutTime);
                            }
                        }
                        // The fade-out is written backwards from the last frame, so the last frame
                        // gets 1/n and the opacity is back to 1 n frames before the end; where
                        // fades overlap in a short action, one frame holds both entries.
                        for (int f = 0; f < fadeOutFrames; f++)
                        {
                            this.Frames[animationAction.startFrame + animationAction.durationFrames - f - 1].toChange.Add(new Model3DChangeObj { change = "Text Opacity", textBlock = tb, d1 = (double)(f + 1) / (double)fadeOutFrames });
                        }
                        this.Frames[animationAction.startFrame + animationAction.durationFrames - 1].toChange.Add(new Model3DChangeObj { change = "Remove Text", textBlock = tb });
                        break;
                    }
                case "ConcealPointOfSale":
                    {
                        if (!(target is PointOfSaleObj))
                        {
                            continue;
                        }
                        PointOfSaleObj pointOfSale = (PointOfSaleObj)animationAction.Target;
                        // Only a point of sale that already has models, from the start planogram
                        // or an earlier reveal, can be concealed.
                        if (!objectModels.Any(tpl => tpl.Item1 == pointOfSale))
                        {
                            continue;
                        }
                        Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>> animationObject = objectModels.First(tpl => tpl.Item1 == pointOfSale);
                        objectModels.Add(animationObject);
                        // Opacity is written on every frame but the last: with 4 frames it reads
                        // 0.75, 0.5 and 0.25, and the last frame removes the models instead of
                        // setting 0.
                        for (int fr = animationAction.startFrame; fr < animationAction.startFrame + animationAction.durationFrames - 1; fr++)
                        {
                            double op = 1 - ((double)(fr + 1) - animationAction.startFrame) / animationAction.durationFrames;
                            // All face groups of the point of sale share the same opacity in a
                            // given frame.
                            animationObject.Item2.ForEach(fcs => this.Frames[fr].toChange.Add(new Model3DChangeObj { change = "opacity", faces = fcs, d1 = op }));
                        }
                        animationObject.Item3.ForEach(mdl => this.Frames[animationAction.startFrame + animationAction.durationFrames - 1].toRemove.Add(mdl));
                        break;
                    }
                case "RevealPointOfSale":
                    {
                        if (!(target is PointOfSaleObj))
                        {
                            continue;
                        }
                        PointOfSaleObj pointOfSale = (PointOfSaleObj)animationAction.Target;
                        Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>> animationObject;
                        // A point of sale that already has models keeps them, but any inserts of
                        // those models queued in earlier frames, frame 0 included, are cancelled
                        // so that they appear only from this action's start.
                        if (objectModels.Any(tpl => tpl.Item1 == pointOfSale))
                        {
                            animationObject = objectModels.First(tpl => tpl.Item1 == pointOfSale);
                            foreach (FrameObj frm in this.Frames.Where(fm => fm.toInsert.Any(fi => animationObject.Item3.Contains(fi.threeDModel))).ToList())
                            {
                                // ToList copies the matches first, because removing from toInsert
                                // while enumerating it would throw.
                                frm.toInsert.Where(fi => animationObject.Item3.Contains(fi.threeDModel)).ToList().ForEach(tpl => { frm.toInsert.Remove(tpl); });
                            }
                        }
                        else
                        {
                            // Otherwise its planogram's 3D data is built if needed and its faces
                            // are cloned into new models; face groups with any face on a negative
                            // side are left out.
                            if (!pointOfSale.Planogram.Is3DInitialised)
                            {
                                doc.App.AddExisting3D(pointOfSale.Planogram);
                            }
                            List<List<ThreeDFaceObj>> modelFaces = pointOfSale.threeDFaces.Where(fg => !fg.Any(fc => fc.side < 0)).Select(fg => fg.Select(fc => fc.Clone()).ToList()).ToList();
                            List<ThreeDModelObj> models = new List<ThreeDModelObj>();
                            foreach (List<ThreeDFaceObj> facs in modelFaces)
                            {
                                // Each group gives one model whose indices and facingType come
                                // from its first face, so every kept group must hold at least one
                                // face.
                                models.Add(new ThreeDModelObj { ui3D = InactiveModelFromFaces(facs), xIndex = facs[0].xIndex, yIndex = facs[0].yIndex, zIndex = facs[0].zIndex, facingType = facs[0].facingType, objectOf = pointOfSale });
                            }
                            animationObject = new Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>(pointOfSale, modelFaces, models);
                            // Storing the new tuple in objectModels lets a later
                            // ConcealPointOfSale find these models.
                            objectModels.Add(animationObject);
                        }
                        animationObject.Item3.ForEach(mdl => this.Frames[animationAction.startFrame].Insert(mdl));
                        // Opacity rises over every frame of the action: with 4 frames it reads
                        // 0.25, 0.5, 0.75 and 1.
                        for (int fr = animationAction.startFrame; fr < animationAction.startFrame + animationAction.durationFrames; fr++)
                        {
                            double op = ((double)(fr + 1) - animationAction.startFrame) / animationAction.durationFrames;
                            animationObject.Item2.ForEach(fcs => this.Frames[fr].toChange.Add(new Model3DChangeObj { change = "opacity", faces = fcs, d1 = op }));
                        }
                        break;
                    }
                case "HidePosition":
                case "PlanogramHideNonpositions":
                case "PlanogramHideAllpositions":
                case "BayHidePositions":
                    {
                        // Hiding needs at least two frames.
                        if (animationAction.durationFrames <= 1)
                        {
                            continue;
                        }
                        List<PhysicalObj> removingPositions = null;
                        // Each action accepts one kind of target: HidePosition a position on
                        // framePlan, BayHidePositions a bay, PlanogramHideNonpositions a planogram
                        // other than framePlan, and PlanogramHideAllpositions framePlan itself. A
                        // mismatch leaves removingPositions null, and the action is skipped.
                        if (animationAction.Action == "HidePosition" && animationAction.Target is PositionObj && ((PositionObj)animationAction.Target).Planogram == framePlan)
                        {
                            removingPositions = new List<PhysicalObj> { (PhysicalObj)animationAction.Target };
                        }
                        else if (animationAction.Action == "BayHidePositions" && animationAction.Target is BayObj)
                        {
                            // Collects all positions on the bay's planogram whose Bay is the
                            // target bay.
                            removingPositions = ((BayObj)target).Planogram.Fittings.SelectMany(ft => ft.Positions).Select(psn => (PhysicalObj)psn).Where(psn => ((PositionObj)psn).Bay == (BayObj)target).ToList();
                        }
                        else if (animationAction.Action == "PlanogramHideNonpositions" && animationAction.Target is PlanogramObj && (PlanogramObj)animationAction.Target != framePlan)
                        {
                            // Products placed on the target planogram; framePlan's positions
                            // holding any other product are the ones hidden.
                            List<ProductObj> products = ((PlanogramObj)animationAction.Target).Fittings.SelectMany(ft => ft.Positions).Select(psn => psn.Product).Distinct().ToList();
                            removingPositions = framePlan.Fittings.SelectMany(ft => ft.Positions).ToList().GroupJoin(products, fp => fp.Product, cpp => cpp, (fp, cpp) => new { psn = fp, cnt = cpp.Count() }).Where(fn => fn.cnt == 0).Select(fn => (PhysicalObj)fn.psn).ToList();
                        } 
                        // what we're trying to do in the line above is get cpp's that were listed by any element of psn
                        // then count the number of rows in that list by element of psn, only selecting those whose cnt is zero
                        else if (animationAction.Action == "PlanogramHideAllpositions" && animationAction.Target is PlanogramObj && (PlanogramObj)animationAction.Target == framePlan)
                        {
                            removingPositions = framePlan.Fittings.SelectMany(ft => ft.Positions).Select(psn => (PhysicalObj)psn).ToList();
                        }
                        if (removingPositions == null || removingPositions.Count <= 0)
                        {
                            continue;
                        }
                        // Only positions that already have models can be hidden. Join keeps
                        // objectModels' order, and SortAnimationObjects then reorders the tuples
                        // by String2.
                        var modelTpls = objectModels.Join(removingPositions, ao => ao.Item1, ap => ap, (ao, ap) => ao).ToList();
                        if (modelTpls.Count <= 0)
                        {
                            continue;
                        }
                        modelTpls = SortAnimationObjects(modelTpls, animationAction.Parameters.String2);
                        int flyFrames;
                        List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>> flyTpls;
                        // All items fade together over the whole action when there is only one
                        // position, fewer than 9 frames, or String2 is Together; otherwise each
                        // item gets a half-length window, with the starts staggered across the
                        // first half.
                        if (removingPositions.Count < 2 || animationAction.durationFrames < 9 || !string.IsNullOrEmpty(animationAction.Parameters.String2) && animationAction.Parameters.String2 == "Together")
                        {
                            flyFrames = animationAction.durationFrames;
                            flyTpls = modelTpls.Select(ao => new Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>(ao.Item1, ao.Item2, ao.Item3,
                            animationAction.startFrame, animationAction.startFrame + animationAction.durationFrames - 1)).ToList();
                        }
                        else
                        {
                            // Staggered windows: with 20 frames and 4 items, flyFrames is 10 and
                            // item f starts floor(19·0.5·f/4) frames in, giving 0, 2, 4 and 7.
                            // Each ends 10 frames after its start, capped at two frames before the
                            // action's last, so at 10, 12, 14 and 17.
                            flyFrames = animationAction.durationFrames / 2;
                            flyTpls = new List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>> { };
                            for (int f = 0; f < modelTpls.Count; f++)
                            {
                                flyTpls.Add(new Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>(modelTpls[f].Item1, modelTpls[f].Item2, modelTpls[f].Item3,
                                animationAction.startFrame + (int)Math.Floor((double)(animationAction.durationFrames - 1) * 0.5 * f / modelTpls.Count),
                                Math.Min(animationAction.startFrame + animationAction.durationFrames - 2, animationAction.startFrame + animationAction.durationFrames / 2 + (int)Math.Floor((double)(animationAction.durationFrames - 1) * 0.5 * f / modelTpls.Count))));
                            }
                        }
                        for (int fr = animationAction.startFrame; fr < animationAction.startFrame + animationAction.durationFrames; fr++)
                        {
                            foreach (Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int> ao in flyTpls)
                            {
                                // Outside its window an item gets no change in that frame.
                                if (fr >= ao.Item4 && ao.Item5 >= fr)
                                {
                                    // sigma falls from 1 - 1/flyFrames on an item's first frame to
                                    // 0 once flyFrames frames have passed, clamped to the range 0
                                    // to 1: with flyFrames 10 it reads 0.9, 0.8, and so on down to
                                    // 0.
                                    double sigma = 1 - Math.Max(0, Math.Min(1, ((double)fr - ao.Item4 + 1) / flyFrames));
                                    // Fly, an exact match on String1, moves models along z instead
                                    // of fading them.
                                    if (!string.IsNullOrEmpty(animationAction.Parameters.String1) && animationAction.Parameters.String1 == "Fly")
                                    {
                                        foreach (ThreeDModelObj mdl in ao.Item3)
                                        {
                                            // The model's own z comes from its facing, divided by
                                            // 1000 like the camera, and facingType -1 models add 1
                                            // to it. The far end is the frame's camera z, less the
                                            // facing depth times zIndex, plus the object's depth
                                            // over 1000; as sigma falls, the model moves from its
                                            // own z toward that value.
                                            double actualZ = ((PositionObj)ao.Item1).FacingZ((int)mdl.facingType, mdl.yIndex, mdl.zIndex) / 1000.0;
                                            double actualDepth = ((PositionObj)ao.Item1).FacingDepth((int)mdl.facingType) / 1000.0;
                                            if (mdl.facingType == -1)
                                            {
                                                actualZ += 1;
                                            }
                                            this.Frames[fr].toChange.Add(new Model3DChangeObj
                                            {
                                                change = "position z", threeDModel = mdl,
                                                d1 = sigma * actualZ + (1 - sigma) * (this.Frames[fr].cameraPosition.Z - actualDepth * mdl.zIndex + mdl.objectOf.Depth / 1000.0)
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // Without Fly, the opacity of each face group is set to
                                        // sigma.
                                        foreach (List<ThreeDFaceObj> fcs in ao.Item2)
                                        {
                                            this.Frames[fr].toChange.Add(new Model3DChangeObj { change = "opacity", faces = fcs, d1 = sigma });
                                        }
                                    }
                                }
                            }
                        }
                        // On the action's last frame, queued changes whose threeDModel is a hidden
                        // model are dropped and the models are removed instead, so the hide ends
                        // with them out of the scene; ToList collects the matches before any
                        // removal.
                        List<ThreeDModelObj> hiddenModels = modelTpls.SelectMany(rp => rp.Item3).ToList();
                        this.Frames[animationAction.startFrame + animationAction.durationFrames - 1].toChange.Join(hiddenModels, ch => ch.threeDModel, mdl => mdl, (ch, mdl) => ch).ToList()
                        .ForEach(ch => this.Frames[animationAction.startFrame + animationAction.durationFrames - 1].toChange.Remove(ch));
                        foreach (ThreeDModelObj mdl in hiddenModels)
                        {
                            this.Frames[animationAction.startFrame + animationAction.durationFrames - 1].toRemove.Add(mdl);
                        }
                        break;
                    }
                case "ShowPosition":
                case "PlanogramShowAllpositions":
                case "BayShowPositions":
                case "PlanogramShowHiddenpositions":
                    {
                        // Proceeds only when the target is framePlan itself with more than two
                        // frames, a position on framePlan, or a bay on framePlan; the frame
                        // minimum applies only to the planogram target.
                        if ((animationAction.durationFrames <= 2 || !(target is PlanogramObj) || target != framePlan) && (!(target is PositionObj) || ((PositionObj)target).Planogram != framePlan)
                        && (!(target is BayObj) || ((BayObj)target).Planogram != framePlan))
                        {
                            continue;
                        }

                        List<PhysicalObj> addingPositions;
                        if (animationAction.Action == "PlanogramShowHiddenpositions")
                        {
                            // Positions on framePlan that have no tuple in objectModels.
                            addingPositions = framePlan.Fittings.SelectMany(ft => ft.Positions).Select(psn => (PhysicalObj)psn).ToList().GroupJoin(objectModels, cp => cp, rp => rp.Item1, (cp, rp) => new { psn = cp, cnt = rp.Count() }).Where(fn => fn.cnt == 0).Select(fn => fn.psn).ToList();
                        }
                        else if (animationAction.Action == "BayShowPositions")
                        {
                            addingPositions = ((BayObj)animationAction.Target).Planogram.Fittings.SelectMany(ft => ft.Positions).Select(psn => (PhysicalObj)psn).Where(psn => ((PositionObj)psn).Bay == (BayObj)target).ToList();
                        }
                        else if (animationAction.Action == "ShowPosition")
                        {
                            // ShowPosition with a target that is not a position leaves the list
                            // empty, and the action is skipped below.
                            addingPositions = new List<PhysicalObj> { };
                            if (animationAction.Target is PositionObj)
                            {
                                addingPositions.Add((PhysicalObj)(PositionObj)target);
                            }
                        }
                        else
                        {
                            // PlanogramShowAllpositions takes every position on framePlan.
                            addingPositions = framePlan.Fittings.SelectMany(ft => ft.Positions).Select(psn => (PhysicalObj)psn).ToList();
                        }
                        if (addingPositions.Count <= 0)
                        {
                            continue;
                        }
                        // Positions that already have models reuse those tuples.
                        var modelTpls = objectModels.Join(addingPositions, ao => ao.Item1, ap => ap, (ao, ap) => ao).ToList();
                        // Cancelling these models' frame-0 inserts keeps them out of the scene
                        // until their window starts below.
                        modelTpls.SelectMany(rp => rp.Item3).Join(frame0.toInsert, mdl => mdl, f0 => f0.threeDModel, (mdl, f0) => f0).ToList().ForEach(fi => frame0.toInsert.Remove(fi));
                        // addingPositions is cut down to positions with no models yet. Each gets a
                        // new tuple from ObjectModels, appended to the same list modelTpls refers
                        // to; these tuples are not added to objectModels.
                        addingPositions = addingPositions.GroupJoin(modelTpls, ap => ap, rp => rp.Item1, (ap, rp) => new { psn = ap, cnt = rp.Count() }).Where(fn => fn.cnt == 0).Select(fn => fn.psn).ToList();
                        var posMatch2ed = modelTpls;
                        posMatch2ed.AddRange(addingPositions.Select(ap => ObjectModels(ap)));
                        posMatch2ed = SortAnimationObjects(posMatch2ed, animationAction.Parameters.String2);
                        int flyFrames;
                        List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>> flyTpls;
                        // Uses the same rule as hiding, with addingPositions now counting only the
                        // positions that needed new models.
                        if (addingPositions.Count < 2 || animationAction.durationFrames < 9 || !string.IsNullOrEmpty(animationAction.Parameters.String2) && animationAction.Parameters.String2 == "Together")
                        {
                            flyFrames = animationAction.durationFrames;
                            flyTpls = posMatch2ed.Select(ao => new Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>(ao.Item1, ao.Item2, ao.Item3,
                            animationAction.startFrame, animationAction.startFrame + animationAction.durationFrames - 1)).ToList();
                        }
                        else
                        {
                            // Windows are staggered as for hiding but may end on the action's last
                            // frame rather than one before it: with 20 frames and 4 items they run
                            // 0–10, 2–12, 4–14 and 7–17 frames in.
                            flyFrames = animationAction.durationFrames / 2;
                            flyTpls = new List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>> { };
                            for (int f = 0; f < posMatch2ed.Count; f++)
                            {
                                flyTpls.Add(new Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int>(posMatch2ed[f].Item1, posMatch2ed[f].Item2, posMatch2ed[f].Item3,
                                animationAction.startFrame + (int)Math.Floor((double)(animationAction.durationFrames - 1) * 0.5 * f / posMatch2ed.Count),
                                Math.Min(animationAction.startFrame + animationAction.durationFrames - 1, animationAction.startFrame + animationAction.durationFrames / 2 + (int)Math.Floor((double)(animationAction.durationFrames - 1) * 0.5 * f / posMatch2ed.Count))));
                            }
                        }
                        for (int fr = animationAction.startFrame; fr < animationAction.startFrame + animationAction.durationFrames; fr++)
                        {
                            foreach (Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>, int, int> ao in flyTpls)
                            {
                                // Each item's models are inserted on the first frame of its
                                // window.
                                if (ao.Item4 == fr)
                                {
                                    foreach (ThreeDModelObj mdl in ao.Item3)
                                    {
                                        this.Frames[fr].Insert(mdl);
                                    }
                                }
                                if (fr >= ao.Item4 && fr <= ao.Item5)
                                {

                                    double sigma;
                                    // The last frame of a window always gets sigma 1, so each item
                                    // finishes fully shown or in place even if its window is
                                    // shorter than flyFrames.
                                    if (fr == ao.Item5)
                                    {
                                        sigma = 1;
                                    }
                                    else
                                    {
                                        // Elsewhere sigma rises by 1/flyFrames per frame from the
                                        // window start: with flyFrames 10 it reads 0.1, 0.2, and
                                        // so on.
                                        sigma = Math.Max(0, Math.Min(1, ((double)fr - ao.Item4 + 1) / flyFrames));
                                    }

                                    if (!string.IsNullOrEmpty(animationAction.Parameters.String1) && animationAction.Parameters.String1 == "Fly")
                                    {
                                        foreach (ThreeDModelObj mdl in ao.Item3)
                                        {
                                            // The Fly move runs opposite to hiding: from the
                                            // camera-based z toward the model's own z as sigma
                                            // grows.
                                            double actualZ = ((PositionObj)ao.Item1).FacingZ((int)mdl.facingType, mdl.yIndex, mdl.zIndex) / 1000.0;
                                            double actualDepth = ((PositionObj)ao.Item1).FacingDepth((int)mdl.facingType) / 1000.0;
                                            if (mdl.facingType == -1)
                                            {
                                                actualZ += 1;
                                            }
                                            this.Frames[fr].toChange.Add(new Model3DChangeObj
                                            {
                                                change = "position z",
                                                threeDModel = mdl,
                                                d1 = sigma * actualZ + (1 - sigma) * (this.Frames[fr].cameraPosition.Z - actualDepth * mdl.zIndex + mdl.objectOf.Depth / 1000.0)
                                            });
                                        }
                                    }
                                    else
                                    {
                                        foreach (List<ThreeDFaceObj> fcs in ao.Item2)
                                        {
                                            this.Frames[fr].toChange.Add(new Model3DChangeObj { change = "opacity", faces = fcs, d1 = sigma });
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                case "Gray-Out":
                    {
                        // Gray-Out needs a classification heading in objectReference, at least one
                        // frame, and values in String1.
                        if (string.IsNullOrEmpty(animationAction.objectReference) || animationAction.durationFrames <= 0 || string.IsNullOrEmpty(animationAction.Parameters.String1)
                        || !doc.ClassificationHeadings.Contains(animationAction.objectReference))
                        {
                            continue;
                        }
                        int classIndex = doc.ClassificationHeadings.IndexOf(animationAction.objectReference);
                        // String1 is split on colons before <colon> and <pipe> are restored, so a
                        // value may hold either character: "A<colon>1:B" yields "A:1" and "B".
                        foreach (string ss in animationAction.Parameters.String1.Split(":").Select(s => s.Replace("<colon>", ":").Replace("<pipe>", "|")).ToList())
                        {
                            for (int f = 0; f < animationAction.durationFrames; f++)
                            {
                                // Each value gets a silver Highlight on every frame, with strength
                                // (f+1)/d, so 4 frames give 0.25 up to 1. Inserting at index 0
                                // puts these ahead of changes already queued in that frame.
                                this.Frames[f + animationAction.startFrame].toChange.Insert(0, new Model3DChangeObj
                                {
                                    change = "Highlight",
                                    indx = classIndex,
                                    reference = ss,
                                    d1 = ((double)f + 1) / animationAction.durationFrames,
                                    colour = Colors.Silver
                                });
                            }
                        }
                        break;
                    }
                case "Un-Gray-Out":
                    {
                        // Needs at least one frame and another action, starting no later than this
                        // one, with the same objectReference.
                        if (animationAction.durationFrames <= 0 || !this.Actions.Any(a => a != animationAction && a.startFrame <= animationAction.startFrame && a.objectReference == animationAction.objectReference))
                        {
                            continue;
                        }
                        // Uses the latest other action by start frame, not after this one, that has the same objectReference.
                        // Its values are faded back from 1 - 1/d down to 0.
                        AnimationActionObj precedingAction = this.Actions.Where(a => a != animationAction && a.startFrame <= animationAction.startFrame && a.objectReference == animationAction.objectReference).OrderBy(a => a.startFrame).Last();
                        // The heading and values come from that preceding action, whose own Action
                        // is not checked.
                        if (!doc.ClassificationHeadings.Contains(precedingAction.objectReference) || string.IsNullOrEmpty(precedingAction.Parameters.String1))
                        {
                            continue;
                        }
                        int classIndex = doc.ClassificationHeadings.IndexOf(precedingAction.objectReference);
                        foreach (string ss in precedingAction.Parameters.String1.Split(":").Select(s => s.Replace("<colon>", ":").Replace("<pipe>", "|")).ToList())
                        {
                            for (int f = 0; f < animationAction.durationFrames; f++)
                            {
                                this.Frames[f + animationAction.startFrame].toChange.Insert(0, new Model3DChangeObj
                                {
                                    change = "Highlight",
                                    indx = classIndex,
                                    reference = ss,
                                    d1 = 1 - ((double)f + 1) / animationAction.durationFrames,
                                    colour = Colors.Silver
                                });
                            }
                        }
                        break;
                    }
                case "CustomHighlight":
                case "Highlight":
                    {
                        // Both highlight actions need objectReference, even when the colours come
                        // from the target heading.
                        if (string.IsNullOrEmpty(animationAction.objectReference))
                        {
                            continue;
                        }
                        List<string> tpl;
                        if (animationAction.Action == "CustomHighlight")
                        {
                            // CustomHighlight reads objectReference as colon-separated fields,
                            // with <pipe> and <colon> restored: two leading fields, a
                            // classification heading, then value and colour pairs. For
                            // "a:b:H:X:Red:Y:Blue", once the first two are dropped below, heading
                            // H shows X in red and Y in blue.
                            tpl = animationAction.objectReference.Split(":").Select(s => s.Replace("<pipe>", "|").Replace("<colon>", ":")).ToList();
                        }
                        else if (target is string tString && doc.ClassificationHeadings.Contains(tString))
                        {
                            int classIndex = doc.ClassificationHeadings.IndexOf(tString);
                            // Highlight builds the same layout from the target heading: two empty
                            // fields, the heading, then each classification value followed by a
                            // colour from GetColours.
                            tpl = new List<string> { "", "", tString };
                            List<string> c;
                            // An empty String1 or "Planogram", in any case, limits the values to
                            // products with a position on framePlan; anything else uses every
                            // product. Values are distinct and sorted, so colours are handed out
                            // in value order.
                            if (string.IsNullOrEmpty(animationAction.Parameters.String1) || string.Equals(animationAction.Parameters.String1, "Planogram", StringComparison.OrdinalIgnoreCase))
                            {
                                c = doc.Products.Where(pr => pr.Positions.Any(psn => psn.Planogram == framePlan)).Select(pr => pr.Classifications[classIndex]).Distinct().OrderBy(cl => cl).ToList();
                            }
                            else
                            {
                                c = doc.Products.Select(pr => pr.Classifications[classIndex]).Distinct().OrderBy(cl => cl).ToList();
                            }
                            if (c.Count <= 0)
                            {
                                // With no values there is nothing to highlight; break leaves the
                                // switch.
                                break;
                            }
                            List<System.Windows.Media.Color> colours = GetColours(c.Count);
                            for (int i = 0; i < c.Count; i++)
                            {
                                tpl.Add(c[i]);
                                // Color.ToString gives an #AARRGGBB string, which the
                                // ColorConverter call below reads back.
                                tpl.Add(colours[i].ToString());
                            }
                        }
                        else
                        {
                            tpl = new List<string>() { };
                        }
                        // More than three fields means at least one value after the heading; a
                        // trailing value with no colour after it is skipped by the pair loop.
                        if (tpl.Count > 3)
                        {
                            tpl.RemoveAt(1);
                            tpl.RemoveAt(0);
                            // An unknown heading gives -1, and the action then does nothing.
                            int classIndex = doc.ClassificationHeadings.IndexOf(tpl[0]);
                            List<Tuple<string, System.Windows.Media.Color>> colours = new List<Tuple<string, System.Windows.Media.Color>>() { };
                            if (classIndex > -1)
                            {
                                for (int i = 1; i < tpl.Count - 1; i += 2)
                                {
                                    try
                                    {
                                        // A colour string that does not parse drops only its own
                                        // pair.
                                        System.Windows.Media.Color mc = (System.Windows.Media.Color)ColorConverter.ConvertFromString(tpl[i + 1]);
                                        colours.Add(new Tuple<string, System.Windows.Media.Color>(tpl[i], mc));
                                    }
                                    catch { }
                                }
                                if (colours.Count > 0)
                                {
                                    // Every frame gets one Highlight per value with strength
                                    // (f+1-start)/d, then a NoHighlight naming all the values
                                    // joined by | with any | inside a value written as <pipe>.
                                    // Both are inserted at index 0, so the NoHighlight ends up
                                    // first in the frame, ahead of the Highlight entries and any
                                    // earlier changes.
                                    for (int f = animationAction.startFrame; f < animationAction.startFrame + animationAction.durationFrames; f++)
                                    {
                                        foreach (Tuple<string, System.Windows.Media.Color> tp in colours)
                                        {
                                            Frames[f].toChange.Insert(0, new Model3DChangeObj
                                            {
                                                change = "Highlight",
                                                indx = classIndex,
                                                reference = tp.Item1,
                                                d1 = ((double)f + 1 - animationAction.startFrame) / animationAction.durationFrames,
                                                colour = tp.Item2
                                            });
                                        }
                                        Frames[f].toChange.Insert(0, new Model3DChangeObj
                                        {
                                            change = "NoHighlight",
                                            indx = classIndex,
                                            reference = string.Join("|", colours.Select(cc => cc.Item1.Replace("|", "<pipe>"))),
                                            d1 = ((double)f + 1 - animationAction.startFrame) / animationAction.durationFrames
                                        });
                                    }
                                    // highlightOn is set from the action's start to the current
                                    // end of Frames; ClearCustomHighlight sets it false after its
                                    // own range.
                                    for (int f = animationAction.startFrame; f < this.Frames.Count; f++)
                                    {
                                        this.Frames[f].highlightOn = true;
                                    }
                                    // The legend reads all three parameter strings. nolegend, in
                                    // any case and ignoring spaces, skips it; the letters top
                                    // anywhere, in any case, are passed on in the reference as
                                    // |top|, and otherwise the reference is ||.
                                    string spec = animationAction.Parameters.String1 + " " + animationAction.Parameters.String2 + " " + animationAction.Parameters.String3;
                                    if (spec.ToLower().Replace(" ", string.Empty).Contains("nolegend"))
                                    {
                                        break;
                                    }
                                    List<string> legendSpecs = new List<string>() { };
                                    if (spec.ToLower().Contains("top"))
                                    {
                                        legendSpecs.Add("top");
                                    }
                                    DrawingImage legendImage = MakeClassificationHighlightLegend(colours, spec);
                                    // The legend is added on the first frame, and its opacity
                                    // follows the same rising ramp as the highlight.
                                    this.Frames[animationAction.startFrame].toChange.Add(new Model3DChangeObj { change = "AddLegend", legendImage = legendImage, reference = "|" + string.Join("|", legendSpecs) + "|" });
                                    for (int f = animationAction.startFrame; f < animationAction.startFrame + animationAction.durationFrames; f++)
                                    {
                                        this.Frames[f].toChange.Add(new Model3DChangeObj
                                        {
                                            change = "LegendOpacity",
                                            d1 = ((double)f - animationAction.startFrame + 1) / animationAction.durationFrames
                                        });
                                    }
                                }
                            }
                        }
                        break;
                    }
                case "ClearCustomHighlight":
                    {
                        // Needs another action, starting no later than this one, with the same
                        // objectReference.
                        if (!this.Actions.Any(a => a != animationAction && a.startFrame <= animationAction.startFrame && a.objectReference == animationAction.objectReference))
                        {
                            continue;
                        }
                        // Reverses the latest other action by start frame, not after this one, with the same objectReference.
                        // Only a "CCH:"-prefixed reference or a classification heading is
                        // reversed.
                        AnimationActionObj precedingAction = this.Actions.Where(a => a != animationAction && a.startFrame <= animationAction.startFrame && a.objectReference == animationAction.objectReference).OrderBy(a => a.startFrame).Last();
                        if (!string.IsNullOrEmpty(precedingAction.objectReference) && (precedingAction.objectReference.StartsWith("CCH:")
                                  || doc.ClassificationHeadings.Contains(precedingAction.objectReference)))
                        {
                            // The value and colour list is rebuilt exactly as the highlight
                            // actions build it, so the same values and colours fade out; for a
                            // planogram-limited Highlight, the planogram is the one in effect at
                            // the preceding action's start frame.
                            List<string> tpl;
                            if (precedingAction.Action == "CustomHighlight")
                            {
                                tpl = precedingAction.objectReference.Split(":").Select(s => s.Replace("<pipe>", "|").Replace("<colon>", ":")).ToList();
                            }
                            else if (precedingAction.Target is string tString && doc.ClassificationHeadings.Contains(tString))
                            {
                                int classIndex = doc.ClassificationHeadings.IndexOf(tString);
                                tpl = new List<string> { "", "", tString };
                                List<string> c;
                                if (string.IsNullOrEmpty(precedingAction.Parameters.String1) || string.Equals(precedingAction.Parameters.String1, "Planogram", StringComparison.OrdinalIgnoreCase))
                                {
                                    PlanogramObj hPlan = FramePlan(precedingAction.startFrame);
                                    c = doc.Products.Where(pr => pr.Positions.Any(psn => psn.Planogram == hPlan)).Select(pr => pr.Classifications[classIndex]).Distinct().OrderBy(cl => cl).ToList();
                                }
                                else
                                {
                                    c = doc.Products.Select(pr => pr.Classifications[classIndex]).Distinct().OrderBy(cl => cl).ToList();
                                }
                                if (c.Count > 0)
                                {
                                    List<System.Windows.Media.Color> colours = GetColours(c.Count);
                                    for (int i = 0; i < c.Count; i++)
                                    {
                                        tpl.Add(c[i]);
                                        tpl.Add(colours[i].ToString());
                                    }
                                }
                            }
                            else
                            {
                                tpl = new List<string>() { };
                            }
                            if (tpl.Count > 3)
                            {
                                tpl.RemoveAt(1);
                                tpl.RemoveAt(0);
                                int classIndex = doc.ClassificationHeadings.IndexOf(tpl[0]);
                                List<Tuple<string, System.Windows.Media.Color>> colours = new List<Tuple<string, System.Windows.Media.Color>>() { };
                                if (classIndex > -1)
                                {
                                    for (int i = 1; i < tpl.Count - 1; i += 2)
                                    {
                                        try
                                        {
                                            System.Windows.Media.Color mc = (System.Windows.Media.Color)ColorConverter.ConvertFromString(tpl[i + 1]);
                                            colours.Add(new Tuple<string, System.Windows.Media.Color>(tpl[i], mc));
                                        }
                                        catch { }
                                    }
                                    if (colours.Count > 0)
                                    {
                                        // Highlights, NoHighlight and legend opacity all take the
                                        // reversed ramp 1 - (f+1-start)/d: with 4 frames, 0.75,
                                        // 0.5, 0.25 and 0.
                                        for (int f = animationAction.startFrame; f < animationAction.startFrame + animationAction.durationFrames; f++)
                                        {
                                            foreach (Tuple<string, System.Windows.Media.Color> tp in colours)
                                            {
                                                Frames[f].toChange.Insert(0, new Model3DChangeObj
                                                {
                                                    change = "Highlight",
                                                    indx = classIndex,
                                                    reference = tp.Item1,
                                                    d1 = 1 - ((double)f + 1 - animationAction.startFrame) / animationAction.durationFrames,
                                                    colour = tp.Item2
                                                });
                                            }
                                            Frames[f].toChange.Insert(0, new Model3DChangeObj
                                            {
                                                change = "NoHighlight",
                                                indx = classIndex,
                                                reference = string.Join("|", colours.Select(cc => cc.Item1.Replace("|", "<pipe>"))),
                                                d1 = 1 - ((double)f + 1 - animationAction.startFrame) / animationAction.durationFrames
                                            });
                                            Frames[f].toChange.Add(new Model3DChangeObj
                                            {
                                                change = "LegendOpacity",
                                                d1 = 1 - ((double)f + 1 - animationAction.startFrame) / animationAction.durationFrames
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        // RemoveLegend and clearing highlightOn happen even when the preceding
                        // action did not qualify or yielded no colours; frames from the action's
                        // end onward are set false, while frames inside it keep their flag.
                        Frames[animationAction.startFrame + animationAction.durationFrames - 1].toChange.Add(new Model3DChangeObj
                        {
                            change = "RemoveLegend"
                        });
                        for (int f = animationAction.startFrame + animationAction.durationFrames; f < this.Frames.Count; f++)
                        {
                            this.Frames[f].highlightOn = false;
                        }
                        break;
                    }
            }
        }


        // allModels replays the scene frame by frame, holding the models present after each
        // frame's removals and inserts in draw order, so each insert can be given its index.
        List<ThreeDModelObj> allModels = new List<ThreeDModelObj> { };
        foreach (FrameObj frm in this.Frames)
        {
            // Removals run before inserts in each frame. A removal is kept only when the model is
            // present at that point; removals of models never inserted, or already removed, are
            // dropped from the frame.
            foreach (ThreeDModelObj mdl in frm.toRemove.ToList())
            {
                if (allModels.Contains(mdl))
                {
                    allModels.Remove(mdl);
                }
                else
                {
                    frm.toRemove.Remove(mdl);
                }
            }
            // Types below 3 go first in typeIndex order; every other type counts as 3, and ties
            // are broken by sortingZ.
            List<FrameInsertObj> raw = frm.toInsert.OrderBy(fn => fn.threeDModel.objectOf.typeIndex < 3 ? fn.threeDModel.objectOf.typeIndex : 3).ThenBy(fn => fn.threeDModel.sortingZ).ToList();
            frm.toInsert.Clear();
            foreach (FrameInsertObj frameInsert in raw)
            {
                if (frameInsert.threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexBay)
                {
                    // index records where the model sits in the scene list at the moment it is
                    // inserted.
                    frameInsert.index = 0;
                    allModels.Insert(0, frameInsert.threeDModel);
                    frm.toInsert.Add(frameInsert);
                }
                else if (frameInsert.threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexFitting)
                {
                    // A fitting takes the index of the last bay model in the list, which moves
                    // that bay back one place, or index 0 when no bay is present.
                    ThreeDModelObj fmr = allModels.LastOrDefault(mdl => mdl.objectOf.typeIndex == PhysicalObj.TypeIndexBay);
                    int findex = fmr == null ? 0 : allModels.IndexOf(fmr);
                    frameInsert.index = findex;
                    allModels.Insert(findex, frameInsert.threeDModel);
                    frm.toInsert.Add(frameInsert);
                }
                else
                {
                    // Any other model goes right after the model with the largest sortingZ below
                    // its own, or at the end when none is lower. With sortingZ 1, 3 and 5 in the
                    // list, a model at 4 goes after 3, at index 2.
                    ThreeDModelObj nxtmdl = allModels.Where(mdl => mdl.sortingZ < frameInsert.threeDModel.sortingZ).OrderBy(mdl => mdl.sortingZ).LastOrDefault();
                    int findex = nxtmdl == null ? allModels.Count : allModels.IndexOf(nxtmdl) + 1;
                    frameInsert.index = findex;
                    allModels.Insert(findex, frameInsert.threeDModel);
                    frm.toInsert.Add(frameInsert);
                }
            }
        }
    }
}
