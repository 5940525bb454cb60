// Stand-in for SharpGLTF.Toolkit's scene builder, which no registry here serves: a scene of
// meshes placed by transforms, written into a new model through SharpGLTF.Core.
using System.Numerics;
using SharpGLTF.Geometry;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;

namespace SharpGLTF.Scenes
{
    public class SceneBuilder
    {
        private readonly List<(IMeshBuilder<MaterialBuilder> Mesh, Matrix4x4 Transform)> instances = new();

        public SceneBuilder(string name = null) { Name = name; }

        public string Name { get; set; }

        public void AddRigidMesh(IMeshBuilder<MaterialBuilder> mesh, Matrix4x4 transform) => instances.Add((mesh, transform));

        /// <summary>A new model with one scene that holds a node per mesh instance.</summary>
        public ModelRoot ToGltf2()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene(Name ?? "Default");
            var meshes = model.CreateMeshes(instances.Select(i => i.Mesh).Distinct().ToArray());
            var meshByBuilder = instances.Select(i => i.Mesh).Distinct().Zip(meshes).ToDictionary(p => p.First, p => p.Second);
            foreach (var (mesh, transform) in instances)
            {
                scene.CreateNode(mesh.Name).WithMesh(meshByBuilder[mesh]).WithLocalTransform(transform);
            }
            return model;
        }
    }
}
