/*
 * A camera keyframe for an animation: a viewpoint held as whole numbers, a look direction, a field
 * of view, and how long and with which easing the camera takes to get there. It can start from the
 * defaults or copy a planogram's current view. SettingsString writes it as one "|"-joined line,
 * and ApplySettings reads one "name=value" pair per call. ApplySettings goes through the property
 * setters, so every change raises PropertyChanged and the same limits apply as in editing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace Spanner2
{
    /// <summary>
    /// A camera move in an animation: the viewpoint (in Spanner's units, as a planogram's
    /// ViewPointX..Z), the look direction and field of view that the camera reaches, and the time in
    /// seconds and easing (Linear, SmoothStartEnd, SmoothStart, SmoothEnd) it takes to get there.
    /// An animation's start point is one of these too.
    /// </summary>
    public class AnimationMovementObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this with
        /// no argument.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private readonly AnimationObj animation;
        private long viewPointX;
        private long viewPointY;
        private long viewPointZ;
        private double lookX;
        private double lookY;
        /// <summary>
        /// With the other two look values at 0, the default look direction is (0, 0, -1), a unit
        /// vector along negative Z, so a fresh movement never has a zero look vector.
        /// </summary>
        private double lookZ = -1;
        private double fieldOfView = 60;
        /// <summary>
        /// A new movement takes 2 seconds with the SmoothStartEnd easing unless it is changed.
        /// </summary>
        private double transitionTime = 2;
        private string transitionType = "SmoothStartEnd";

        public AnimationMovementObj(AnimationObj animation)
        {
            this.animation = animation;
        }

        /// <summary>A movement to the planogram's current view.</summary>
        public AnimationMovementObj(AnimationObj animation, PlanogramObj planogram) : this(animation)
        {
            // This copies the seven view values; the transition time and type keep their defaults
            // of 2 and SmoothStartEnd.
            viewPointX = planogram.ViewPointX;
            viewPointY = planogram.ViewPointY;
            viewPointZ = planogram.ViewPointZ;
            lookX = planogram.LookX;
            lookY = planogram.LookY;
            lookZ = planogram.LookZ;
            fieldOfView = planogram.FieldOfView;
        }

        public AnimationObj Animation => animation;
        public long ViewPointX { get => viewPointX; set { viewPointX = value; NotifyPropertyChanged(); } }
        public long ViewPointY { get => viewPointY; set { viewPointY = value; NotifyPropertyChanged(); } }
        public long ViewPointZ { get => viewPointZ; set { viewPointZ = value; NotifyPropertyChanged(); } }
        public double LookX { get => lookX; set { lookX = value; NotifyPropertyChanged(); } }
        public double LookY { get => lookY; set { lookY = value; NotifyPropertyChanged(); } }
        public double LookZ { get => lookZ; set { lookZ = value; NotifyPropertyChanged(); } }
        public double FieldOfView { get => fieldOfView; set { fieldOfView = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// A negative time is stored as 0. For example, -1.5 becomes 0, which ApplySettings then
        /// writes back as "0".
        /// </summary>
        public double TransitionTime { get => transitionTime; set { transitionTime = Math.Max(0, value); NotifyPropertyChanged(); } }
        public string TransitionType { get => transitionType; set { transitionType = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// "Movement" and then its settings, joined by "|", as AnimationObj.SettingsString lists them
        /// and ApplySettings reads them back. Numbers are written in the invariant culture.
        /// </summary>
        public string SettingsString()
        {
            // "Movement" is a marker with no "=". The values after it are written in invariant
            // culture so that ApplySettings can parse them on any machine.
            List<string> strs = new List<string>
            {
                "Movement",
                "ViewPointX=" + viewPointX.ToString(CultureInfo.InvariantCulture),
                "ViewPointY=" + viewPointY.ToString(CultureInfo.InvariantCulture),
                "ViewPointZ=" + viewPointZ.ToString(CultureInfo.InvariantCulture),
                "LookX=" + lookX.ToString(CultureInfo.InvariantCulture),
                "LookY=" + lookY.ToString(CultureInfo.InvariantCulture),
                "LookZ=" + lookZ.ToString(CultureInfo.InvariantCulture),
                "FieldOfView=" + fieldOfView.ToString(CultureInfo.InvariantCulture),
                "TransitionTime=" + transitionTime.ToString(CultureInfo.InvariantCulture),
                "TransitionType=" + transitionType
            };
            return string.Join("|", strs);
        }

        /// <summary>Applies one "name=value" setting; a value that fails to parse leaves the setting as it was.</summary>
        public void ApplySettings(string setting)
        {
            string[] parts = setting.Split("=");
            // A part without "=", such as the "Movement" marker, yields one element and is ignored
            // here.
            if (parts.Length < 2) return;
            // These are shared as the out targets of every case; only the matched case writes
            // them.
            long n;
            double d;
            switch (parts[0])
            {
                // NumberStyles.Any also accepts signs, exponents and thousands separators. For a
                // long, "12.0" parses as 12, but "12.5" fails and leaves the value as it was.
                case "ViewPointX": if (long.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out n)) { ViewPointX = n; } break;
                case "ViewPointY": if (long.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out n)) { ViewPointY = n; } break;
                case "ViewPointZ": if (long.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out n)) { ViewPointZ = n; } break;
                case "LookX": if (double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out d)) { LookX = d; } break;
                case "LookY": if (double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out d)) { LookY = d; } break;
                case "LookZ": if (double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out d)) { LookZ = d; } break;
                case "FieldOfView": if (double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out d)) { FieldOfView = d; } break;
                // This goes through the setter, so a loaded "-3" is stored as 0.
                case "TransitionTime": if (double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out d)) { TransitionTime = d; } break;
                // The text is kept as written; it is not checked against the four named easings.
                case "TransitionType": TransitionType = parts[1]; break;
            }
        }
    }
}
