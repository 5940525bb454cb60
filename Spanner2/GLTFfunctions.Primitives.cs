using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public static partial class GLTFfunctions
    {
        /// <summary>
        /// Packs the images into one atlas whose sides are powers of two: images go in rows, tallest
        /// first, in a row width of the next power of two at or above both the widest image and the
        /// side of a square of their total area; a new row starts when the next image does not fit.
        /// Returns each image's top-left corner in pixels (in the order given), then the atlas width
        /// and height.
        /// </summary>
        public static Tuple<List<Point>, int, int> CalculatePOTPacking(List<BitmapSource> images)
        {
            List<Point> corners = images.Select(_ => new Point()).ToList();
            if (images.Count == 0) return new Tuple<List<Point>, int, int>(corners, 1, 1);
            double area = images.Sum(b => (double)b.PixelWidth * b.PixelHeight);
            int width = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)Math.Max(1, Math.Max(images.Max(b => b.PixelWidth), (int)Math.Ceiling(Math.Sqrt(area)))));
            int x = 0, y = 0, rowHeight = 0;
            foreach (int i in Enumerable.Range(0, images.Count).OrderByDescending(i => images[i].PixelHeight).ThenByDescending(i => images[i].PixelWidth))
            {
                if (x + images[i].PixelWidth > width)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }
                corners[i] = new Point(x, y);
                x += images[i].PixelWidth;
                rowHeight = Math.Max(rowHeight, images[i].PixelHeight);
            }
            int height = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)Math.Max(1, y + rowHeight));
            return new Tuple<List<Point>, int, int>(corners, width, height);
        }

        /// <summary>
        /// Builds a model of a VR view's primitives, one mesh each, in their colour or image: planes
        /// (and images and texts, drawn on a plane), boxes, spheres and cylinders, scaled, turned
        /// (degrees about X, then Y, then Z) and placed as each primitive says. Types with no shape
        /// here (cone, torus) are left out. The model is saved to file when it is a path; with a
        /// null file its GLB bytes are returned.
        /// </summary>
        public static void ExportPrimitivesGLB(List<VRPlanograms.PrimitiveObj> primitives, object file, string title, out byte[] glbBytes)
        {
            ModelRoot model = ModelRoot.CreateModel();
            model.Asset.Generator = "Spanner the Space Planner (using SharpGLTF)";
            Scene scene = model.UseScene(title ?? string.Empty);
            Rect uvRect = new Rect(0, 0, 1, 1);
            foreach (VRPlanograms.PrimitiveObj primitive in primitives)
            {
                MaterialBuilder material = new MaterialBuilder(primitive.ID);
                if (primitive.Img != null)
                {
                    material.WithChannelImage(KnownChannel.BaseColor, new MemoryImage(ImageManipulation.ConvertBitmapSourceToPngBytes(primitive.Img)));
                    if (ImageManipulation.TransparencyProportion(primitive.Img) >= 0.01) material.WithAlpha(SharpGLTF.Materials.AlphaMode.MASK, 0.5f);
                }
                else
                {
                    try
                    {
                        var colour = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(primitive.Color);
                        material.BaseColor = new Vector4(colour.R / 255f, colour.G / 255f, colour.B / 255f, colour.A / 255f);
                    }
                    catch (FormatException) { }
                }

                Matrix4x4 transform = Matrix4x4.CreateScale((float)primitive.ScaleX, (float)primitive.ScaleY, (float)primitive.ScaleZ)
                    * Matrix4x4.CreateRotationX((float)(primitive.RotateX * Math.PI / 180))
                    * Matrix4x4.CreateRotationY((float)(primitive.RotateY * Math.PI / 180))
                    * Matrix4x4.CreateRotationZ((float)(primitive.RotateZ * Math.PI / 180))
                    * Matrix4x4.CreateTranslation((float)primitive.X, (float)primitive.Y, (float)primitive.Z);

                MeshBuilder<MaterialBuilder, VertexPositionNormal, VertexTexture1, VertexEmpty> mesh = new(primitive.ID);
                var builder = mesh.UsePrimitive(material, 3);
                switch (primitive.Type)
                {
                    case "plane":
                    case "image":
                    case "text":
                        AddPrimitivePlane(builder, transform, uvRect, (float)primitive.Width, (float)primitive.Height, (float)primitive.RepeatX, (float)primitive.RepeatY);
                        break;
                    case "box":
                        AddPrimitiveBox(builder, transform, uvRect, (float)primitive.Width, (float)primitive.Height, (float)primitive.Depth, (float)primitive.RepeatX, (float)primitive.RepeatY);
                        break;
                    case "sphere":
                        AddPrimitiveSphere(builder, transform, uvRect, (float)primitive.Radius);
                        break;
                    case "cylinder":
                        AddPrimitiveCylinder(builder, transform, uvRect, (float)primitive.Height, (float)primitive.Radius);
                        break;
                    default:
                        continue;
                }
                var meshes = model.CreateMeshes(mesh);
                if (meshes.Count > 0 && meshes[0] != null) scene.CreateNode(primitive.ID).WithMesh(meshes[0]);
            }

            glbBytes = null;
            if (file is string path)
            {
                model.SaveGLB(path);
            }
            else if (file == null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    model.WriteGLB(ms);
                    glbBytes = ms.ToArray();
                }
            }
        }
    }
}
