using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Makes a 3D point, or a 3D vector when the target asks for one, from three numbers (X, Y, Z).
    /// A number parameter divides them first, e.g. 1000 turns a planogram's view point in
    /// thousandths into the units of its 3D model.
    /// </summary>
    public class XYZToPoint3D : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double divisor = 1d;
            if (parameter != null && double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d != 0d)
            {
                divisor = d;
            }
            double[] xyz = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (i >= values.Length || values[i] == null)
                {
                    return Binding.DoNothing;
                }
                try
                {
                    xyz[i] = System.Convert.ToDouble(values[i], CultureInfo.InvariantCulture) / divisor;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException)
                {
                    return Binding.DoNothing;
                }
            }
            if (targetType == typeof(Vector3D))
            {
                return new Vector3D(xyz[0], xyz[1], xyz[2]);
            }
            return new Point3D(xyz[0], xyz[1], xyz[2]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
