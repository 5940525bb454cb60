// Stand-in for SharpGLTF.Toolkit's material builder, which no registry here serves: written from
// Spanner's callers (GLTFfunctions), it holds a material's settings and writes them as a glTF
// material through SharpGLTF.Core.
using System.Numerics;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace SharpGLTF.Materials
{
    /// <summary>How a material's alpha is read.</summary>
    public enum AlphaMode { OPAQUE, MASK, BLEND }

    /// <summary>The material channel that a builder takes an image for.</summary>
    public enum KnownChannel { BaseColor }

    /// <summary>
    /// A material under construction: base colour (and its image), metallic and roughness factors,
    /// alpha mode and whether it is unlit. Each With... call changes this builder and returns it.
    /// </summary>
    public class MaterialBuilder
    {
        public MaterialBuilder(string name = null) { Name = name; }

        public string Name { get; set; }
        public AlphaMode AlphaMode { get; set; } = AlphaMode.OPAQUE;
        public float AlphaCutoff { get; set; } = 0.5f;
        public bool Unlit { get; set; }
        public Vector4 BaseColor { get; set; } = Vector4.One;
        public MemoryImage BaseColorImage { get; set; }
        public float MetallicFactor { get; set; } = 1;
        public float RoughnessFactor { get; set; } = 1;

        public MaterialBuilder WithChannelImage(KnownChannel channel, MemoryImage image)
        {
            BaseColorImage = image;
            return this;
        }

        public MaterialBuilder WithAlpha(AlphaMode alphaMode = AlphaMode.OPAQUE, float alphaCutoff = 0.5f)
        {
            AlphaMode = alphaMode;
            AlphaCutoff = alphaCutoff;
            return this;
        }

        public MaterialBuilder WithMetallicRoughness(float? metallic = null, float? roughness = null)
        {
            if (metallic.HasValue) MetallicFactor = metallic.Value;
            if (roughness.HasValue) RoughnessFactor = roughness.Value;
            return this;
        }

        public MaterialBuilder WithUnlitShader()
        {
            Unlit = true;
            return this;
        }

        /// <summary>Writes this material into the model as a new glTF material.</summary>
        internal Material CreateIn(ModelRoot model)
        {
            var material = model.CreateMaterial(Name);
            if (Unlit) material.InitializeUnlit();
            else material.InitializePBRMetallicRoughness();
            material.Alpha = AlphaMode switch { AlphaMode.MASK => Schema2.AlphaMode.MASK, AlphaMode.BLEND => Schema2.AlphaMode.BLEND, _ => Schema2.AlphaMode.OPAQUE };
            if (AlphaMode == AlphaMode.MASK) material.AlphaCutoff = AlphaCutoff;

            var baseColor = material.FindChannel("BaseColor").Value;
            baseColor.Color = BaseColor;
            if (!BaseColorImage.IsEmpty)
            {
                var texture = model.UseTexture(model.UseImage(BaseColorImage), null);
                baseColor.SetTexture(0, texture);
            }
            if (!Unlit)
            {
                var metallicRoughness = material.FindChannel("MetallicRoughness").Value;
                metallicRoughness.SetFactor("MetallicFactor", MetallicFactor);
                metallicRoughness.SetFactor("RoughnessFactor", RoughnessFactor);
            }
            return material;
        }
    }
}
