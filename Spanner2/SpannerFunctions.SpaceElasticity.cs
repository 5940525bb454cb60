using System;

namespace Spanner2
{
    public static partial class SpannerFunctions
    {
        /// <summary>
        /// Fits the space elasticity curve y = A + A / (1 - B) * (x^(1 - B) - 1), whose slope is
        /// A * x^-B (y = A + A * ln x when B is 1), to measured points.
        /// </summary>
        public static class SpaceElasticityService
        {
            /// <summary>
            /// Least squares fit: for each B the best A follows directly, and B is found by
            /// golden-section search over [0.0001, 10]. Points that are not finite, or whose x is
            /// not positive, are left out; with none left the result is (NaN, NaN).
            /// </summary>
            public static (double A, double B) FitSpaceElasticity(double[] xs, double[] ys)
            {
                int n = Math.Min(xs.Length, ys.Length);
                var px = new System.Collections.Generic.List<double>();
                var py = new System.Collections.Generic.List<double>();
                for (int i = 0; i < n; i++)
                {
                    if (double.IsFinite(xs[i]) && double.IsFinite(ys[i]) && xs[i] > 0)
                    {
                        px.Add(xs[i]);
                        py.Add(ys[i]);
                    }
                }
                if (px.Count == 0)
                {
                    return (double.NaN, double.NaN);
                }

                double lo = 0.0001, hi = 10, ratio = (Math.Sqrt(5) - 1) / 2;
                double b1 = hi - ratio * (hi - lo), b2 = lo + ratio * (hi - lo);
                double e1 = Error(px, py, b1).error, e2 = Error(px, py, b2).error;
                while (hi - lo > 1e-6)
                {
                    if (e1 <= e2)
                    {
                        hi = b2; b2 = b1; e2 = e1;
                        b1 = hi - ratio * (hi - lo); e1 = Error(px, py, b1).error;
                    }
                    else
                    {
                        lo = b1; b1 = b2; e1 = e2;
                        b2 = lo + ratio * (hi - lo); e2 = Error(px, py, b2).error;
                    }
                }
                double b = (lo + hi) / 2;
                return (Error(px, py, b).a, b);
            }

            /// <summary>The curve's shape at x for A = 1.</summary>
            private static double Shape(double x, double b)
            {
                return Math.Abs(1 - b) < 1e-9 ? 1 + Math.Log(x) : 1 + (Math.Pow(x, 1 - b) - 1) / (1 - b);
            }

            /// <summary>The best A for this B, and the squared error it leaves.</summary>
            private static (double a, double error) Error(System.Collections.Generic.List<double> xs, System.Collections.Generic.List<double> ys, double b)
            {
                double sgy = 0, sgg = 0;
                for (int i = 0; i < xs.Count; i++)
                {
                    double g = Shape(xs[i], b);
                    sgy += g * ys[i];
                    sgg += g * g;
                }
                double a = sgg > 0 ? sgy / sgg : 0;
                double error = 0;
                for (int i = 0; i < xs.Count; i++)
                {
                    double d = ys[i] - a * Shape(xs[i], b);
                    error += d * d;
                }
                return (a, double.IsFinite(error) ? error : double.MaxValue);
            }
        }
    }
}
