/*
 * Shows a planogram as a 3D scene and lets the user move and aim its perspective camera, save and
 * recall viewpoints, edit rotation rows, and copy or save a rendered image. The camera state is
 * held only on the PerspectiveCamera of the first Viewport3D in Grid_Content. The camera
 * properties look that viewport up again on each get or set. The angle properties are derived from
 * the camera position and look direction relative to planogramCenter, which ApplyViewPort computes
 * from the model bounds. The string properties ending in Desc parse and format the numeric ones
 * for bindings, and setters call Notifys so the bound fields refresh together. Viewpoint and
 * rotation edits are logged in planogramChanges as before/after strings and passed to the
 * document's undo list as one entry when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;
using System.Windows.Interop;
using System.ComponentModel;

namespace Spanner2
{
  /// <summary>
  /// Interaction logic for RotationsView.xaml
  /// </summary>
  public partial class RotationsView : Window, INotifyPropertyChanged
  {
    /// <summary>
    /// Midpoint of the model bounds found by ApplyViewPort. It stays at the origin until a viewport
    /// with model groups has been built. The position angles orbit the camera around this point.
    /// </summary>
    Point3D planogramCenter;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a property setter can call this
    /// with no argument.
    /// </summary>
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Public entry point so code outside the window can raise a change event for any named
    /// property.
    /// </summary>
    public void CallPropertyChanged(string propertyName)
    {
      NotifyPropertyChanged(propertyName);
    }
    /// <summary>
    /// Refreshes the degree and measurement text fields and their numeric angle sources in one
    /// pass. Camera setters call this because changing one camera value moves several derived
    /// values.
    /// </summary>
    private void Notifys()
    {
      NotifyPropertyChanged("ViewXDesc");
      NotifyPropertyChanged("ViewYDesc");
      NotifyPropertyChanged("ViewZDesc");

      NotifyPropertyChanged("HorizontalAngle");
      NotifyPropertyChanged("HorizontalAngleDesc");
      NotifyPropertyChanged("HorizontalPositionAngle");
      NotifyPropertyChanged("HorizontalPositionAngleDesc");


      NotifyPropertyChanged("FieldOfView");
      NotifyPropertyChanged("FieldOfViewDesc");
      NotifyPropertyChanged("VerticalPositionAngle");
      NotifyPropertyChanged("VerticalPositionAngleDesc");
    }
    /// <summary>
    /// Text form for binding. A trailing degree sign is stripped before parsing. Text that does not
    /// parse is ignored and raises no change event.
    /// </summary>
    public string HorizontalPositionAngleDesc
    {
      set
      {
        if (double.TryParse(value.Replace("°", string.Empty), out double dbl))
          HorizontalPositionAngle = dbl;
      }
      get
      {
        return HorizontalPositionAngle.ToString("N1") + "°";
      }
    }
    /// <summary>
    /// Bearing of the camera around planogramCenter in the XZ plane, in degrees. 0 is on the +Z
    /// side of the centre and 90 is on the +X side.
    /// </summary>
    public double HorizontalPositionAngle
    {
      set
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            // The horizontal distance to the centre is kept as the orbit radius. Y is not touched,
            // so the camera moves on a level circle.
            double x = perspectiveCamera.Position.X - planogramCenter.X;
            double z = perspectiveCamera.Position.Z - planogramCenter.Z;
            double hyp = Math.Sqrt(x * x + z * z);
            // When the camera sits directly above or below the centre, there is no bearing to
            // keep, so the position is left alone.
            if (hyp > 0)
            {
              // The names are passed explicitly because SetViewPortValue otherwise takes the
              // caller's name, which matches no case in its switch.
              SetViewPortValue(planogramCenter.X + hyp * Math.Sin(Math.PI * value / 180), "ViewX");
              SetViewPortValue(planogramCenter.Z + hyp * Math.Cos(Math.PI * value / 180), "ViewZ");
              // The value is read back from the camera after the move. The look bearing is set to
              // its negative so the camera faces the centre: at position angle 90 (on the +X
              // side), the look becomes -90, which is toward -X.
              if (CheckBox_SynchroniseHorizontalAngle.IsChecked.GetValueOrDefault())
              {
                HorizontalAngle = -HorizontalPositionAngle;
              }
            }
          }
        }
        NotifyPropertyChanged("HorizontalPositionAngle");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            double x = perspectiveCamera.Position.X - planogramCenter.X;
            double z =  perspectiveCamera.Position.Z - planogramCenter.Z;
            double hyp = Math.Sqrt(x * x + z * z);
            if (hyp <= 0)
              return 0;
            // Asin only covers -90 to 90. Behind the centre (z < 0) the angle is mirrored. For
            // example, x = 1, z = -1 gives asin(0.707) = 45°, mirrored to 180 - 45 = 135°. The
            // setter turns 135° back into sin 0.707 and cos -0.707, which is the same point.
            double angle = Math.Asin(x / hyp);
            if (z < 0)
              if (x >= 0) angle = Math.PI - angle; else angle = -Math.PI - angle;
            return 180 * angle / Math.PI;
          }
        }
        return 0;
      }
    }
    /// <summary>
    /// 0 means software-only rendering and 1 means the default mode.
    /// RenderOptions.ProcessRenderMode applies to the whole process, not just this window.
    /// </summary>
    public int SoftwareHardware
    {
      set
      {
        if (value == 0)
        {
          // The mode is written only when it actually changes.
          if (RenderOptions.ProcessRenderMode != RenderMode.SoftwareOnly)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }
        else
        {
          if (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly)
            RenderOptions.ProcessRenderMode = RenderMode.Default;
        }
        NotifyPropertyChanged("SoftwareHardware");
      }
      get
      {
        return (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly) ? 0 : 1;
      }
    }
    public string FieldOfViewDesc
    {
      set
      {
        if (double.TryParse(value.Replace("°", string.Empty), out double dbl))
          FieldOfView = dbl;
      }
      get
      {
        return FieldOfView.ToString("N1") + "°";
      }
    }
    /// <summary>
    /// Camera field of view in degrees, or 0 when there is no viewport.
    /// </summary>
    public double FieldOfView
    {
      set
      {
        // Only values strictly between 0 and 180 reach the camera. Out-of-range input is dropped,
        // but the change events below still fire so bound text shows the real value again.
        if (value > 0 && value < 180)
        {
          Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
          if (vp != null)
          {
            PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
            if (perspectiveCamera != null)
            {
              perspectiveCamera.FieldOfView = value;
            }
          }
        }
        NotifyPropertyChanged("FieldOfView");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return perspectiveCamera.FieldOfView;
          }
        }
        return 0;
      }
    }
    public string VerticalPositionAngleDesc
    {
      set
      {
        if (double.TryParse(value.Replace("°", string.Empty), out double dbl))
          VerticalPositionAngle = dbl;
      }
      get
      {
        return VerticalPositionAngle.ToString("N1") + "°";
      }
    }
    /// <summary>
    /// Elevation of the camera above planogramCenter in degrees, measured along the straight line
    /// from the centre to the camera.
    /// </summary>
    public double VerticalPositionAngle
    {
      set
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            double x = perspectiveCamera.Position.X - planogramCenter.X;
            double y = perspectiveCamera.Position.Y - planogramCenter.Y;
            double z = perspectiveCamera.Position.Z - planogramCenter.Z;
            // The straight-line distance is kept. For example, a camera 10 units in front of the
            // centre set to 30° gets Y = centre + 5, and its horizontal distance becomes 8.66.
            double nhyp = Math.Sqrt(x * x + z * z + y * y);
            double dhyp = nhyp * Math.Sin(Math.PI * value / 180);
            SetViewPortValue(planogramCenter.Y + dhyp, "ViewY");
            double hhyp = nhyp * Math.Cos(Math.PI * value / 180);
            // Scales the horizontal offset to the new horizontal distance, so the bearing around
            // the centre is kept. In the example above, mul = 8.66 / 10 = 0.866.
            double mul = Math.Sqrt(hhyp * hhyp / (x * x + z * z));
            SetViewPortValue(planogramCenter.X + mul * x, "ViewX");
            SetViewPortValue(planogramCenter.Z + mul * z, "ViewZ");
            // The look is tilted down by the same new elevation so the camera keeps facing the
            // centre. VerticalAngle counts downward tilt as positive.
            VerticalAngle = VerticalPositionAngle;
          }
        }
        NotifyPropertyChanged("VerticalPositionAngle");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            double x = perspectiveCamera.Position.X - planogramCenter.X;
            double y = perspectiveCamera.Position.Y - planogramCenter.Y;
            double z = perspectiveCamera.Position.Z - planogramCenter.Z;

            double hyp = Math.Sqrt(x * x + z * z + y * y);
            // Y over the full distance gives the sine of the elevation. The result ranges from -90
            // to 90.
            return 180 * Math.Asin(y / hyp) / Math.PI;
          }
        }
        return 0;
      }
    }
    /// <summary>
    /// The setter's CallerMemberName is "LookX", which SetViewPortValue maps to the look
    /// direction's X component. The same pattern applies to LookY, LookZ, ViewX, ViewY and ViewZ.
    /// All of these return 0 when there is no perspective camera.
    /// </summary>
    public double LookX
    {
      set
      {
        SetViewPortValue(value);
        NotifyPropertyChanged("LookX");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return (perspectiveCamera).LookDirection.X;
          }
        }
        return 0;
      }
    }
    public double LookY
    {
      set
      {
        SetViewPortValue(value);
        NotifyPropertyChanged("LookY");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return (perspectiveCamera).LookDirection.Y;
          }
        }
        return 0;
      }
    }
    public double LookZ
    {
      set
      {
        SetViewPortValue(value);
        NotifyPropertyChanged("LookZ");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return (perspectiveCamera).LookDirection.Z;
          }
        }
        return 0;
      }
    }
    /// <summary>
    /// X coordinate of the camera position in scene units.
    /// </summary>
    public double ViewX
    {
      set
      {
        SetViewPortValue(value);
        NotifyPropertyChanged("ViewX");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return (perspectiveCamera).Position.X;
          }
        }
        return 0;
      }
    }
    /// <summary>
    /// Scene units are stored measurements divided by 1000. The text goes through the application's
    /// measurement conversion, and the result is divided by 1000 before it reaches the camera.
    /// </summary>
    public string ViewXDesc
    {
      set
      {
        ViewX = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(value) / 1000d;
      }
      get
      {
        // Scaled back by 1000 and rounded to a whole number, because the application's measurement
        // conversion takes a long.
        return MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(Convert.ToInt64(ViewX * 1000));
      }
    }
    public double ViewY
    {
      set
      {
        SetViewPortValue(value);
        NotifyPropertyChanged("ViewY");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return (perspectiveCamera).Position.Y;
          }
        }
        return 0;
      }
    }
    public string ViewYDesc
    {
      set
      {
        ViewY = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(value) / 1000d;
      }
      get
      {
        return MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(Convert.ToInt64(ViewY * 1000));
      }
    }
    public double ViewZ
    {
      set
      {
        SetViewPortValue(value);
        NotifyPropertyChanged("ViewZ");
        Notifys();
      }
      get
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            return perspectiveCamera.Position.Z;
          }
        }
        return 0;
      }
    }
    public string ViewZDesc
    {
      set
      {
        ViewZ = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(value) / 1000d;
      }
      get
      {
        return MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(Convert.ToInt64(ViewZ * 1000));
      }
    }
    /// <summary>
    /// Mirror of HorizontalAngle for bindings that need the opposite sign. Its own setter raises
    /// only its own event; HorizontalAngle's setter refreshes the rest.
    /// </summary>
    public double NegativeHorizontalAngle
    {
       set
      {
        HorizontalAngle = -value;
        NotifyPropertyChanged("NegativeHorizontalAngle");
      }
      get
      {
        return -HorizontalAngle;
      }
    }
    public string HorizontalAngleDesc
    {
      set
      {
        if (double.TryParse(value.Replace("°", string.Empty), out double dbl))
          HorizontalAngle = dbl;
      }
      get
      {
        return HorizontalAngle.ToString("N1") + "°";
      }
    }
    /// <summary>
    /// Bearing of the look direction in degrees. 0 looks toward -Z, and positive values turn toward
    /// +X.
    /// </summary>
    public double HorizontalAngle
    {
      set
      {
        double hAngle = Math.PI * value / 180;
        // The horizontal length is captured before either component changes, so LookY and the
        // overall tilt are preserved.
        double hyp = Math.Sqrt(LookZ * LookZ + LookX * LookX);
        LookX = hyp * Math.Sin(hAngle);
        LookZ = -hyp * Math.Cos(hAngle);
        NotifyPropertyChanged("HorizontalAngle");
        Notifys();
      }
      get
      {
        double hyp = Math.Sqrt(LookZ * LookZ + LookX * LookX);
        if (hyp <= 0)
          return 0;
        double angle;
        // When the look points toward +Z, the asin result is mirrored as in
        // HorizontalPositionAngle. For example, look (-1, 0, 0) has LookZ = 0, so the angle is
        // asin(-1) = -90°.
        if (LookZ <= 0)
          angle = Math.Asin(LookX / hyp);
        else
          if (LookX >= 0) angle = Math.PI - Math.Asin(LookX / hyp); else angle = -Math.PI - Math.Asin(LookX / hyp);
        return 180 * angle / Math.PI;
      }
    }
    /// <summary>
    /// Downward tilt of the look direction in degrees. A negative LookY gives a positive angle.
    /// </summary>
    public double VerticalAngle
    {
      set
      {
        // The full length of the look vector is used as the radius; LookX/LookZ are rescaled to
        // the cosine part so the horizontal bearing is kept.
        double hyp = Math.Sqrt(LookZ * LookZ + LookY * LookY + LookX * LookX);
        double vAngle = Math.PI * value / 180;
        double hhyp = Math.Sqrt(LookZ * LookZ + LookX * LookX);
        if (hhyp > 0)
        {
          // For example, look (0, 0, -1) set to 30° gives mul = cos 30° = 0.866, so LookZ = -0.866
          // and LookY = -0.5. The getter then returns asin(0.5) = 30°.
          double mul = hyp * Math.Cos(vAngle) / hhyp;
          SetViewPortValue(LookX * mul, "LookX");
          SetViewPortValue(LookZ * mul, "LookZ");
        }
        LookY = -hyp * Math.Sin(vAngle);
        SetViewPortValue(LookY, "LookY");
        Notifys();
      }
      get
      {
        double hyp = Math.Sqrt(LookZ * LookZ + LookY * LookY + LookX * LookX);
        if (hyp <= 0)
          return 0;
        double angle = Math.Asin(-LookY / hyp);
        return 180 * angle / Math.PI;
      }
    }
    /// <summary>
    /// Writes one camera component, chosen by the caller's property name unless a name is passed.
    /// Point3D and Vector3D are structs, so each change builds a whole new value from the untouched
    /// parts. A name outside the switch, or no viewport or camera, leaves the camera unchanged.
    /// </summary>
    private void SetViewPortValue(double val, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      if (!string.IsNullOrEmpty(propertyName))
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            switch (propertyName)
            {
              case "ViewX":
                perspectiveCamera.Position = new Point3D(val, perspectiveCamera.Position.Y, perspectiveCamera.Position.Z);
                break;
              case "ViewY":
                perspectiveCamera.Position = new Point3D(perspectiveCamera.Position.X, val, perspectiveCamera.Position.Z);
                break;
              case "ViewZ":
                perspectiveCamera.Position = new Point3D(perspectiveCamera.Position.X, perspectiveCamera.Position.Y, val);
                break;
              case "LookX":
                perspectiveCamera.LookDirection = new Vector3D(val, perspectiveCamera.LookDirection.Y, perspectiveCamera.LookDirection.Z);
                break;
              case "LookY":
                perspectiveCamera.LookDirection = new Vector3D(perspectiveCamera.LookDirection.X, val, perspectiveCamera.LookDirection.Z);
                break;
              case "LookZ":
                perspectiveCamera.LookDirection = new Vector3D(perspectiveCamera.LookDirection.X, perspectiveCamera.LookDirection.Y, val);
                break;
              case "FieldOfView":
                perspectiveCamera.FieldOfView = val;
                break;

            }
          }
        }
      }
    }
    /// <summary>
    /// Each entry records what changed ("Viewpoints" or "Rotations"), the string form before the
    /// change and the string form after. The whole list becomes one undo entry when the window
    /// closes.
    /// </summary>
    List<Tuple<string, object?, object?>> planogramChanges;
    public PlanogramObj Planogram { set; get; }
    public RotationsView(PlanogramObj planogram)
    {
      InitializeComponent();
      Planogram = planogram;
      planogramChanges = new List<Tuple<string, object?, object?>>();
      // The window is its own binding source, so XAML bindings resolve to the properties above.
      this.DataContext = this;
    }
    /// <summary>
    /// The viewport is built once the window has first rendered. Errors are passed to the
    /// application's error handler instead of escaping the event.
    /// </summary>
    private void Window_ContentRendered(object sender, EventArgs e)
    {
      try
      {
        ApplyViewPort();
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// Snapshot of Planogram.RotationsStrings taken when the rotation editor opens.
    /// Popup_EditRotations_Closed compares against it to detect edits.
    /// </summary>
    string? plnRot;
    private void ApplyViewPort()
    {
      try
      {
        // Stored viewpoint coordinates are divided by 1000 to get scene units. Holding Ctrl while
        // building passes 1 as the last argument instead of 0.
        Viewport3D? vp = Planogram.Planogram3DViewport(
          Planogram.ViewPointX / 1000d, Planogram.ViewPointY / 1000d, Planogram.ViewPointZ / 1000d,
          Planogram.LookX, Planogram.LookY, Planogram.LookZ, Planogram.FieldOfView,
          (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) ? 1 : 0);

        // With no viewport, the rendering text block is reused to show the error text.
        if (vp == null)
        {
          TextBlock_Rendering.Text = SpannerLanguage.Error;
          TextBlock_Rendering.Visibility = Visibility.Visible;
        }
        else
        {
          PerspectiveCamera? pc = vp.Camera as PerspectiveCamera;
          if (pc != null)
          {
            LookX = pc.LookDirection.X;
            LookY = pc.LookDirection.Y;
            LookZ = pc.LookDirection.Z;
          }
          // The viewport goes into row 1, column 1 of Grid_Content. Every later lookup takes the
          // first Viewport3D there.
          Grid.SetRow(vp, 1);
          Grid.SetColumn(vp, 1);
          Grid_Content.Children.Add(vp);
          TextBlock_Rendering.Visibility = Visibility.Hidden;
          ContainerUIElement3D? containerElement_ModelObjects = (from child in vp.Children.OfType<ContainerUIElement3D>() select child).FirstOrDefault();
          if (containerElement_ModelObjects != null)
          {
            // X, Y, Z min and max
            List<Rect3D> bounds = (from mdl in (from ui3d in containerElement_ModelObjects.Children.OfType<ModelUIElement3D>() select ui3d.Model).OfType<Model3DGroup>() select mdl.Bounds).ToList();
            if (bounds.Count > 0)
            {
              double minx = (from bnd in bounds select bnd.X).Min();
              double maxx = (from bnd in bounds select (bnd.X + bnd.SizeX)).Max();
              double miny = (from bnd in bounds select bnd.Y).Min();
              double maxy = (from bnd in bounds select (bnd.Y + bnd.SizeY)).Max();
              double minz = (from bnd in bounds select bnd.Z).Min();
              double maxz = (from bnd in bounds select (bnd.Z + bnd.SizeZ)).Max();

              // The centre is the midpoint of the combined box. For example, two groups spanning X
              // 0–1 and 2–3 give minx 0, maxx 3 and centre X 1.5.
              planogramCenter = new Point3D((minx + maxx) / 2, (miny + maxy) / 2, (minz + maxz) / 2);
            }


          }
          Notifys();
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// Resets to a straight-on view with a 90° field of view, looking toward -Z from a point
    /// centred on X.
    /// </summary>
    private void Button_Fit_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp != null)
        {
          PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
          if (perspectiveCamera != null)
          {
            ContainerUIElement3D? containerElement_ModelObjects = (from child in vp.Children.OfType<ContainerUIElement3D>() select child).FirstOrDefault();
            if (containerElement_ModelObjects != null)
            {
              // X, Y, Z min and max
              List<Rect3D> bounds = (from mdl in (from ui3d in containerElement_ModelObjects.Children.OfType<ModelUIElement3D>() select ui3d.Model).OfType<Model3DGroup>() select mdl.Bounds).ToList();
              if (bounds.Count > 0)
              {
                double minx = (from bnd in bounds select bnd.X).Min();
                double maxx = (from bnd in bounds select (bnd.X + bnd.SizeX)).Max();
                double miny = (from bnd in bounds select bnd.Y).Min();
                double maxy = (from bnd in bounds select (bnd.Y + bnd.SizeY)).Max();
                double minz = (from bnd in bounds select bnd.Z).Min();
                double maxz = (from bnd in bounds select (bnd.Z + bnd.SizeZ)).Max();
                // And 1/3 actual height down
                double viewPointY = maxy * 2 / 3 + miny / 3;
                FieldOfView = 90;
                LookX = 0;
                LookZ = -1;
                // The distance grows with the larger of width and height, plus about 5% margin.
                // For example, a width of 2 gives 2 / 0.95 ≈ 2.105. This value is used as the Z
                // coordinate itself, not added to the centre's Z.
                double viewOffZ = Math.Max(maxx - minx, maxy - miny) / 0.95;

                perspectiveCamera.Position = new Point3D(planogramCenter.X, viewPointY, viewOffZ);

                // With LookZ at -1, this slope aims the camera at the centre. For example, camera
                // Y 1.0, centre Y 0.75, centre Z 0.25 and camera Z 2.105 give (0.75 - 1) / (2.105
                // - 0.25) ≈ -0.135.
                LookY = (planogramCenter.Y - perspectiveCamera.Position.Y) / (perspectiveCamera.Position.Z - planogramCenter.Z);
                Notifys();
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// Keeps moving the camera while the left button is held over the arrow path whose Tag names
    /// the direction. Each pass moves X by 1, Y by 0.2 and Z by 0.5.
    /// </summary>
    private void Path_Move_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        System.Windows.Shapes.Path? pth = sender as System.Windows.Shapes.Path;
        if (pth != null)
        {
          string? tag = pth.Tag as string;
          if (tag != null)
          {
            Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
            double incr = 1;
            while (vp != null && pth.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed)
            {
              switch (tag)
              {
                case "Left":
                  ViewX -= incr;
                  break;
                case "Right":
                  ViewX += incr;
                  break;
                case "Up":
                  ViewY += incr / 5;
                  break;
                case "Down":
                  ViewY -= incr / 5;
                  break;
                case "Back":
                  ViewZ -= incr / 2;
                  break;
                case "Forward":
                  ViewZ += incr / 2;
                  break;
              }
              // Calling through the dispatcher at Background priority lets queued higher-priority
              // work, such as rendering and input, run first. This lets the scene redraw and the
              // mouse state refresh between steps of the loop.
              Dispatcher.Invoke(new Action(() =>
              {
                vp.UpdateLayout();
              }), System.Windows.Threading.DispatcherPriority.Background);
            }
          }

        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// All four handlers apply the same rule: the popup stays open while the pointer is over either
    /// the border or the popup. Moving from one to the other therefore does not close it.
    /// </summary>
    private void Border_Viewpoints_MouseEnter(object sender, MouseEventArgs e)
    {
      try
      {
        Popup_Viewpoints.IsOpen = (Border_Viewpoints.IsMouseOver || Popup_Viewpoints.IsMouseOver);
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Border_Viewpoints_MouseLeave(object sender, MouseEventArgs e)
    {
      try
      {
        Popup_Viewpoints.IsOpen = (Border_Viewpoints.IsMouseOver || Popup_Viewpoints.IsMouseOver);
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Popup_Viewpoints_MouseEnter(object sender, MouseEventArgs e)
    {
      try
      {
        Popup_Viewpoints.IsOpen = (Border_Viewpoints.IsMouseOver || Popup_Viewpoints.IsMouseOver);
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Popup_Viewpoints_MouseLeave(object sender, MouseEventArgs e)
    {
      try
      {
        Popup_Viewpoints.IsOpen = (Border_Viewpoints.IsMouseOver || Popup_Viewpoints.IsMouseOver);
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// The border's DataContext is a saved viewpoint of seven longs, in the form written by
    /// JellyButton_SaveViewPoint_Click.
    /// </summary>
    private void Border_SelectViewPoint_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        Border? bdr = sender as Border;
        if (bdr != null)
        {
          List<long>? vie = bdr.DataContext as List<long>;
          if (vie != null)
          {
            Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
            if (vp != null)
            {
              PerspectiveCamera? perspectiveCamera = vp.Camera as PerspectiveCamera;
              if (perspectiveCamera != null)
              {
                // Position values are divided by 1000, and look and field of view by 100. This
                // reverses the scaling used when saving, so a stored field of view of 9000 becomes
                // 90°.
                perspectiveCamera.Position = new Point3D(Convert.ToDouble(vie[0]) / 1000d, Convert.ToDouble(vie[1]) / 1000d, Convert.ToDouble(vie[2]) / 1000d);
                perspectiveCamera.LookDirection = new Vector3D(Convert.ToDouble(vie[3]) / 100d, Convert.ToDouble(vie[4]) / 100d, Convert.ToDouble(vie[5]) / 100d);
                perspectiveCamera.FieldOfView = Convert.ToDouble(vie[6]) / 100d;
                Notifys();
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// All changes made while the window was open become one undo entry. The change count is passed
    /// as the reference text. Nothing is added if no change was made.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
      try
      {
        if (planogramChanges.Count > 0)
          Planogram.Doc.AddUndo(new DoingObj(Planogram.Doc) { targetObject = Planogram, doingAction = "Change Planogram Details", doingReference = planogramChanges.Count.ToString(), referenceObject1 = planogramChanges });
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Button_DeleteViewPoint_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        Button? btn = sender as Button;
        if (btn != null)
        {
          List<long>? vie = btn.DataContext as List<long>;
          if (vie != null)
          {
            // The string form is taken before and after the removal, so undo has both states.
            string? vps = Planogram.ViewPointsStrings;
            Planogram.ViewPoints.Remove(vie);
            string? vpsd = Planogram.ViewPointsStrings;
            planogramChanges.Add(new Tuple<string, object?, object?>("Viewpoints", vps, vpsd));

          }
        }

      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// Holding Shift renders at high resolution before the image is copied to the clipboard.
    /// </summary>
    private void Button_Camera_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        BitmapSource? rtb = GetRender(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
        if (rtb != null)
          Clipboard.SetImage(rtb);
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Button_SaveImage_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        BitmapSource? rtb = GetRender(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
        if (rtb != null)
        {
          // Transparent pixels are whitened before saving. The clipboard copy is not whitened.
          rtb = ImageManipulation.TransparentColourWhitened(rtb);
          Planogram.Doc.App.SaveImage(rtb);
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Button_EditRotations_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        Popup_EditRotations.IsOpen = true;
        // The snapshot is taken when the editor opens, so every edit made in the popup counts as
        // one change.
        plnRot = Planogram.RotationsStrings;
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }

    }
    /// <summary>
    /// The button's DataContext is the rotation row (five longs) and its Tag is the action. For Up,
    /// a row at index 2 is removed and reinserted at 1. For Down, a row at index 1 is removed and
    /// reinserted at 2, after the row that followed it.
    /// </summary>
    private void Button_MoveRotation_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        Button? btn = sender as Button;
        if (btn != null)
        {
          List<long>? rot = btn.DataContext as List<long>;
          if (rot != null)
          {
            string? tag = btn.Tag as string;
            if (tag != null)
            {
              int indx = Planogram.Rotations.IndexOf(rot);
              switch (tag)
              {
                case "Delete":
                  Planogram.Rotations.Remove(rot);
                  break;
                case "Up":
                  if (indx > 0)
                  {
                    Planogram.Rotations.Remove(rot);
                    Planogram.Rotations.Insert(indx - 1, rot);
                  }
                  break;
                case "Down":
                  if (indx < Planogram.Rotations.Count - 1)
                  {
                    Planogram.Rotations.Remove(rot);
                    Planogram.Rotations.Insert(indx + 1, rot);
                  }
                  break;
                case "Insert":
                  // New rows start with all five values at zero.
                  Planogram.Rotations.Insert(indx + 1, new List<long>() { 0, 0, 0, 0, 0 });
                  break;
              }
              return;
            }
          }
        }
        // Reached only when the button has no rotation row or no string tag. That is how the Add
        // button appends a zero row at the end.
        if (sender is Button)
          if (((Button)sender).Tag is string)
            if ((string)((Button)sender).Tag == "Add")
              Planogram.Rotations.Add(new List<long>() { 0, 0, 0, 0, 0 });
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void TextBox_EditRotations_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        TextBox? txt = sender as TextBox;
        if (txt != null)
        {
          List<long>? rot = txt.DataContext as List<long>;
          if (rot != null)
          {
            BindingExpression? bex = txt.GetBindingExpression(TextBox.TextProperty);
            if (bex != null)
            {
              int indx = -1;
              // The character at position 1 of the bound property's resolved name is read as the
              // column index. A name whose second character is not a digit changes nothing.
              if (int.TryParse(bex.ResolvedSourcePropertyName.Substring(1, 1), out indx))
              {
                if (indx==2)
                {
                  // Column 2 holds degrees times 100, so "12.5°" is stored as 1250. The other
                  // columns go through the application's measurement conversion.
                  if (double.TryParse(txt.Text.Replace("°", string.Empty), out double dbl))
                    rot[indx] = Convert.ToInt64(100d * dbl);
                }
                else
                  if (indx>-1) rot[indx] = Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(txt.Text);
              }
            }
            // Reloads the text box from the row, so it shows the stored value in its bound format,
            // or the old value again if parsing failed.
            bex!.UpdateTarget();
          }
        }

      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }

    }
    private void Popup_EditRotations_Closed(object sender, EventArgs e)
    {
      try
      {
        string? plns = Planogram.RotationsStrings;
        // Rotations changed only if their string form differs from the snapshot taken when the
        // editor opened.
        if (plns != plnRot)
        {
          planogramChanges.Add(new Tuple<string, object?, object?>("Rotations", plnRot, plns));
          Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
          // The old viewport must go first, because lookups take the first Viewport3D in
          // Grid_Content. The rebuilt one starts from the planogram's stored viewpoint, not the
          // current camera.
          if (vp != null)
            Grid_Content.Children.Remove(vp);
          ApplyViewPort();
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void JellyButton_SaveViewPoint_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Position is stored times 1000 and look and field of view times 100, each rounded to a
        // long. For example, a field of view of 90 becomes 9000 and LookZ -1 becomes -100. Look
        // direction therefore keeps only two decimal places.
        long pvx = Convert.ToInt64(ViewX * 1000);
        long pvy = Convert.ToInt64(ViewY * 1000);
        long pvz = Convert.ToInt64(ViewZ * 1000);
        long lkx = Convert.ToInt64(LookX * 100);
        long lky = Convert.ToInt64(LookY * 100);
        long lkz = Convert.ToInt64(LookZ * 100);
        long fov = Convert.ToInt64(FieldOfView * 100);
        string? vps = Planogram.ViewPointsStrings;
        Planogram.ViewPoints.Add(new List<long>() { pvx, pvy, pvz, lkx, lky, lkz, fov });
        planogramChanges.Add(new Tuple<string, object?, object?>("Viewpoints", vps, Planogram.ViewPointsStrings));
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    private void Button_Images_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Toggles the document's image display flag.
        Planogram.Doc.ShowImages = ! Planogram.Doc.ShowImages;
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// Renders the current viewport to a bitmap sized from Rectangle_Sizer. Any failure returns
    /// null, so callers copy or save nothing.
    /// </summary>
    private BitmapSource? GetRender(bool hiRes)
    {
      try
      {
        Viewport3D? vp = (from child in Grid_Content.Children.OfType<Viewport3D>() select child).FirstOrDefault();
        if (vp == null)
          return null;
        // High resolution scales the longer side to 4096 pixels. For example, an 800×600 sizer
        // gives scl = min(5.12, 6.83) = 5.12, for a 4096×3072 bitmap.
        double scl = hiRes ? Math.Min(4096 / Rectangle_Sizer.ActualWidth, 4096 / Rectangle_Sizer.ActualHeight) : 1;
        double ash = Rectangle_Sizer.ActualHeight * scl;
        // The DPI rises with the scale, so the viewport, laid out in 96-DPI units, is drawn scl
        // times larger and fills the bigger bitmap.
        RenderTargetBitmap rtb = new RenderTargetBitmap((int)(Rectangle_Sizer.ActualWidth * scl), (int)ash, scl * 96d, scl * 96d, PixelFormats.Default);
        rtb.Render(vp);
        return ImageManipulation.RenderToBitmapSource(rtb);
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
