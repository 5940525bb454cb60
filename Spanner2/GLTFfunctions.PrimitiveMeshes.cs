/*
 * Builds triangle geometry for basic shapes (cylinders, spheres, boxes and flat rectangles) into a
 * SharpGLTF primitive builder whose vertices carry a position, a normal and one texture
 * coordinate. Each Add method works out vertices in a local space centred on the origin. It sends
 * positions through the caller's matrix, sends normals through that matrix's linear part and
 * renormalizes them, then calls AddTriangle on the shared builder; nothing is returned. Every
 * texture coordinate is mapped into the caller's uvRect. The box is composed from six plane calls,
 * each placed by a matrix prepended to the box's transform. Triangles are wound counter-clockwise
 * as seen from the side their normals face.
 */
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Scenes;
using SharpGLTF.Schema2;
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DiffuseMaterial = System.Windows.Media.Media3D.DiffuseMaterial;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Spanner2
{
    public static partial class GLTFfunctions
    {
        /// <summary>
        /// Turns a local-space position and normal into a builder vertex. The position gets the
        /// full matrix including translation, the normal only its rotation and scale part before
        /// being rescaled to unit length, and the UV passes through unchanged.
        /// </summary>
        private static VertexBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty> CreateConeVert(
            Vector3 pLocal,
            Vector3 nLocal,
            Vector2 uv,
            Matrix4x4 t)
        {
            Vector3 pWorld = Vector3.Transform(
                pLocal,
                t
            );
            Vector3 nWorld = Vector3.Normalize(
                Vector3.TransformNormal(
                    nLocal,
                    t
                )
            );

            var vert = new VertexPositionNormal(
                pWorld,
                nWorld
            );
            var tex = new VertexTexture1(
                uv
            );

            return new VertexBuilder<
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            >(
                vert,
                tex
            );
        }

        /// <summary>
        /// Appends a closed cylinder of the given height and radius whose axis is local Y, spanning
        /// -height/2 to +height/2. Each wedge adds two side triangles and one triangle on each cap,
        /// so 16 segments give 64 triangles. Cap and side vertices are created separately even
        /// where positions coincide, so each keeps its own normal and the rim edges stay sharp.
        /// </summary>
        private static void AddPrimitiveCylinder(
            PrimitiveBuilder<
                MaterialBuilder,
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            > builder,
            Matrix4x4 transform,
            Rect uvRect,
            float height,
            float radius,
            int segments = 16)
        {
            // With the default 16 segments each wedge spans pi/8 radians. For zero or negative
            // segments the loop below runs no iterations, so nothing is added.
            float angleStep = 2 * MathF.PI / segments;
            float halfH = height / 2f;
            // Centre of the UV rectangle, used by both cap fans for their centre vertex.
            float uCenter = Convert.ToSingle(
                uvRect.X + uvRect.Width / 2.0
            );
            float vCenter = Convert.ToSingle(
                uvRect.Y + uvRect.Height / 2.0
            );
            var centerUV = new Vector2(
                uCenter,
                vCenter
            );

            for (int i = 0; i < segments; i++)
            {
                float theta0 = i * angleStep;
                float theta1 = (i + 1) * angleStep;

                float x0 = (float)Math.Cos(theta0) * radius;
                float z0 = (float)Math.Sin(theta0) * radius;
                float x1 = (float)Math.Cos(theta1) * radius;
                float z1 = (float)Math.Sin(theta1) * radius;

                Vector3 a0top = new Vector3(
                    x0,
                    halfH,
                    z0
                );
                Vector3 a0bot = new Vector3(
                    x0,
                    -halfH,
                    z0
                );
                Vector3 a1bot = new Vector3(
                    x1,
                    -halfH,
                    z1
                );
                Vector3 a1top = new Vector3(
                    x1,
                    halfH,
                    z1
                );

                Vector3 topCen = new Vector3(
                    0f,
                    halfH,
                    0f
                );
                Vector3 botCen = new Vector3(
                    0f,
                    -halfH,
                    0f
                );

                // Side normals point straight out from the axis with no Y part. Both vertices on
                // one edge share the normal at that angle, so shading is smooth around the side.
                Vector3 n0 = Vector3.Normalize(
                    new Vector3(
                        x0,
                        0,
                        z0
                    )
                );
                Vector3 n1 = Vector3.Normalize(
                    new Vector3(
                        x1,
                        0,
                        z1
                    )
                );

                // u runs along the circumference. Wedge i covers i/segments to (i+1)/segments of
                // the rect width; with 16 segments, wedge 4 spans 0.25 to 0.3125. The last wedge
                // ends at u = 1 while its position coincides with wedge 0's start at u = 0, so the
                // seam has both values instead of one wedge interpolating back across the whole
                // rect.
                float u0 = (float)i / segments;
                float u1 = (float)(i + 1) / segments;
                float uA = Convert.ToSingle(
                    uvRect.X + (u0 * uvRect.Width)
                );
                float uB = Convert.ToSingle(
                    uvRect.X + (u1 * uvRect.Width)
                );
                // The rect's top edge maps to the top rim and its bottom edge to the bottom rim.
                float vTop = Convert.ToSingle(
                    uvRect.Y
                );
                float vBot = Convert.ToSingle(
                    uvRect.Y + uvRect.Height
                );

                var p0t = CreateCylVert(
                    a0top,
                    n0,
                    new Vector2(
                        uA,
                        vTop
                    ),
                    transform
                );
                var p0b = CreateCylVert(
                    a0bot,
                    n0,
                    new Vector2(
                        uA,
                        vBot
                    ),
                    transform
                );
                var p1b = CreateCylVert(
                    a1bot,
                    n1,
                    new Vector2(
                        uB,
                        vBot
                    ),
                    transform
                );
                var p1t = CreateCylVert(
                    a1top,
                    n1,
                    new Vector2(
                        uB,
                        vTop
                    ),
                    transform
                );

                // These two triangles form the side quad. At theta0 = 0 the cross product of the
                // first triangle's edges points along +X, matching the outward normals, so both
                // are counter-clockwise seen from outside.
                builder.AddTriangle(
                    p0t,
                    p1b,
                    p0b
                );
                builder.AddTriangle(
                    p0t,
                    p1t,
                    p1b
                );

                Vector3 normalTop = Vector3.UnitY;
                Vector2 uvTA = new Vector2(
                    uA,
                    vTop
                );
                Vector2 uvTB = new Vector2(
                    uB,
                    vTop
                );

                // Top cap fan triangle: the centre samples the rect centre and the rim reuses the
                // side's top-edge u values. The cap therefore shows a strip of the rect's top edge
                // pulled in toward the middle.
                var aTT = CreateCylVert(
                    topCen,
                    normalTop,
                    centerUV,
                    transform
                );
                var aTR0 = CreateCylVert(
                    a0top,
                    normalTop,
                    uvTA,
                    transform
                );
                var aTR1 = CreateCylVert(
                    a1top,
                    normalTop,
                    uvTB,
                    transform
                );

                // Centre, rim1, rim0 gives a face normal of +Y. For theta0 = 0 the y part of (rim1
                // - centre) x (rim0 - centre) is z1 * radius, positive for a small step.
                builder.AddTriangle(
                    aTT,
                    aTR1,
                    aTR0
                );

                Vector3 normalBot = -Vector3.UnitY;
                Vector2 uvBA = new Vector2(
                    uA,
                    vBot
                );
                Vector2 uvBB = new Vector2(
                    uB,
                    vBot
                );

                var aBT = CreateCylVert(
                    botCen,
                    normalBot,
                    centerUV,
                    transform
                );
                var aBR0 = CreateCylVert(
                    a0bot,
                    normalBot,
                    uvBA,
                    transform
                );
                var aBR1 = CreateCylVert(
                    a1bot,
                    normalBot,
                    uvBB,
                    transform
                );

                // Rim0 comes before rim1 here, the reverse of the top cap, so this face normal is
                // -Y to match normalBot.
                builder.AddTriangle(
                    aBT,
                    aBR0,
                    aBR1
                );
            }
        }

        /// <summary>
        /// Same conversion as CreateConeVert: the position goes through the full matrix, the normal
        /// through its linear part and is then normalized, and the UV is unchanged.
        /// </summary>
        private static VertexBuilder<
            VertexPositionNormal,
            VertexTexture1,
            VertexEmpty
        > CreateCylVert(
            Vector3 pLocal,
            Vector3 nLocal,
            Vector2 uv,
            Matrix4x4 t)
        {
            var pWorld = Vector3.Transform(
                pLocal,
                t
            );
            var nWorld = Vector3.Normalize(
                Vector3.TransformNormal(
                    nLocal,
                    t
                )
            );
            var vert = new VertexPositionNormal(
                pWorld,
                nWorld
            );
            var tex = new VertexTexture1(
                uv
            );
            return new VertexBuilder<
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            >(
                vert,
                tex
            );
        }

        /// <summary>
        /// Appends a sphere of the given radius centred on the local origin as a grid of cells, two
        /// triangles per cell. The default tessellation of 16 gives 16 * 32 * 2 = 1024 triangles.
        /// Each cell computes its own four corner vertices.
        /// </summary>
        private static void AddPrimitiveSphere(
            PrimitiveBuilder<
                MaterialBuilder,
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            > builder,
            Matrix4x4 transform,
            Rect uvRect,
            float radius,
            int tessellation = 16)
        {
            int slices = tessellation;
            int stacks = tessellation * 2;
            for (int i = 0; i < slices; i++)
            {
                for (int j = 0; j < stacks; j++)
                {
                    float u0 = (float)i / slices;
                    float v0 = (float)j / stacks;
                    float u1 = (float)(i + 1) / slices;
                    float v1 = (float)(j + 1) / stacks;

                    // CreateSphereVertex treats its first argument as the azimuth fraction and its
                    // second as the polar fraction. So j / stacks drives the angle around Y (32
                    // steps by default) and i / slices the angle from +Y down to -Y (16 steps).
                    var p00 = CreateSphereVertex(
                        v0,
                        u0,
                        transform,
                        uvRect,
                        radius
                    );
                    var p01 = CreateSphereVertex(
                        v0,
                        u1,
                        transform,
                        uvRect,
                        radius
                    );
                    var p11 = CreateSphereVertex(
                        v1,
                        u1,
                        transform,
                        uvRect,
                        radius
                    );
                    var p10 = CreateSphereVertex(
                        v1,
                        u0,
                        transform,
                        uvRect,
                        radius
                    );

                    // Near theta = 0 on the equator, both triangles have a face normal of +X by
                    // cross product, matching the outward vertex normals. In the first and last
                    // polar rows two corners share the pole position, so one triangle per cell
                    // there has zero area.
                    builder.AddTriangle(
                        p00,
                        p11,
                        p01
                    );
                    builder.AddTriangle(
                        p00,
                        p10,
                        p11
                    );
                }
            }
        }

        /// <summary>
        /// Maps a grid point to a sphere vertex. u in [0, 1] becomes azimuth theta in [0, 2*pi],
        /// and v in [0, 1] becomes polar angle phi in [0, pi] measured from +Y.
        /// </summary>
        private static VertexBuilder<
            VertexPositionNormal,
            VertexTexture1,
            VertexEmpty
        > CreateSphereVertex(
            float u,
            float v,
            Matrix4x4 transform,
            Rect uvRect,
            float radius)
        {
            float theta = u * 2 * MathF.PI;
            float phi = v * MathF.PI;
            // Spherical-to-Cartesian conversion with Y as the pole axis. For example, u = 0.25 and
            // v = 0.5 give theta = phi = pi/2 and the unit vector (0, 0, 1) up to rounding.
            float nx = (float)(
                Math.Sin(phi) * Math.Cos(theta)
            );
            float ny = (float)Math.Cos(phi);
            float nz = (float)(
                Math.Sin(phi) * Math.Sin(theta)
            );
            var normal = new Vector3(
                nx,
                ny,
                nz
            );
            // On a sphere centred at the origin the unit direction is also the surface normal, so
            // it is scaled by radius for the position and reused unscaled as the normal.
            var point = normal * radius;

            var worldPoint = Vector3.Transform(
                point,
                transform
            );
            var worldNormal = Vector3.Normalize(
                Vector3.TransformNormal(
                    normal,
                    transform
                )
            );

            // Texture u follows azimuth across the rect width and v follows the polar angle down
            // its height. The rect's top edge lands on the +Y pole and its bottom edge on the -Y
            // pole.
            float uvU = Convert.ToSingle(
                uvRect.X + u * uvRect.Width
            );
            float uvV = Convert.ToSingle(
                uvRect.Y + v * uvRect.Height
            );
            Vector2 texCoord = new Vector2(
                uvU,
                uvV
            );

            var vertPos = new VertexPositionNormal(
                worldPoint,
                worldNormal
            );
            var vertTex = new VertexTexture1(
                texCoord
            );

            return new VertexBuilder<
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            >(
                vertPos,
                vertTex
            );
        }

        /// <summary>
        /// Appends a box of width x height x depth centred on the local origin by placing six
        /// planes with the same uvRect and repeat counts. The front and back faces are width x
        /// height, the two side faces depth x height, and the top and bottom width x depth.
        /// </summary>
        private static void AddPrimitiveBox(
            PrimitiveBuilder<
                MaterialBuilder,
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            > builder,
            Matrix4x4 transform,
            Rect uvRect,
            float width,
            float height,
            float depth,
            float repeatX = 1,
            float repeatY = 1)
        {
            float w = width / 2f;
            float h = height / 2f;
            float d = depth / 2f;

            float pi = MathF.PI;
            float halfPi = MathF.PI / 2f;

            // System.Numerics matrices act on row vectors, so in A * B * transform the plane is
            // rotated by A, then moved by B, then placed by the box's transform. The front face
            // needs no rotation because planes already face +Z.
            AddPrimitivePlane(
                builder,
                Matrix4x4.CreateTranslation(
                    0,
                    0,
                    d
                ) * transform,
                uvRect,
                width,
                height,
                repeatX,
                repeatY
            );
            // A half turn about Y flips the plane's +Z normal to -Z before it moves to the back at
            // -d.
            AddPrimitivePlane(
                builder,
                Matrix4x4.CreateRotationY(
                    pi
                ) * Matrix4x4.CreateTranslation(
                    0,
                    0,
                    -d
                ) * transform,
                uvRect,
                width,
                height,
                repeatX,
                repeatY
            );
            // Rotating by -pi/2 about Y sends +Z to -X, so this face sits at -w facing outward;
            // the next call uses +pi/2 to face +X at +w.
            AddPrimitivePlane(
                builder,
                Matrix4x4.CreateRotationY(
                    -halfPi
                ) * Matrix4x4.CreateTranslation(
                    -w,
                    0,
                    0
                ) * transform,
                uvRect,
                depth,
                height,
                repeatX,
                repeatY
            );
            AddPrimitivePlane(
                builder,
                Matrix4x4.CreateRotationY(
                    halfPi
                ) * Matrix4x4.CreateTranslation(
                    w,
                    0,
                    0
                ) * transform,
                uvRect,
                depth,
                height,
                repeatX,
                repeatY
            );
            // Rotating by -pi/2 about X sends +Z to +Y for the top face at +h; the bottom face
            // uses +pi/2 to face -Y at -h.
            AddPrimitivePlane(
                builder,
                Matrix4x4.CreateRotationX(
                    -halfPi
                ) * Matrix4x4.CreateTranslation(
                    0,
                    h,
                    0
                ) * transform,
                uvRect,
                width,
                depth,
                repeatX,
                repeatY
            );
            AddPrimitivePlane(
                builder,
                Matrix4x4.CreateRotationX(
                    halfPi
                ) * Matrix4x4.CreateTranslation(
                    0,
                    -h,
                    0
                ) * transform,
                uvRect,
                width,
                depth,
                repeatX,
                repeatY
            );
        }

        /// <summary>
        /// Appends a flat rectangle centred on the local origin in the XY plane, facing +Z, with
        /// width along X and height along Y. The uvRect is tiled with geometry, not with
        /// coordinates outside it. Each tile is its own triangle pair, and a trailing partial tile
        /// shows only the matching fraction of the rect.
        /// </summary>
        private static void AddPrimitivePlane(
            PrimitiveBuilder<
                MaterialBuilder,
                VertexPositionNormal,
                VertexTexture1,
                VertexEmpty
            > builder,
            Matrix4x4 transform,
            Rect uvRect,
            float width,
            float height,
            float repeatX = 1,
            float repeatY = 1)
        {
            // Zero or negative repeat counts fall back to one copy, which also keeps the divisions
            // by repeatX and repeatY nonzero.
            if (repeatX <= 0)
                repeatX = 1;
            if (repeatY <= 0)
                repeatY = 1;

            float halfW = width / 2f;
            float halfH = height / 2f;

            // Tile counts round up so a fractional repeat gets one extra, partial tile; repeatX =
            // 2.5 gives three columns.
            int xTiles = (int)Math.Ceiling(
                repeatX
            );
            int yTiles = (int)Math.Ceiling(
                repeatY
            );

            Matrix4x4 worldMatrix = transform;
            // One normal serves every vertex because the plane is flat: the local +Z axis through
            // the matrix's linear part, renormalized.
            Vector3 normal = Vector3.Normalize(
                Vector3.TransformNormal(
                    Vector3.UnitZ,
                    transform
                )
            );

            for (int ix = 0; ix < xTiles; ix++)
            {
                for (int iy = 0; iy < yTiles; iy++)
                {
                    // u0 and v0 mark where this tile ends in repeat units, capped at the repeat
                    // count; for repeatX = 2.5 the columns end at 1, 2 and 2.5.
                    float u0 = Math.Min(
                        ix + 1.0f,
                        repeatX
                    );
                    float v0 = Math.Min(
                        iy + 1.0f,
                        repeatY
                    );

                    // s and t are the share of a full tile this one covers: 1 for whole tiles and
                    // the remainder for the last (0.5 in the 2.5 example). They scale how far into
                    // the uvRect the far corners sample.
                    float s = u0 - ix;
                    float t = v0 - iy;

                    // With width 5 and repeatX 2.5, the last column runs from -2.5 + (2 / 2.5) * 5
                    // = 1.5 to -2.5 + 1 * 5 = 2.5, a 1-unit strip showing half the rect.
                    float x0 = -halfW + ((float)ix / repeatX) * width;
                    float x1 = -halfW + (u0 / repeatX) * width;

                    // Rows run downward from the top edge at +height/2, so the rect's Y grows
                    // toward the plane's bottom.
                    float y0 = halfH - ((float)iy / repeatY) * height;
                    float y1 = halfH - (v0 / repeatY) * height;

                    Vector3 p00 = Vector3.Transform(
                        new Vector3(
                            x0,
                            y0,
                            0
                        ),
                        worldMatrix
                    );
                    Vector3 p01 = Vector3.Transform(
                        new Vector3(
                            x0,
                            y1,
                            0
                        ),
                        worldMatrix
                    );
                    Vector3 p11 = Vector3.Transform(
                        new Vector3(
                            x1,
                            y1,
                            0
                        ),
                        worldMatrix
                    );
                    Vector3 p10 = Vector3.Transform(
                        new Vector3(
                            x1,
                            y0,
                            0
                        ),
                        worldMatrix
                    );

                    // Every tile puts the rect's origin at its top-left corner and reaches s and t
                    // of its width and height at the far corners.
                    Vector2 uv00 = new Vector2(
                        (float)uvRect.X,
                        (float)uvRect.Y
                    );
                    Vector2 uv01 = new Vector2(
                        (float)uvRect.X,
                        (float)(uvRect.Y + t * uvRect.Height)
                    );
                    Vector2 uv11 = new Vector2(
                        (float)(uvRect.X + s * uvRect.Width),
                        (float)(uvRect.Y + t * uvRect.Height)
                    );
                    Vector2 uv10 = new Vector2(
                        (float)(uvRect.X + s * uvRect.Width),
                        (float)uvRect.Y
                    );

                    var v00 = new VertexBuilder<
                        VertexPositionNormal,
                        VertexTexture1,
                        VertexEmpty
                    >(
                        new VertexPositionNormal(
                            p00,
                            normal
                        ),
                        new VertexTexture1(
                            uv00
                        )
                    );
                    var v01 = new VertexBuilder<
                        VertexPositionNormal,
                        VertexTexture1,
                        VertexEmpty
                    >(
                        new VertexPositionNormal(
                            p01,
                            normal
                        ),
                        new VertexTexture1(
                            uv01
                        )
                    );
                    var v11 = new VertexBuilder<
                        VertexPositionNormal,
                        VertexTexture1,
                        VertexEmpty
                    >(
                        new VertexPositionNormal(
                            p11,
                            normal
                        ),
                        new VertexTexture1(
                            uv11
                        )
                    );
                    var v10 = new VertexBuilder<
                        VertexPositionNormal,
                        VertexTexture1,
                        VertexEmpty
                    >(
                        new VertexPositionNormal(
                            p10,
                            normal
                        ),
                        new VertexTexture1(
                            uv10
                        )
                    );

                    // The corner orders are top-left, bottom-left, bottom-right and then top-left,
                    // bottom-right, top-right. In local space both cross products point along +Z,
                    // matching the shared normal, so both triangles are counter-clockwise seen
                    // from the front.
                    builder.AddTriangle(
                        v00,
                        v01,
                        v11
                    );
                    builder.AddTriangle(
                        v00,
                        v11,
                        v10
                    );
                }
            }
        }
    }
}
