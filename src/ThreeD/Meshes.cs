/*
 * Builds WPF 3D pieces for a scene: it unpacks 0xRRGGBB integers into colours, brushes and frozen
 * materials, and makes boxes with rounded edges. Box builds each of the six faces with Face, and
 * Face uses Steps and Clamp to bend an 8×8 vertex grid around the edges. Meshes, materials and
 * face models are frozen, but the groups that Box returns are not, so At can still set their
 * Transform. Plane makes a single flat quad that faces +Y.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MosaicRoll.ThreeD
{
    internal static class Meshes
    {
        public static Point3D Point(double x, double y, double z)
        {
            return new Point3D(x, y, z);
        }

        public static Color ColorOf(int value)
        {
            // Bits 16–23 become red, bits 8–15 green and bits 0–7 blue. Any higher bits are
            // dropped, and the colour is always opaque. For example, 0x336699 gives R=0x33,
            // G=0x66, B=0x99.
            return Color.FromRgb((byte)((value >> 16) & 0xff), (byte)((value >> 8) & 0xff), (byte)(value & 0xff));
        }

        public static Brush Solid(int color)
        {
            return new SolidColorBrush(ColorOf(color));
        }

        public static Material Matte(int color)
        {
            DiffuseMaterial material = new DiffuseMaterial(Solid(color));
            material.Freeze();
            return material;
        }

        public static Material Finish(Brush texture, double shine, double intensity)
        {
            MaterialGroup group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(texture));
            // When intensity is zero or below, the material is diffuse only. Otherwise the
            // highlight is white, with intensity as its alpha, and shine is the specular power.
            if (intensity > 0.0)
                group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromScRgb((float)intensity, 1f, 1f, 1f)), shine));
            group.Freeze();
            return group;
        }

        private static readonly Vector3D X = new Vector3D(1, 0, 0);
        private static readonly Vector3D Y = new Vector3D(0, 1, 0);
        private static readonly Vector3D Z = new Vector3D(0, 0, 1);

        public static Model3DGroup Box(double width, double height, double depth, double bevel, params Material[] materials)
        {
            Model3DGroup group = new Model3DGroup();
            Vector3D half = new Vector3D(width / 2.0, height / 2.0, depth / 2.0);
            // The three arrays are read by face index: 0 is +Y, 1 is −Y, 2 is +X, 3 is −X, 4 is +Z
            // and 5 is −Z. ups and sides give each face's in-plane u and v axes.
            Vector3D[] ups = new[] { X, X, -Z, Z, X, -X };
            Vector3D[] sides = new[] { -Z, Z, Y, Y, Y, Y };
            Vector3D[] normals = new[] { Y, -Y, X, -X, Z, -Z };
            for (int face = 0; face < normals.Length; face++)
            {
                // A single material is shared by all faces. Otherwise the array needs at least six
                // entries, or the indexing throws.
                Material material = materials.Length == 1 ? materials[0] : materials[face];
                GeometryModel3D model = new GeometryModel3D(Face(half, bevel, ups[face], sides[face], normals[face]), material);
                model.Freeze();
                group.Children.Add(model);
            }
            return group;
        }

        private static MeshGeometry3D Face(Vector3D half, double bevel, Vector3D u, Vector3D v, Vector3D normal)
        {
            // Absolute values are taken because u, v and normal can point along negative axes.
            double uHalf = Math.Abs(Vector3D.DotProduct(half, u));
            double vHalf = Math.Abs(Vector3D.DotProduct(half, v));
            double faceHalf = Math.Abs(Vector3D.DotProduct(half, normal));
            // Each axis gets 8 coordinates, with four spread across each bevel strip. That makes
            // 64 vertices per face.
            double[] us = Steps(uHalf, bevel);
            double[] vs = Steps(vHalf, bevel);
            MeshGeometry3D mesh = new MeshGeometry3D();
            for (int row = 0; row < vs.Length; row++)
            {
                for (int column = 0; column < us.Length; column++)
                {
                    Vector3D flat = u * us[column] + v * vs[row] + normal * faceHalf;
                    // pocket is the point clamped into the box shrunk by bevel. The vertex is then
                    // pushed out exactly bevel from it, so corners become sphere patches. For
                    // example, with half=(1,1,1) and bevel 0.2, top corner (−1,1,1) gives pocket
                    // (−0.8,0.8,0.8), and the vertex moves 0.2 along (−1,1,1)/√3.
                    Vector3D pocket = new Vector3D(Clamp(flat.X, half.X - bevel), Clamp(flat.Y, half.Y - bevel), Clamp(flat.Z, half.Z - bevel));
                    Vector3D outside = flat - pocket;
                    outside.Normalize();
                    flat = pocket + outside * bevel;
                    mesh.Positions.Add(Point(flat.X, flat.Y, flat.Z));
                    mesh.Normals.Add(outside);
                    // Maps the face's full span to 0..1, with v flipped. For example, us=−uHalf
                    // gives 0.
                    mesh.TextureCoordinates.Add(new Point(0.5 + us[column] / (uHalf * 2.0), 0.5 - vs[row] / (vHalf * 2.0)));
                }
            }
            for (int row = 0; row < vs.Length - 1; row++)
                for (int column = 0; column < us.Length - 1; column++)
                {
                    // Vertices are stored row-major, so second is the vertex directly below first
                    // in the next row. Each grid cell gets two triangles.
                    int first = row * us.Length + column;
                    int second = first + us.Length;
                    mesh.TriangleIndices.Add(first);
                    mesh.TriangleIndices.Add(first + 1);
                    mesh.TriangleIndices.Add(second);
                    mesh.TriangleIndices.Add(first + 1);
                    mesh.TriangleIndices.Add(second + 1);
                    mesh.TriangleIndices.Add(second);
                }
            mesh.Freeze();
            return mesh;
        }

        private static double Clamp(double value, double max)
        {
            return Math.Max(-max, Math.Min(max, value));
        }

        private static double[] Steps(double half, double bevel)
        {
            return new[] { -half, -half + bevel * 0.34, -half + bevel * 0.72, -half + bevel, half - bevel, half - bevel * 0.72, half - bevel * 0.34, half };
        }

        public static Model3DGroup At(Model3DGroup shape, Point3D position)
        {
            // Replaces any existing Transform on the group and returns the same instance, which
            // must not be frozen.
            shape.Transform = new TranslateTransform3D(position.X, position.Y, position.Z);
            return shape;
        }

        public static GeometryModel3D Plane(double width, double depth, Material material)
        {
            // Centred on the origin at y=0, with the texture stretched once across it. The corner
            // (−w/2, 0, d/2) maps to (0,1).
            MeshGeometry3D mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection { Point(-width / 2, 0, depth / 2), Point(width / 2, 0, depth / 2), Point(width / 2, 0, -depth / 2), Point(-width / 2, 0, -depth / 2) },
                Normals = new Vector3DCollection { Y, Y, Y, Y },
                TextureCoordinates = new PointCollection { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
            };
            mesh.Freeze();
            return new GeometryModel3D(mesh, material);
        }
    }
}
