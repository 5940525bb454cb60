using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// The animation editor and player for one AnimationObj: its settings, room, facades, blocks,
    /// movements and actions on the first tabs, and the compiled animation on the animation tab.
    /// </summary>
    public partial class SpannerAnimation : Window, INotifyPropertyChanged
    {
        public AnimationObj Ani { get; }

        private Storyboard storyboard;
        private int prevFrame = -1;
        private int environmentModels;
        private bool cancelExport;
        private bool inFrameChange;
        private string lastCompileSettingsString;
        private readonly List<Tuple<int, Tuple<int, ThreeDModelObj>>> framesAdditions = new List<Tuple<int, Tuple<int, ThreeDModelObj>>>();
        private readonly List<Tuple<int, ThreeDModelObj>> framesRemovals = new List<Tuple<int, ThreeDModelObj>>();

        private Point3D cameraPosition;
        private Vector3D cameraLook = new Vector3D(0, 0, -1);
        private double fieldOfView = 60;

        public SpannerAnimation(AnimationObj animation)
        {
            Ani = animation;
            frameExistingModels = new List<ThreeDModelObj>();
            InitializeComponent();
        }

        /// <summary>The camera of the frame shown.</summary>
        public Point3D CameraPosition { get => cameraPosition; set { cameraPosition = value; NotifyPropertyChanged(); } }
        public Vector3D CameraLook { get => cameraLook; set { cameraLook = value; NotifyPropertyChanged(); } }
        public double FieldOfView { get => fieldOfView; set { fieldOfView = value; NotifyPropertyChanged(); } }

        /// <summary>The last frame's number, the end of the frame slider.</summary>
        public int ProgressBarMax => Math.Max(0, Ani.Frames.Count - 1);

        /// <summary>
        /// Shows the frame that FrameNo is set to (by the slider or the playing storyboard). Frames
        /// only play forward, so a frame before the one shown rebuilds the scene from frame 0 first.
        /// </summary>
        private static void OnFrameNoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SpannerAnimation window && window.Ani != null && !window.inFrameChange)
            {
                int frameNo = (int)e.NewValue;
                window.inFrameChange = true;
                try
                {
                    if (frameNo < window.prevFrame || window.lastCompileSettingsString != window.Ani.SettingsString())
                    {
                        window.SetStart();
                    }
                    window.FrameActions(frameNo);
                }
                catch (Exception ex)
                {
                    MainWindow.SharedApp.ProcessError(ex);
                }
                finally
                {
                    window.inFrameChange = false;
                }
                if (window.FrameNo != frameNo)
                {
                    window.FrameNo = frameNo;
                }
            }
        }

        /// <summary>
        /// Draws every frame of the animation, as shown on the animation tab, to frame000000.png,
        /// frame000001.png ... in the animation's export folder (asked for when it has none), after
        /// clearing the frames of an earlier export there; the video window joins these files.
        /// Leaving the animation tab stops the export.
        /// </summary>
        private async void Button_ExportFrames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(Ani.ExportPath) || !Directory.Exists(Ani.ExportPath))
                {
                    Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog { Title = SpannerLanguage.Export + " " + SpannerLanguage.Animation };
                    if (dialog.ShowDialog() != true) return;
                    Ani.ExportPath = dialog.FolderName;
                }
                foreach (string old in Directory.GetFiles(Ani.ExportPath, "frame??????.png"))
                {
                    File.Delete(old);
                }
                if (storyboard != null && storyboard.GetCurrentState() != ClockState.Stopped) storyboard.Stop();
                SetStart();
                cancelExport = false;
                int width = Math.Max(1, (int)Grid_Animation.ActualWidth), height = Math.Max(1, (int)Grid_Animation.ActualHeight);
                for (int i = 0; i < Ani.Frames.Count && !cancelExport; i++)
                {
                    FrameNo = i;
                    // The camera bindings and layout catch up before the frame is drawn.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(Grid_Animation);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream stream = File.Create(Path.Combine(Ani.ExportPath, "frame" + i.ToString("D6") + ".png")))
                    {
                        encoder.Save(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>Brings the 3D view's layout up to date before frames are played into it.</summary>
        private void RenderViewport3D()
        {
            Grid_Animation.UpdateLayout();
        }
    }
}
