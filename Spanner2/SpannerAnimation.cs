/*
 * Builds and plays a WPF 3D animation of a room, using dimensions from Ani divided by 1000.
 * AddEnvironment builds the five room surfaces and the static facade and block models, then
 * records how many children the container holds in environmentModels. SetStart recompiles Ani,
 * clears the scene, rebuilds the environment and flattens every frame's insert and remove lists
 * into framesAdditions and framesRemovals. FrameActions then replays camera settings, removals,
 * additions and per-frame changes for each frame after prevFrame up to the requested one.
 * PlanogramRotations adds rotations and offsets to added models, and TotalFloor and TotalCeiling
 * tile a texture into one bitmap.
 */
using LiveChartsCore.Measure;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Media3D = System.Windows.Media.Media3D;

namespace Spanner2 {
    public partial class SpannerAnimation : Window, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name only when no argument is given, so SetStart
        /// passes the property names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds five quads: back wall, left wall, right wall, floor and ceiling. x runs from
        /// -DistanceToLeftWall to DistanceToRightWall, y from 0 to CeilingHeight, and z from
        /// -DistanceToBackWall to TotalDepth - DistanceToBackWall, all divided by 1000; e.g.
        /// distances 2000 and 3000 give x from -2 to 3. Each quad takes its triangle indices and
        /// texture coordinates from ThreeDCube, so its four positions must be listed in the order
        /// those indices expect.
        /// </summary>
        public void AddEnvironment() {
            try {
                var environment = new ModelUIElement3D();
                var modelGroup = new Model3DGroup();
                var model1 = new GeometryModel3D();
                model1.Geometry = new MeshGeometry3D {
                    Positions = new Point3DCollection(){
                        new Point3D(-Ani.DistanceToLeftWall/1000d, Ani.CeilingHeight/1000d, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, Ani.CeilingHeight/1000d, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(-Ani.DistanceToLeftWall/1000d, 0, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, 0, -Ani.DistanceToBackWall/1000d )
                    },
                    TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                    TextureCoordinates = ThreeDCube.CubeFaceTextures()
                };
                if (Ani.BackWall == null)
                    model1.Material = new DiffuseMaterial(new SolidColorBrush((Color)ColorConverter.ConvertFromString(Ani.BackWallColour)));
                else
                    model1.Material = new DiffuseMaterial(new ImageBrush(Ani.BackWall));
                modelGroup.Children.Add(model1);

                var model2 = new GeometryModel3D();
                model2.Geometry = new MeshGeometry3D {
                    Positions = new Point3DCollection(){
                        new Point3D(-Ani.DistanceToLeftWall/1000d, Ani.CeilingHeight/1000d, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d ),
                        new Point3D(-Ani.DistanceToLeftWall/1000d, Ani.CeilingHeight/1000d, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(-Ani.DistanceToLeftWall/1000d, 0, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d ),
                        new Point3D(-Ani.DistanceToLeftWall/1000d, 0, -Ani.DistanceToBackWall/1000d )
                    },
                    TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                    TextureCoordinates = ThreeDCube.CubeFaceTextures()
                };
                if (Ani.LeftWall == null)
                    model2.Material = new DiffuseMaterial(new SolidColorBrush((Color)ColorConverter.ConvertFromString(Ani.LeftWallColour)));
                else
                    model2.Material = new DiffuseMaterial(new ImageBrush(Ani.LeftWall));
                modelGroup.Children.Add(model2);

                var model3 = new GeometryModel3D();
                model3.Geometry = new MeshGeometry3D {
                    Positions = new Point3DCollection(){
                        new Point3D(Ani.DistanceToRightWall/1000d, Ani.CeilingHeight/1000d, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, Ani.CeilingHeight/1000d, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, 0, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, 0, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d )
                    },
                    TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                    TextureCoordinates = ThreeDCube.CubeFaceTextures()
                };
                if (Ani.RightWall == null)
                    model3.Material = new DiffuseMaterial(new SolidColorBrush((Color)ColorConverter.ConvertFromString(Ani.RightWallColour)));
                else
                    model3.Material = new DiffuseMaterial(new ImageBrush(Ani.RightWall));
                modelGroup.Children.Add(model3);

                var model4 = new GeometryModel3D();
                model4.Geometry = new MeshGeometry3D {
                    Positions = new Point3DCollection(){
                        new Point3D(-Ani.DistanceToLeftWall/1000d, 0, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, 0, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(-Ani.DistanceToLeftWall/1000d, 0, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, 0, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d )
                    },
                    TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                    TextureCoordinates = ThreeDCube.CubeFaceTextures()
                };
                // The viewport size is the tile size as a fraction of the room's width and depth,
                // e.g. a 600 tile width over a 2000 + 3000 room width gives 0.12, so the image
                // repeats rather than stretching across the floor.
                model4.Material = new DiffuseMaterial(new ImageBrush {
                    ImageSource = Ani.Floor,
                    ViewportUnits = BrushMappingMode.Absolute,
                    TileMode = TileMode.Tile,
                    Viewport = new System.Windows.Rect(0, 0, Ani.FloorTileWidth / (double)(Ani.DistanceToRightWall + Ani.DistanceToLeftWall), Ani.FloorTileHeight / (double)Ani.TotalDepth)
                });
                modelGroup.Children.Add(model4);

                var model5 = new GeometryModel3D();
                model5.Geometry = new MeshGeometry3D {
                    Positions = new Point3DCollection(){
                        new Point3D(-Ani.DistanceToLeftWall/1000d, Ani.CeilingHeight/1000d, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, Ani.CeilingHeight/1000d, (Ani.TotalDepth - Ani.DistanceToBackWall)/1000d ),
                        new Point3D(-Ani.DistanceToLeftWall/1000d, Ani.CeilingHeight/1000d, -Ani.DistanceToBackWall/1000d ),
                        new Point3D(Ani.DistanceToRightWall/1000d, Ani.CeilingHeight/1000d, -Ani.DistanceToBackWall/1000d )
                    },
                    TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                    TextureCoordinates = ThreeDCube.CubeFaceTextures()
                };
                // The ceiling is tiled the same way as the floor, using the ceiling tile sizes.
                model5.Material = new DiffuseMaterial(new ImageBrush {
                    ImageSource = Ani.Ceiling,
                    ViewportUnits = BrushMappingMode.Absolute,
                    TileMode = TileMode.Tile,
                    Viewport = new System.Windows.Rect(0, 0, Ani.CeilingTileWidth / (double)(Ani.DistanceToRightWall + Ani.DistanceToLeftWall), Ani.CeilingTileHeight / (double)Ani.TotalDepth)
                });
                modelGroup.Children.Add(model5);

                environment.Model = modelGroup;
                // The room surfaces become a single child, added before any facade or block model.
                ContainerUIElement3D_Animation.Children.Add(environment);

                // Facades are keyed by MaxZ2 and blocks by encapsulate.Z2, then sorted ascending,
                // so models are added in that depth order. OrderBy is stable, so facades come
                // before blocks on equal keys.
                var allmodels = Ani.Facades.Select(fc => new Tuple<long, object>(fc.MaxZ2, fc)).ToList();
                allmodels.AddRange(Ani.Blocks.Select(ps => new Tuple<long, object>(ps.encapsulate.Z2, ps)));
                foreach (var mdl in allmodels.OrderBy(tpl => tpl.Item1).ToList()) {
                    if (mdl.Item2 is FacadeObj) {
                        var array = (mdl.Item2 as FacadeObj).Facades.Select(tpl => tpl.Item2).ToList();
                        foreach(var fc in array) {
                            // Faces are built only when none are cached on the object, so later
                            // rebuilds reuse the stored faces.
                            if (fc.threeDFaces.Count == 0) {
                                fc.threeDFaces.Add(ThreeDCube.CubeFaces(fc));
                            }
                            foreach (var faces in fc.threeDFaces) {
                                var model = Ani.Doc.App.MakeModelFromFaces(faces);
                                ContainerUIElement3D_Animation.Children.Add(model);
                            }
                        }
                    } else if (mdl.Item2 is PointOfSaleObj) {
                        var ps = (PointOfSaleObj)mdl.Item2;
                        if (ps.threeDFaces.Count == 0) {
                            ps.threeDFaces.Add(ThreeDCube.CubeFaces(ps));
                        }
                        foreach (var faces in ps.threeDFaces) {
                            var model = Ani.Doc.App.MakeModelFromFaces(faces);
                            ContainerUIElement3D_Animation.Children.Add(model);
                        }
                    }
                }
                // This count covers the environment plus every static model. FrameActions adds it
                // to insert indices so frame models land after the static ones; e.g. 1 + 40 models
                // gives 41, and index 3 is inserted at 44.
                environmentModels = ContainerUIElement3D_Animation.Children.Count;
            }
            catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Works out how many floor tiles fit across and along the room, with at least one each
        /// way. It then returns the floor image repeated that many times.
        /// </summary>
        private BitmapSource TotalFloor() {
            int widthRepeat = Convert.ToInt32((Ani.DistanceToRightWall + Ani.DistanceToLeftWall) / Ani.FloorTileWidth);
            int heightRepeat = Convert.ToInt32(Ani.TotalDepth / Ani.FloorTileHeight);
            if (widthRepeat < 1) widthRepeat = 1;
            if (heightRepeat < 1) heightRepeat = 1;
            long totalWidth = Ani.Floor.PixelWidth;
            long totalHeight = Ani.Floor.PixelHeight;
            // Counts the bytes of the tiled result at 4 bytes per pixel, in long arithmetic so the
            // product cannot wrap. For example, a 2000×2000 image at 10×10 repeats is 1.6e9 bytes,
            // which stays under Int32.MaxValue, but 20×10 repeats is 3.2e9 bytes.
            long total = totalWidth * totalHeight * 4 * widthRepeat * heightRepeat;
            if (total > Int32.MaxValue) {
                double dTotal = Convert.ToDouble(total);
                double dInt32Max = 0.9 * Int32.MaxValue;
                // For the 3.2e9-byte example, the scale is 0.9 × 2147483647 / 3.2e9 ≈ 0.604, and
                // the image is scaled down by that factor before it is repeated.
                double scale = dInt32Max / dTotal;
                BitmapSource base1 = ImageManipulation.ScaleDown(Ani.Floor, scale);
                return ImageManipulation.RepeatBitmapSource(base1, widthRepeat, heightRepeat);
            } else {
                return ImageManipulation.RepeatBitmapSource(Ani.Floor, widthRepeat, heightRepeat);
            }
        }

        /// <summary>
        /// Ceiling counterpart of TotalFloor, using the ceiling tile sizes and image.
        /// </summary>
        private BitmapSource TotalCeiling() {
            int widthRepeat = Convert.ToInt32((Ani.DistanceToRightWall + Ani.DistanceToLeftWall) / Ani.CeilingTileWidth);
            int heightRepeat = Convert.ToInt32(Ani.TotalDepth / Ani.CeilingTileHeight);
            if (widthRepeat < 1) widthRepeat = 1;
            if (heightRepeat < 1) heightRepeat = 1;
            long totalWidth = Ani.Ceiling.PixelWidth;
            long totalHeight = Ani.Ceiling.PixelHeight;
            long total = totalWidth * totalHeight * 4 * widthRepeat * heightRepeat;
            if (total > Int32.MaxValue) {
                double dTotal = Convert.ToDouble(total);
                double dInt32Max = 0.9 * Int32.MaxValue;
                double scale = dInt32Max / dTotal;
                BitmapSource base1 = ImageManipulation.ScaleDown(Ani.Ceiling, scale);
                return ImageManipulation.RepeatBitmapSource(base1, widthRepeat, heightRepeat);
            } else {
                return ImageManipulation.RepeatBitmapSource(Ani.Ceiling, widthRepeat, heightRepeat);
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (sender is TabControl) {
                    // Selecting the animation tab rebuilds everything through SetStart. Selecting
                    // any other tab stops a running storyboard and sets cancelExport.
                    if ((sender as TabControl).SelectedItem == TabItem_Animation) {
                        SetStart();
                    } else {
                        if (storyboard != null) {
                            if (storyboard.GetCurrentState() != System.Windows.Media.Animation.ClockState.Stopped) {
                                storyboard.Stop();
                            }
                        }
                        cancelExport = true;
                    }
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void SetStart () {
            // A value of -1 makes the first FrameActions(0) call process frame 0's entries.
            prevFrame = -1;
            // The settings string is read before Compile but stored only after Compile returns, so
            // if Compile throws, the previous value is kept.
            var compileSettingsString = Ani.SettingsString();
            Ani.Compile();
            lastCompileSettingsString = compileSettingsString;
            ContainerUIElement3D_Animation.Children.Clear();
            // The TextBlocks are copied to a list first, because removing items while enumerating
            // Children directly would invalidate the enumerator.
            foreach (var tb in Grid_Animation.Children.OfType<TextBlock>().ToList()) {
                if (Grid_Animation.Children.Contains(tb)) {
                    Grid_Animation.Children.Remove(tb);
                }
            }
            // These lists are cleared before AddEnvironment so that stale entries from an earlier
            // run cannot replay against the rebuilt scene.
            framesAdditions.Clear();
            framesRemovals.Clear();
            frameExistingModels.Clear();
            AddEnvironment();
            FrameNo = 0;
            NotifyPropertyChanged("FrameNo");
            NotifyPropertyChanged("ProgressBarMax");
            if (Ani.Frames.Count > 0) {
                CameraPosition = Ani.Frames[0].cameraPosition;
                CameraLook = Ani.Frames[0].cameraLook;
                FieldOfView = Ani.Frames[0].fieldOfView;
                for (int i = 0; i < Ani.Frames.Count; i++) {
                    // AddRange enumerates the Select right away, so each lambda sees the current
                    // i. Every entry is tagged with its frame number, and insert entries also
                    // carry the frame's requested index.
                    framesAdditions.AddRange(Ani.Frames[i].toInsert.Select(fio => new Tuple<int, Tuple<int,ThreeDModelObj>>(i, new Tuple<int, ThreeDModelObj>(fio.index,fio.threeDModel))));
                    framesRemovals.AddRange(Ani.Frames[i].toRemove.Select(mdl => new Tuple<int, ThreeDModelObj>(i,mdl)));
                }
                FrameActions(0);
            }
        }

        /// <summary>
        /// Does nothing when frameNo is past the last frame, and leaves prevFrame unchanged in that
        /// case. Going backwards, with frameNo at or below prevFrame, only updates the camera;
        /// models already added stay.
        /// </summary>
        public void FrameActions(int frameNo) {
            if (Ani.Frames.Count > frameNo) {
                CameraPosition = Ani.Frames[frameNo].cameraPosition;
                CameraLook = Ani.Frames[frameNo].cameraLook;
                FieldOfView = Ani.Frames[frameNo].fieldOfView;
                // Only entries for frames after the last one processed and up to frameNo run, so
                // skipping forward plays every skipped frame's removals and additions once.
                // Frame by frame, removals run before additions, so a model removed and re-added
                // in the same frame ends up present.
                for (int f = prevFrame + 1; f <= frameNo; f++) {
                // The entries are copied with ToList, so removing from framesRemovals inside
                // ForEach is allowed. An entry is dropped only if its model was actually in the
                // container; otherwise it stays in the list.
                framesRemovals.Where(tpl => tpl.Item1 == f).ToList().ForEach(tpl => {
                    if (ContainerUIElement3D_Animation.Children.Contains(tpl.Item2.ui3D)) {
                        ContainerUIElement3D_Animation.Children.Remove(tpl.Item2.ui3D);
                        if (frameExistingModels.Contains(tpl.Item2)) {
                            frameExistingModels.Remove(tpl.Item2);
                        }
                        framesRemovals.Remove(tpl);
                    }
                });
                framesAdditions.Where(tpl => tpl.Item1 == f).ToList().ForEach(tpl => {
                    // A negative index appends the model. An index past the end of the children
                    // also appends, and any other index inserts at index + environmentModels. For
                    // example, with 41 static models and 45 children, index 3 inserts at 44, while
                    // index 5 (46 > 45) appends.
                    if (tpl.Item2.Item1 < 0) {
                        if (!ContainerUIElement3D_Animation.Children.Contains(tpl.Item2.Item2.ui3D)) {
                            ContainerUIElement3D_Animation.Children.Add(tpl.Item2.Item2.ui3D);
                            if (!frameExistingModels.Contains(tpl.Item2.Item2)) {
                                frameExistingModels.Add(tpl.Item2.Item2);
                            }
                        }
                    } else if (tpl.Item2.Item1 + environmentModels > ContainerUIElement3D_Animation.Children.Count) {
                        if (!ContainerUIElement3D_Animation.Children.Contains(tpl.Item2.Item2.ui3D)) {
                            ContainerUIElement3D_Animation.Children.Add(tpl.Item2.Item2.ui3D);
                            if (!frameExistingModels.Contains(tpl.Item2.Item2)) {
                                frameExistingModels.Add(tpl.Item2.Item2);
                            }
                        }
                    } else {
                        if (!ContainerUIElement3D_Animation.Children.Contains(tpl.Item2.Item2.ui3D)) {
                            ContainerUIElement3D_Animation.Children.Insert(tpl.Item2.Item1 + environmentModels, tpl.Item2.Item2.ui3D);
                            if (!frameExistingModels.Contains(tpl.Item2.Item2)) {
                                frameExistingModels.Add(tpl.Item2.Item2);
                            }
                        }
                    }
                    // Runs for every processed addition entry, whether or not the model was newly
                    // added. It appends transforms to whatever transforms the model already holds.
                    PlanogramRotations(tpl.Item2.Item2);
                    if (Ani.Frames[tpl.Item1].highlightOn) {
                        if (tpl.Item2.Item2.objectOf.typeIndex == PhysicalObj.TypeIndexPosition) {
                            // The latest-starting CustomHighlight action that ended at or before
                            // this frame and has a reference is the one applied.
                            var hls = Ani.Actions.Where(a => a.Action == "CustomHighlight" && a.startFrame + a.durationFrames <= tpl.Item1 && !String.IsNullOrEmpty(a.objectReference)).OrderBy(a => a.startFrame).ToList();
                            if (hls.Count > 0) {
                                // The reference is split on ':' and then <pipe> and <colon> are
                                // unescaped. Items 0 and 1 are dropped, item 2 names a heading,
                                // and the rest are value/colour pairs. For example,
                                // "T:G:H:A:Red:B:Blue" leaves [A, Red, B, Blue] once H is found
                                // and removed.
                                var L = hls.Last().objectReference.Split(":").Select(s => s.Replace("<pipe>", "|").Replace("<colon>", ":")).ToList();
                                if (L.Count > 4) {
                                    L.RemoveAt(1); //GUID
                                    L.RemoveAt(0); //Title
                                    var hdgIndx = Ani.Doc.ClassificationHeadings.IndexOf(L[0]);
                                    if (hdgIndx > -1) {
                                        L.RemoveAt(0);
                                        var product = (tpl.Item2.Item2.objectOf as PositionObj).Product;
                                        int clssfctIndx = L.IndexOf(product.Classifications[hdgIndx]);
                                        // Only an even index is a value rather than a colour. In
                                        // the example, a product classified B matches at index 2
                                        // and takes colour Blue.
                                        if (clssfctIndx > -1 && clssfctIndx % 2 == 0) {
                                            try {
                                                var clr = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(L[clssfctIndx + 1]);
                                                // Inserting at the front makes the highlight run
                                                // before the frame's other changes in the loop
                                                // below. An unparseable colour is swallowed, so no
                                                // change is added.
                                                Ani.Frames[tpl.Item1].toChange.Insert(0, new Model3DChangeObj { change = "Highlight", indx = hdgIndx, reference = L[clssfctIndx], colour = clr, d1 = 1 });
                                            }
                                            catch { }
                                        } else {
                                            // At most one NoHighlight entry is added per frame.
                                            // Its reference joins the remaining values and colours
                                            // with '|', escaping any '|' as <pipe>.
                                            if (!Ani.Frames[tpl.Item1].toChange.Any(ch => ch.change == "NoHighlight")) {
                                                Ani.Frames[tpl.Item1].toChange.Insert(0, new Model3DChangeObj { change = "NoHighlight", indx = hdgIndx, reference = String.Join("|", L.Select(s => s.Replace("|", "<pipe>"))), d1 = 1 });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The entry is removed even if its model was already present, so a later call
                    // never replays it.
                    framesAdditions.Remove(tpl);
                });
                }
                // Each frame's changes run only after all removals and additions up to frameNo, so
                // they see every model those frames bring in.
                for (int i = prevFrame + 1; i <= frameNo; i++) {
                    Ani.Frames[i].toChange.ForEach(obj => {
                        Process3DChange(obj);
                    });
                }
                prevFrame = frameNo;
            }

        }

        /// <summary>
        /// Each rotation entry holds: [0] an x position, [2] an angle divided by 100 to give
        /// degrees about the vertical axis, and [3] and [4] x and z offsets divided by 1000.
        /// Nothing happens unless the object's MidX (its Fitting's MidX for positions) is right of
        /// the smallest rotation x.
        /// </summary>
        private void PlanogramRotations(ThreeDModelObj threeDModel) {
            if (threeDModel.objectOf.Planogram.Rotations.Count > 0) {
                long xMin = threeDModel.objectOf.Planogram.Rotations.Min(r => r[0]);
                if (threeDModel.objectOf.typeIndex != PhysicalObj.TypeIndexPosition && threeDModel.objectOf.MidX > xMin || threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexPosition && (threeDModel.objectOf as PositionObj).Fitting.MidX > xMin) {
                    double angle = 0;
                    double total = 0;
                    Point3D origin = new Point3D(0, 0, 0);
                    foreach (var rot in threeDModel.objectOf.Planogram.Rotations) {
                        // Entries with zero angle and zero offsets are skipped entirely and do not
                        // move origin or total. Even so, the next entry still reads the skipped
                        // entry's x and offsets as its predecessor.
                        if (rot[2] != 0 || rot[3] != 0 || rot[4] != 0) {
                            Vector3D axis = new Vector3D(0, 1, 0);
                            int indx = threeDModel.objectOf.Planogram.Rotations.IndexOf(rot);
                                angle = rot[2] / 100d;
                                // Each pivot is the previous pivot advanced along the direction
                                // rotated by the accumulated angle, plus the previous offsets. For
                                // example, [1000,_,9000,0,0] then [3000,_,-4500,0,0] gives a 90°
                                // pivot at (1,0,0), then a -45° pivot at (1 + cos90·2, 0, 0 -
                                // sin90·2) = (1,0,-2).
                                if (indx == 0) {
                                    origin = new Point3D((double)rot[0] / (double)1000, 0, 0);
                                } else {
                                    var prevXPos = threeDModel.objectOf.Planogram.Rotations[indx - 1][0];
                                    var x = rot[0] - prevXPos;
                                    var cx = threeDModel.objectOf.Planogram.Rotations[indx - 1][3];
                                    var cz = threeDModel.objectOf.Planogram.Rotations[indx - 1][4];
                                    origin = new Point3D(origin.X + Math.Cos(Math.PI * total / 180) * x / (double)1000 + cx/ (double)1000,0, origin.Z - Math.Sin(Math.PI * total / 180) * x / (double)1000 + cz/(double)1000);
                                }
                                total += angle;
                            // Transforms are applied only for rotations whose x lies left of the
                            // object's midpoint, so pieces past a bend follow it while earlier
                            // ones stay put.
                            if (threeDModel.objectOf.typeIndex != PhysicalObj.TypeIndexPosition && threeDModel.objectOf.MidX > rot[0] || threeDModel.objectOf.typeIndex == PhysicalObj.TypeIndexPosition && (threeDModel.objectOf as PositionObj).Fitting.MidX > rot[0]) {
                                var model3DGroup = threeDModel.ui3D.Model as Model3DGroup;
                                if (model3DGroup != null) {
                                    Transform3DGroup transformGroup;
                                    // An existing Transform3DGroup is reused. A missing transform,
                                    // or one that is not a group, is replaced by a new empty
                                    // group.
                                    if (model3DGroup.Transform != null && model3DGroup.Transform is Transform3DGroup) {
                                        transformGroup = model3DGroup.Transform as Transform3DGroup;
                                    } else {
                                        transformGroup = new Transform3DGroup();
                                        model3DGroup.Transform = transformGroup;
                                    }
                                    if (transformGroup != null) {
                                        // The rotation is appended before the offset, and a
                                        // Transform3DGroup applies its children in order, so the
                                        // offset is applied after the turn.
                                        if (rot[2] != 0) {
                                            var rt = new RotateTransform3D(new AxisAngleRotation3D(axis, angle), origin);
                                            transformGroup.Children.Add(rt);
                                        }
                                        if (rot[3] != 0 || rot[4] != 0) {
                                            var tp = new TranslateTransform3D { OffsetX = (double)rot[3] / (double)1000, OffsetZ = (double)rot[4] / (double)1000 };
                                            transformGroup.Children.Add(tp);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
