// Stand-in for SharpGLTF.Toolkit's mesh builders, which no registry here serves: written from
// Spanner's callers (GLTFfunctions). A mesh builder gathers triangles per material; the
// Schema2 extensions in Schema2Toolkit.cs write them into a model through SharpGLTF.Core.
using SharpGLTF.Geometry.VertexTypes;

namespace SharpGLTF.Geometry
{
    /// <summary>One vertex: its geometry and material parts (Spanner's vertices have no custom part).</summary>
    public struct VertexBuilder<TvG, TvM, TvS>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexCustom
    {
        public TvG Geometry;
        public TvM Material;

        public VertexBuilder(TvG geometry, TvM material)
        {
            Geometry = geometry;
            Material = material;
        }
    }

    /// <summary>What the writer reads from a primitive builder whatever its vertex types.</summary>
    public interface IPrimitiveReader<TMaterial>
    {
        TMaterial Material { get; }
        int VerticesPerPrimitive { get; }
        IReadOnlyList<IVertexGeometry> Geometries { get; }
        IReadOnlyList<IVertexMaterial> Materials { get; }
        IReadOnlyList<int> Indices { get; }
    }

    /// <summary>
    /// The triangles of one material. Equal vertices are stored once; Indices holds three vertex
    /// indices per triangle.
    /// </summary>
    public class PrimitiveBuilder<TMaterial, TvG, TvM, TvS> : IPrimitiveReader<TMaterial>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexCustom
    {
        private readonly List<VertexBuilder<TvG, TvM, TvS>> vertices = new();
        private readonly Dictionary<(TvG, TvM), int> vertexIndex = new();
        private readonly List<int> indices = new();

        public PrimitiveBuilder(TMaterial material, int verticesPerPrimitive)
        {
            Material = material;
            VerticesPerPrimitive = verticesPerPrimitive;
        }

        public TMaterial Material { get; }
        public int VerticesPerPrimitive { get; }
        public IReadOnlyList<int> Indices => indices;
        IReadOnlyList<IVertexGeometry> IPrimitiveReader<TMaterial>.Geometries => vertices.Select(v => (IVertexGeometry)v.Geometry).ToList();
        IReadOnlyList<IVertexMaterial> IPrimitiveReader<TMaterial>.Materials => vertices.Select(v => (IVertexMaterial)v.Material).ToList();

        /// <summary>
        /// Adds a triangle and returns its vertex indices. A triangle with two equal positions has no
        /// area and is left out, giving (-1, -1, -1).
        /// </summary>
        public (int A, int B, int C) AddTriangle(VertexBuilder<TvG, TvM, TvS> a, VertexBuilder<TvG, TvM, TvS> b, VertexBuilder<TvG, TvM, TvS> c)
        {
            if (VerticesPerPrimitive != 3) throw new InvalidOperationException("This primitive does not hold triangles.");
            var pa = a.Geometry.GetPosition();
            var pb = b.Geometry.GetPosition();
            var pc = c.Geometry.GetPosition();
            if (pa == pb || pb == pc || pc == pa) return (-1, -1, -1);
            int ia = UseVertex(a), ib = UseVertex(b), ic = UseVertex(c);
            indices.Add(ia);
            indices.Add(ib);
            indices.Add(ic);
            return (ia, ib, ic);
        }

        private int UseVertex(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            var key = (vertex.Geometry, vertex.Material);
            if (!vertexIndex.TryGetValue(key, out int index))
            {
                index = vertices.Count;
                vertices.Add(vertex);
                vertexIndex.Add(key, index);
            }
            return index;
        }
    }

    /// <summary>A mesh under construction, as the writer reads it.</summary>
    public interface IMeshBuilder<TMaterial>
    {
        string Name { get; }
        IEnumerable<IPrimitiveReader<TMaterial>> Primitives { get; }
    }

    /// <summary>A named mesh: one primitive builder per material and primitive kind.</summary>
    public class MeshBuilder<TMaterial, TvG, TvM, TvS> : IMeshBuilder<TMaterial>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexCustom
    {
        private readonly List<PrimitiveBuilder<TMaterial, TvG, TvM, TvS>> primitives = new();

        public MeshBuilder(string name = null) { Name = name; }

        public string Name { get; set; }
        public IReadOnlyList<PrimitiveBuilder<TMaterial, TvG, TvM, TvS>> Primitives => primitives;
        IEnumerable<IPrimitiveReader<TMaterial>> IMeshBuilder<TMaterial>.Primitives => primitives;

        /// <summary>The primitive for this material and vertices per primitive, made on first use.</summary>
        public PrimitiveBuilder<TMaterial, TvG, TvM, TvS> UsePrimitive(TMaterial material, int primitiveVertexCount = 3)
        {
            var primitive = primitives.FirstOrDefault(p => Equals(p.Material, material) && p.VerticesPerPrimitive == primitiveVertexCount);
            if (primitive == null)
            {
                primitive = new PrimitiveBuilder<TMaterial, TvG, TvM, TvS>(material, primitiveVertexCount);
                primitives.Add(primitive);
            }
            return primitive;
        }
    }

    /// <summary>A mesh whose materials are MaterialBuilders and whose vertices have no custom part.</summary>
    public class MeshBuilder<TvG, TvM> : MeshBuilder<Materials.MaterialBuilder, TvG, TvM, VertexEmpty>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
    {
        public MeshBuilder(string name = null) : base(name) { }
    }
}
