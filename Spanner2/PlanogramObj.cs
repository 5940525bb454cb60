using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace Spanner2
{
    /// <summary>
    /// Provides the objects that reference the posititions of bays and fittings
    /// i.e. the model.
    /// </summary>
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// The maximum descriptive Width of the planogram;
        /// as used for file names e.g. "10 feet 0 inches"
        /// </summary>
        public string PlanogramWidthDescription
        {
            // The width is the sum of all bay widths, converted to a physical measurement text.
            get { return doc.App.SpannerMeasurementToPhysicalMeasurement(Bays.Sum(b => b.Width)); }
        }

        /// <summary>
        /// For displaying information in the status bar.
        /// </summary>
        public string SelectionDescription
        {
            get
            {
                // With nothing selected, the status bar text is empty.
                if (SelectedObjects.Count == 0)
                    return string.Empty;
                // The kind of the first selected object decides the summary. OfType then skips any
                // selected objects of another kind.
                switch (SelectedObjects[0].typeIndex)
                {
                    case PhysicalObj.TypeIndexBay:
                        // Bays
                        var bayData = SelectedObjects
                            .OfType<BayObj>()
                            .Select(b => new
                            {
                                x = b.EnclosedFittings(),
                                c = b.Planogram.Fittings
                                    .SelectMany(ft => ft.Positions)
                                    .Where(psn => psn.MidX >= b.X && psn.MidX < b.X2 ||
                                                  b.BayIndex == 0 && psn.MidX < 0 ||
                                                  b.BayIndex == b.Planogram.BaysCount - 1 && psn.MidX >= b.X2)
                                    .ToList()
                            })
                            .ToList();
                        // The singular word is used only for a total of exactly 1; 0 takes the
                        // plural.
                        return bayData.Count + " " + (bayData.Count == 1 ? SpannerLanguage.Bay : SpannerLanguage.Bays) + ", " +
                            bayData.Sum(fn => fn.x.Count) + " " + (bayData.Sum(fn => fn.x.Count) == 1 ? SpannerLanguage.Fitting : SpannerLanguage.Fittings) + ", " +
                            bayData.Sum(fn => fn.c.Count) + " " + (bayData.Sum(fn => fn.c.Count) == 1 ? SpannerLanguage.Position : SpannerLanguage.Positions) + "\r\n" +
                            bayData.Sum(fn => fn.c.Sum(psn => psn.LinearFacings)) + " " + (bayData.Sum(fn => fn.c.Sum(psn => psn.LinearFacings)) == 1 ? SpannerLanguage.Facing : SpannerLanguage.Facings) + ", " +
                            doc.App.SpannerMeasurementToPhysicalMeasurement(bayData.Sum(fn => fn.c.Sum(psn => psn.Width))) + " " + SpannerLanguage.Used + ", " +
                            doc.App.SpannerMeasurementToPhysicalMeasurement(bayData.Sum(fn => fn.x.Sum(f2 => f2.AvailableSpace))) + " " + SpannerLanguage.Available;
                    case PhysicalObj.TypeIndexFitting:
                        // Fittings
                        var ftngData = SelectedObjects
                            .OfType<FittingObj>()
                            .Select(ft => new
                            {
                                a = ft.Positions.Count,
                                b = ft.Positions.Sum(psn => psn.LinearFacings),
                                c = ft.Positions.Sum(psn => psn.Width),
                                d = ft.AvailableSpace
                            })
                            .ToList();
                        return ftngData.Count + " " + (ftngData.Count == 1 ? SpannerLanguage.Fitting : SpannerLanguage.Fittings) + ", " +
                            ftngData.Sum(fn => fn.a) + " " + (ftngData.Sum(fn => fn.a) == 1 ? SpannerLanguage.Position : SpannerLanguage.Positions) + ", " +
                            ftngData.Sum(fn => fn.b) + " " + (ftngData.Sum(fn => fn.b) == 1 ? SpannerLanguage.Facing : SpannerLanguage.Facings) + "\r\n" +
                            doc.App.SpannerMeasurementToPhysicalMeasurement(ftngData.Sum(fn => fn.c)) + " " + SpannerLanguage.Used + ", " +
                            doc.App.SpannerMeasurementToPhysicalMeasurement(ftngData.Sum(fn => fn.d)) + " " + SpannerLanguage.Available;
                    case PhysicalObj.TypeIndexPosition:
                        // Positions
                        var posnData = SelectedObjects
                            .OfType<PositionObj>()
                            .Select(psn => new
                            {
                                f = psn.LinearFacings,
                                s = psn.Width,
                                c = psn.CapVerticalFacings,
                                sc = psn.SideCapLinearFacings
                            })
                            .ToList();
                        return posnData.Count + " " + (posnData.Count == 1 ? SpannerLanguage.Position : SpannerLanguage.Positions) + ", " +
                            posnData.Sum(fn => fn.f) + " " + (posnData.Sum(fn => fn.f) == 1 ? SpannerLanguage.Facing : SpannerLanguage.Facings) + "\r\n" +
                            (posnData.Sum(fn => fn.c) > 0 ? posnData.Sum(fn => fn.c) + " " + (posnData.Sum(fn => fn.c) == 1 ? SpannerLanguage.Cap : SpannerLanguage.Caps) + ", " : string.Empty) +
                            (posnData.Sum(fn => fn.sc) > 0 ? posnData.Sum(fn => fn.sc) + " " + SpannerLanguage.Side + " " + (posnData.Sum(fn => fn.sc) == 1 ? SpannerLanguage.Cap : SpannerLanguage.Caps) + ", " : string.Empty) +
                            doc.App.SpannerMeasurementToPhysicalMeasurement(posnData.Sum(fn => fn.s));
                    // An unknown kind gives an empty text.
                    default:
                        return string.Empty;
                }
            }
        }
        /// <summary>
        /// Rotations of position cap type 1 in this planogram and whether portrait
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<long>>
            Rotations { get; set; }
        /// <summary>
        /// This may not be used if Rotations is properly maintained.
        /// </summary>
        public string RotationsStrings
        {
            get
            {
                // The format puts one list per '.'-separated group, with values separated by ':',
                // for example "1:0.3:1". Invariant culture keeps the text the same in every
                // locale.
                return string.Join(".", Rotations.Select(rtn => string.Join(":", rtn.Select(rt => rt.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            }
            set
            {
                // Assigning the text replaces all rotations. The collection is created on first
                // use.
                if (Rotations == null)
                {
                    Rotations = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<long>>();
                }
                else
                {
                    Rotations.Clear();
                }
                // A null or empty text leaves Rotations empty.
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (string st in value.Split('.'))
                    {
                        var longs = new System.Collections.Generic.List<long>();
                        foreach (string ss in st.Split(':'))
                        {
                            // Items that fail to parse are dropped silently, so a group may come
                            // out shorter or empty.
                            if (long.TryParse(ss, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var orientation))
                                longs.Add(orientation);
                        }
                        // An empty group, as in "1:0..2", still adds an empty list, which keeps
                        // the group count.
                        Rotations.Add(longs);
                    }
                }
            }
        }
        /// <summary>
        /// ViewPoints previously added to this planogram when doing a 3-d rotation.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<long>>
            ViewPoints
        { get; set; }
        public string ViewPointsStrings
        {
            get
            {
                // The same '.' and ':' format as RotationsStrings.
                return string.Join(".", ViewPoints.Select(vp => string.Join(":", vp.Select(lng => lng.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            }
            set
            {
                if (ViewPoints == null)
                {
                    ViewPoints = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<long>>();
                }
                else
                {
                    ViewPoints.Clear();
                }
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (var st in value.Split('.'))
                    {
                        // Unlike Rotations, empty groups here are skipped rather than stored as
                        // empty lists.
                        if (st.Length > 0)
                        {
                            var longs = new System.Collections.Generic.List<long>();
                            foreach (string ss in st.Split(':'))
                            {
                                if (long.TryParse(ss, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var val))
                                {
                                    longs.Add(val);
                                }
                            }
                            ViewPoints.Add(longs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reset all positions in this planogram to their default order and position.
        /// </summary>
        public void ReMerch()
        {
            doc.App.ReMerchandiseMany(Fittings);
            // Only the selected planogram's models are shown in the shared 3-D container, so stray
            // models are removed only in that case.
            if (doc.SelectedPlanogram == this)
            {
                RemoveOrphanedModels();
            }
        }
        public void RemoveOrphanedModels(System.Collections.Generic.IEnumerable<ThreeDModelObj> expectedModels)
        {
            var children = doc.App.Main.ContainerUIElement3D_Planogram.Children.OfType<ModelUIElement3D>();
            // Each 3-D child is matched by reference to the ui3D of an expected model. Children
            // with no match are removed.
            children
                .GroupJoin(expectedModels, ui => ui, mdl => mdl.ui3D, (ui, mdl) => new
                {
                    ui,
                    wanted = mdl.Count() > 0
                })
                .Where(fn => !fn.wanted)
                .ToList()
                .ForEach(fn => doc.App.Main.ContainerUIElement3D_Planogram.Children.Remove(fn.ui));
        }
        /// <summary>
        /// Remove from the GUI any 3d models in this planogram.
        /// </summary>
        public void RemoveOrphanedModels()
        {
            RemoveOrphanedModels(PlanogramPhysicalObjects().SelectMany(obj => obj.threeDModels));
        }

        /// <summary>
        /// Set Left64, Right64, Bottom64, Top64 so they bound the fittings in the
        /// object model.
        /// </summary>
        public void ReSize()
        {
            // Each bound is recomputed from the current fittings. Call this after layout changes,
            // before fitting the view.
            Left64 = GetLeftmost();
            Right64 = GetRightmost();
            Bottom64 = GetBottommost();
            Top64 = GetTopmost();
            Front64 = GetFrontMost();
        }
        /// <summary>
        /// Set LookX, LookY, LookZ to face object model origin from this viewpoint.
        /// </summary>
        public void LookToMidPoint3D()
        {
            // Aim only once a viewpoint has been set up. A zero ViewPointY or viewPointZ leaves
            // LookX, LookY and LookZ unchanged.
            if (ViewPointY != 0 && viewPointZ != 0)
            {
                // The target is the middle of the bays (last bay's X2 and tallest bay) or, with no
                // bays, the middle of the planogram bounds. The offsets run from the camera to
                // that target.
                double lx = ((Bays.Count > 0 ? Bays.Last().X2 : width64 - left64) / 2 - viewPointX);
                double ly = ((Bays.Count > 0 ? Bays.Max(fn => fn.Height) : height64 - bottom64) / 2 - viewPointY);
                double lz = front64 / 2 - viewPointZ;
                // Scale so the largest component of the look direction has magnitude 1. For
                // example, lx=200, ly=-50 and lz=-400 give vmax=1/400 and a look of (0.5, -0.125,
                // -1).
                double
                    vmax = 1 / Math.Max(Math.Max(Math.Abs(lx), Math.Abs(ly)), Math.Abs(lz));
                // If the camera already sits on the target, all offsets are 0 and vmax is
                // infinite. The old look direction is then kept rather than set to NaN or
                // infinity.
                if (double.IsFinite(vmax))
                {
                    LookX = vmax * lx;
                    LookY = vmax * ly;
                    LookZ = vmax * lz;
                }
            }
        }

        /// <summary>
        /// Set ZoomCoefficient from window height, width.
        /// ZoomCoefficient is the log (base 10) of the coefficient
        /// which viewing programs should multiply a Facade by
        /// to fit the whole merchandise structure in the screen.
        /// </summary>
        /// <param name="h">The screen height in pixels.</param>
        /// <param name="w">Screen width in pixels.</param>
        public void FitInScreen(double h, double w, string fitKind)
        {
            // A zero-sized plan or window would divide by zero, so nothing is changed in that
            // case.
            if (PlanWidth > 0 && PlanHeight > 0 && h > 0 && w > 0)
            {
                // the factor 0.96 ensures a slight vertical and a slight horizontal margin
                // between the planogram layout in the window and the window's edges:
                const double requiredFraction = 0.96;
                double areaWidthsRatio = w / PlanWidth;
                double areaHeightsRatio = h / PlanHeight;
                double zoomFactor = fitKind switch
                {
                    "Height" => requiredFraction * areaHeightsRatio,
                    "Width" => requiredFraction * areaWidthsRatio,
                    _ => requiredFraction * Math.Min(areaHeightsRatio, areaWidthsRatio)
                };
                // Only factors from 0.001 to 1 are used, so their log10 lies between -3 and 0. A
                // plan that is already smaller than the window (factor above 1) leaves
                // ZoomCoefficient unchanged.
                if (zoomFactor >= 0.001 && zoomFactor <= 1)
                {
                    // ZoomCoefficient holds log10 of the factor in millionths. For example, h=600,
                    // w=800, PlanHeight=2000 and PlanWidth=1000 give 0.96*min(0.3, 0.8)=0.288. Its
                    // log10 is about -0.5406, so the value is about -540608.
                    zoomFactor = Math.Log10(zoomFactor);
                    zoomFactor *= 1000000;
                    int zoomInt = Convert.ToInt32(zoomFactor);
                    // These clamps keep the stored value within -3000000 to 0, which matches the
                    // accepted range of the factor.
                    if (zoomInt < -3000000)
                    {
                        zoomInt = -3000000;
                    }
                    if (zoomInt > 0)
                    {
                        zoomInt = 0;
                    }
                    ZoomCoefficient = zoomInt;
                }
            }
        }
        public void FitInScreen3D(double h, double w, string fitType)
        {
            if (PlanWidth > 0 && PlanHeight > 0 && h > 0 && w > 0)
            {
                // Bays place the camera over their own extent. Without bays, the planogram bounds
                // are used.
                if (Bays.Count > 0)
                {
                    // On first looking in at the plangoram,
                    // put the camera at the middle of the plangoram in plan.
                    ViewPointX = Bays.Last().X2 / 2;
                    // Get up high to see the merchandise well
                    ViewPointY = 2 * Bays.Max(fn => fn.Height) / 3;

                    // The view must cover the farther of the two edges on each side of the camera,
                    // doubled, because the camera is not centred on the bounds.
                    double displayHeight = Math.Max(top64 - viewPointY, viewPointY - bottom64) * 2;
                    double displayWidth = Math.Max(right64 - viewPointX, viewPointX - left64) * 2;

                    if (fitType == "Height")
                    {
                        // With a 90 degree view, seeing a span S needs a distance of about S/2.
                        // The 0.52 adds a little margin. The height span is scaled by w/h to get
                        // the equivalent width.
                        viewPointZ = Convert.ToInt64(0.52 * displayHeight * w / h);
                    }
                    else if (fitType == "Width")
                    {
                        viewPointZ = Convert.ToInt64(0.52 * displayWidth);
                    }
                    else if (displayHeight / displayWidth > h / w)
                    {
                        viewPointZ = Convert.ToInt64(0.52 * displayHeight * w / h);
                    }
                    else
                    {
                        viewPointZ = Convert.ToInt64(0.52 * displayWidth);
                    }
                }
                else
                {
                    // On first looking in at an empty plangoram,
                    // put the camera at the middle of the plangoram in plan.
                    ViewPointX = width64 / 2 + left64 / 2;

                    // Get up high to see the merchandise well
                    ViewPointY = 4 * top64 / 7;
                    if (planHeight / planWidth > h / w)
                    {
                        viewPointZ = Convert.ToInt64(0.55 * width64 * (planHeight / planWidth) / (h / w));
                    }
                    else
                    {
                        viewPointZ = 11 * width64 / 20;
                    }
                }
                // 90 degrees is the default; hold down Shift to change it to 45 degrees:
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    FieldOfView = 45;
                    // front64 is added so the distance is measured from the front of the fittings,
                    // not from the back.
                    ViewPointZ = Convert.ToInt64(viewPointZ / Math.Tan(Math.PI * 45 / 360)) + front64;
                }
                else
                {
                    FieldOfView = 90;
                    ViewPointZ = viewPointZ + front64;
                }
                // The camera moved, so the look direction is recomputed to face the layout again.
                LookToMidPoint3D();
            }
        }
        /// <summary>
        /// Update the the location of viewpoint and lookx, looky, lookz
        /// from parameters.
        /// </summary>
        /// <param name="h">Height in pixels of a display area.</param>
        /// <param name="w">Width in pixels of a display area.</param>
        public void FitSideInScreen3D(double h, double w, string side)
        {
            if (PlanWidth > 0 && PlanHeight > 0 && h > 0 && w > 0)
            {
                // On first looking in at the plangoram,
                // put the camera three quarters of the way up the plangoram;
                ViewPointY = 3 * top64 / 4;
                // 90 degree angular radius:
                FieldOfView = 90;
                ViewPointZ = front64 / 2;
                if (planHeight / (0.00378 * front64) > h / w)
                {
                    viewPointX = Convert.ToInt64(0.55 * height64 / (h / w));
                }
                else
                {
                    viewPointX = 11 * front64 / 20;
                }
                // For the left side the distance is negated, so the camera sits outside the left
                // bound. For the right side it sits beyond right64.
                if (side == "Left")
                {
                    viewPointX *= -1;
                    ViewPointX = viewPointX - left64;
                }
                else
                {
                    ViewPointX = viewPointX + right64;
                }


                // The look direction is recomputed so the side camera faces the layout middle.
                LookToMidPoint3D();
            }
        }
        /// <summary>
        /// Write out the xml code for a -facade file.
        /// A spanner-facade file replaces a Spanner display object
        /// (like a plangoram - or maybe a library object) with
        /// a 3-d view of that object: or with a sequence of these - a "3-d Movie".
        /// That 3-d view has no user interface; can't be edited by the user.
        /// It may still be addressible so that the user's setting a timing and editing
        /// files used for a 3-d movie is "2 and a bit dimensional".
        /// The actual 3-d views would be viewed with html, processed WindowsXAML, or other programs.
        /// </summary>
        public void ExportFacade()
        {
            SaveFileDialog saveFileDialog = new()
            {
                AddExtension = true,
                DefaultExt = "spanner-facade",
                Title = SpannerLanguage.Save + " " + SpannerLanguage.Facade + " " + SpannerLanguage.of + " " + name,
                Filter = "spanner-facade " + SpannerLanguage.Files + " (*.spanner-facade)| *.spanner-facade"
            };
            try
            {
                // ShowDialog returns true only when the user confirms. A cancelled dialog writes
                // nothing.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Exceptions from the dialog or the write are caught here and shown to the
                    // user, so nothing is reported to the caller.
                    Facade().WriteOutFacadeFile(saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, saveFileDialog.Title);
            }
        }
    }

}// end of namespace Spanner2
