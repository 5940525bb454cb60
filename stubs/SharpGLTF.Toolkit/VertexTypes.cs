// Stand-in for SharpGLTF.Toolkit's vertex types, which no registry here serves: written from
// Spanner's callers (GLTFfunctions). Each type knows the glTF attributes it writes.
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes
{
    /// <summary>The geometry part of a vertex: its position, and its normal where it has one.</summary>
    public interface IVertexGeometry
    {
        Vector3 GetPosition();
        bool TryGetNormal(out Vector3 normal);
    }

    /// <summary>The material part of a vertex: its texture coordinates.</summary>
    public interface IVertexMaterial
    {
        int MaxTextCoords { get; }
        Vector2 GetTexCoord(int index);
    }

    /// <summary>The custom (skinning) part of a vertex.</summary>
    public interface IVertexCustom { }

    public struct VertexPosition : IVertexGeometry, IEquatable<VertexPosition>
    {
        public Vector3 Position;

        public VertexPosition(float x, float y, float z) { Position = new Vector3(x, y, z); }
        public VertexPosition(Vector3 position) { Position = position; }

        public static implicit operator VertexPosition(Vector3 position) => new VertexPosition(position);

        public Vector3 GetPosition() => Position;
        public bool TryGetNormal(out Vector3 normal) { normal = default; return false; }
        public bool Equals(VertexPosition other) => Position == other.Position;
        public override bool Equals(object obj) => obj is VertexPosition other && Equals(other);
        public override int GetHashCode() => Position.GetHashCode();
    }

    public struct VertexPositionNormal : IVertexGeometry, IEquatable<VertexPositionNormal>
    {
        public Vector3 Position;
        public Vector3 Normal;

        public VertexPositionNormal(Vector3 position, Vector3 normal) { Position = position; Normal = normal; }

        public Vector3 GetPosition() => Position;
        public bool TryGetNormal(out Vector3 normal) { normal = Normal; return true; }
        public bool Equals(VertexPositionNormal other) => Position == other.Position && Normal == other.Normal;
        public override bool Equals(object obj) => obj is VertexPositionNormal other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Position, Normal);
    }

    public struct VertexTexture1 : IVertexMaterial, IEquatable<VertexTexture1>
    {
        public Vector2 TexCoord;

        public VertexTexture1(Vector2 uv) { TexCoord = uv; }

        public static implicit operator VertexTexture1(Vector2 uv) => new VertexTexture1(uv);

        public int MaxTextCoords => 1;
        public Vector2 GetTexCoord(int index) => index == 0 ? TexCoord : throw new ArgumentOutOfRangeException(nameof(index));
        public bool Equals(VertexTexture1 other) => TexCoord == other.TexCoord;
        public override bool Equals(object obj) => obj is VertexTexture1 other && Equals(other);
        public override int GetHashCode() => TexCoord.GetHashCode();
    }

    /// <summary>A vertex part with nothing in it.</summary>
    public struct VertexEmpty : IVertexMaterial, IVertexCustom, IEquatable<VertexEmpty>
    {
        public int MaxTextCoords => 0;
        public Vector2 GetTexCoord(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public bool Equals(VertexEmpty other) => true;
        public override bool Equals(object obj) => obj is VertexEmpty;
        public override int GetHashCode() => 0;
    }
}
