// Stand-in for SharpGLTF.Toolkit's Schema2 extensions, which no registry here serves: written from
// Spanner's callers (GLTFfunctions). It writes mesh builders into a model and sets node
// transforms through SharpGLTF.Core, and measures a scene's bounds.
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Schema2
{
    public static class Toolkit
    {
        /// <summary>
        /// Writes each mesh builder as a glTF mesh, one primitive per material, and returns the
        /// meshes in the same order (null for a builder without triangles). A material builder used by
        /// several primitives is written once.
        /// </summary>
        public static IReadOnlyList<Mesh> CreateMeshes(this ModelRoot model, params IMeshBuilder<MaterialBuilder>[] meshBuilders)
        {
            var materials = new Dictionary<MaterialBuilder, Material>();
            var meshes = new List<Mesh>();
            foreach (var meshBuilder in meshBuilders)
            {
                var mesh = meshBuilder.Primitives.Any(p => p.Indices.Count > 0) ? model.CreateMesh(meshBuilder.Name) : null;
                foreach (var primitiveBuilder in meshBuilder.Primitives)
                {
                    if (primitiveBuilder.Indices.Count == 0) continue;
                    var primitive = mesh.CreatePrimitive();
                    primitive.DrawPrimitiveType = primitiveBuilder.VerticesPerPrimitive switch { 1 => PrimitiveType.POINTS, 2 => PrimitiveType.LINES, _ => PrimitiveType.TRIANGLES };

                    var geometries = primitiveBuilder.Geometries;
                    primitive.SetVertexAccessor("POSITION", CreateVertexAccessor(model, geometries.Select(g => g.GetPosition()).ToArray()));
                    if (geometries.Count > 0 && geometries[0].TryGetNormal(out _))
                    {
                        primitive.SetVertexAccessor("NORMAL", CreateVertexAccessor(model, geometries.Select(g => { g.TryGetNormal(out var n); return n; }).ToArray()));
                    }
                    var vertexMaterials = primitiveBuilder.Materials;
                    int texCoords = vertexMaterials.Count > 0 ? vertexMaterials[0].MaxTextCoords : 0;
                    for (int t = 0; t < texCoords; t++)
                    {
                        primitive.SetVertexAccessor($"TEXCOORD_{t}", CreateVertexAccessor(model, vertexMaterials.Select(m => m.GetTexCoord(t)).ToArray()));
                    }

                    var indices = primitiveBuilder.Indices.Select(i => (uint)i).ToArray();
                    var indexView = model.UseBufferView(MemoryMarshal.AsBytes(indices.AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
                    var indexAccessor = model.CreateAccessor();
                    indexAccessor.SetIndexData(indexView, 0, indices.Length, IndexEncodingType.UNSIGNED_INT);
                    primitive.SetIndexAccessor(indexAccessor);

                    if (primitiveBuilder.Material != null)
                    {
                        if (!materials.TryGetValue(primitiveBuilder.Material, out var material))
                        {
                            material = primitiveBuilder.Material.CreateIn(model);
                            materials.Add(primitiveBuilder.Material, material);
                        }
                        primitive.Material = material;
                    }
                }
                meshes.Add(mesh);
            }
            return meshes;
        }

        private static Accessor CreateVertexAccessor(ModelRoot model, Vector3[] values)
        {
            var view = model.UseBufferView(MemoryMarshal.AsBytes(values.AsSpan()).ToArray(), 0, null, 12, BufferMode.ARRAY_BUFFER);
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(view, 0, values.Length, DimensionType.VEC3, EncodingType.FLOAT, false);
            accessor.UpdateBounds();
            return accessor;
        }

        private static Accessor CreateVertexAccessor(ModelRoot model, Vector2[] values)
        {
            var view = model.UseBufferView(MemoryMarshal.AsBytes(values.AsSpan()).ToArray(), 0, null, 8, BufferMode.ARRAY_BUFFER);
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(view, 0, values.Length, DimensionType.VEC2, EncodingType.FLOAT, false);
            return accessor;
        }

        public static Node WithMesh(this Node node, Mesh mesh)
        {
            node.Mesh = mesh;
            return node;
        }

        public static Node WithLocalTransform(this Node node, Matrix4x4 transform)
        {
            node.LocalMatrix = transform;
            return node;
        }

        public static Node WithLocalTranslation(this Node node, Vector3 translation)
        {
            node.LocalTransform = node.LocalTransform.GetDecomposed().WithTranslation(translation);
            return node;
        }

        public static Node WithLocalRotation(this Node node, Quaternion rotation)
        {
            node.LocalTransform = node.LocalTransform.GetDecomposed().WithRotation(rotation);
            return node;
        }
    }

    public static class MeshDecoder
    {
        /// <summary>
        /// The smallest box, aligned to the axes, that holds every vertex of every mesh in the scene,
        /// each moved by its node's world matrix. Spanner's models have no animations, so the scene
        /// is measured in its rest pose; samplingTimeStep is the step at which an animated scene
        /// would be sampled. An empty scene gives two zero vectors.
        /// </summary>
        public static (Vector3 Min, Vector3 Max) EvaluateBoundingBox(Scene scene, float samplingTimeStep = 1.0f)
        {
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            bool any = false;
            foreach (var node in Node.Flatten(scene).Where(n => n.Mesh != null))
            {
                var world = node.WorldMatrix;
                foreach (var primitive in node.Mesh.Primitives)
                {
                    var positions = primitive.GetVertexAccessor("POSITION");
                    if (positions == null) continue;
                    foreach (var p in positions.AsVector3Array())
                    {
                        var w = Vector3.Transform(p, world);
                        min = Vector3.Min(min, w);
                        max = Vector3.Max(max, w);
                        any = true;
                    }
                }
            }
            return any ? (min, max) : (Vector3.Zero, Vector3.Zero);
        }
    }
}
