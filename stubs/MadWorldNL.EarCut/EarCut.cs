// Stand-in for MadWorldNL.EarCut, which no registry here serves: an ear-clipping triangulation of
// its own, written from Spanner's callers (GLTFfunctions, TransparencyTextureEdit).
namespace MadWorldNL.EarCut.Logic
{
    public static class EarCut
    {
        /// <summary>
        /// Triangulates a simple polygon given as flat coordinates (x0, y0, x1, y1, ... when dim is 2;
        /// only the first two of each dim values are read) and returns three vertex indices per
        /// triangle, each wound anticlockwise (positive area with y up) whichever way the outline
        /// runs. Where holeIndices are given, only the outer ring (the
        /// vertices before the first hole index) is triangulated. Fewer than three vertices give an
        /// empty list.
        /// </summary>
        public static List<int> Tessellate(double[] data, int[] holeIndices, int dim = 2)
        {
            var triangles = new List<int>();
            if (data == null || dim < 2) return triangles;
            int count = data.Length / dim;
            if (holeIndices != null && holeIndices.Length > 0) count = Math.Min(count, holeIndices[0]);

            double X(int i) => data[i * dim];
            double Y(int i) => data[i * dim + 1];

            // Ring of vertex indices, without repeated neighbours (a closing point equal to the first
            // is dropped too).
            var ring = new List<int>();
            for (int i = 0; i < count; i++)
            {
                if (ring.Count > 0 && X(ring[^1]) == X(i) && Y(ring[^1]) == Y(i)) continue;
                ring.Add(i);
            }
            while (ring.Count > 1 && X(ring[0]) == X(ring[^1]) && Y(ring[0]) == Y(ring[^1])) ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3) return triangles;

            // Signed area: positive when the outline runs anticlockwise (y up).
            double area = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) area += (X(ring[j]) - X(ring[i])) * (Y(ring[j]) + Y(ring[i]));
            double orientation = area >= 0 ? 1 : -1;

            double Cross(int a, int b, int c) => ((X(b) - X(a)) * (Y(c) - Y(a)) - (Y(b) - Y(a)) * (X(c) - X(a))) * orientation;

            bool Inside(int a, int b, int c, int p) =>
                Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

            bool IsEar(int prev, int ear, int next)
            {
                if (Cross(prev, ear, next) <= 0) return false; // reflex or flat corner
                foreach (int p in ring)
                {
                    if (p == prev || p == ear || p == next) continue;
                    if (X(p) == X(prev) && Y(p) == Y(prev) || X(p) == X(ear) && Y(p) == Y(ear) || X(p) == X(next) && Y(p) == Y(next)) continue;
                    if (Inside(prev, ear, next, p)) return false;
                }
                return true;
            }

            void AddTriangle(int a, int b, int c)
            {
                triangles.Add(orientation > 0 ? a : c);
                triangles.Add(b);
                triangles.Add(orientation > 0 ? c : a);
            }

            int k = 0;
            int sinceLastEar = 0;
            while (ring.Count > 3)
            {
                int n = ring.Count;
                int prev = ring[(k + n - 1) % n], ear = ring[k % n], next = ring[(k + 1) % n];
                bool flat = Cross(prev, ear, next) == 0;
                // When a full pass finds no ear (a self-crossing outline), the corner is cut anyway so
                // that the loop ends.
                if (IsEar(prev, ear, next) || flat || sinceLastEar > n)
                {
                    if (!flat)
                    {
                        AddTriangle(prev, ear, next);
                    }
                    ring.RemoveAt(k % n);
                    k = (k % n) == 0 ? 0 : (k - 1) % ring.Count;
                    sinceLastEar = 0;
                }
                else
                {
                    k = (k + 1) % n;
                    sinceLastEar++;
                }
            }
            if (Cross(ring[0], ring[1], ring[2]) != 0)
            {
                AddTriangle(ring[0], ring[1], ring[2]);
            }
            return triangles;
        }
    }
}
