// The engine's plain stand-in: the built-in primitive meshes GameObject.CreatePrimitive uses (low-detail, with the engine's sizes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh MeshFor(PrimitiveType type)
        {
            if (Meshes.TryGetValue(type, out Mesh mesh) && mesh)
            {
                return mesh;
            }
            switch (type)
            {
                // Eight shared corners and no UVs, so recalculated normals smooth across edges;
                // Unity's cube has 24 vertices, flat faces and UVs.
                case PrimitiveType.Cube:
                    mesh = Box(new Vector3(1f, 1f, 1f));
                    break;
                case PrimitiveType.Sphere:
                    mesh = Ellipsoid(0.5f, 0.5f);
                    break;
                // A stretched ellipsoid 1 wide and 2 tall, not Unity's cylinder with round caps;
                // sphere and capsule here carry no UVs.
                case PrimitiveType.Capsule:
                    mesh = Ellipsoid(0.5f, 1f);
                    break;
                // A 1 by 2 by 1 box, not a round mesh like Unity's cylinder.
                case PrimitiveType.Cylinder:
                    mesh = Box(new Vector3(1f, 2f, 1f));
                    break;
                // One 10 by 10 quad of four vertices, where Unity's plane is a subdivided grid.
                case PrimitiveType.Plane:
                    mesh = Flat(10f, true);
                    break;
                default:
                    mesh = Flat(1f, false);
                    break;
            }
            mesh.name = type.ToString();
            Meshes[type] = mesh;
            return mesh;
        }

        private static Mesh Box(Vector3 size)
        {
            Vector3 half = size * 0.5f;
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                vertices[i] = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            }
            int[] triangles =
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            var mesh = new Mesh { vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Ellipsoid(float radius, float halfHeight)
        {
            const int rings = 6;
            const int segments = 8;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                float polar = Mathf.PI * ring / rings;
                for (int segment = 0; segment < segments; segment++)
                {
                    float azimuth = 2f * Mathf.PI * segment / segments;
                    vertices.Add(new Vector3(radius * (float)Math.Sin(polar) * (float)Math.Cos(azimuth), halfHeight * (float)Math.Cos(polar), radius * (float)Math.Sin(polar) * (float)Math.Sin(azimuth)));
                }
            }
            for (int ring = 0; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    int a = ring * segments + segment;
                    int b = ring * segments + (segment + 1) % segments;
                    int c = a + segments;
                    int d = b + segments;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            }
            var mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Flat(float size, bool horizontal)
        {
            float half = size * 0.5f;
            Vector3[] vertices = horizontal
                ? new[] { new Vector3(-half, 0f, -half), new Vector3(half, 0f, -half), new Vector3(-half, 0f, half), new Vector3(half, 0f, half) }
                : new[] { new Vector3(-half, -half, 0f), new Vector3(half, -half, 0f), new Vector3(-half, half, 0f), new Vector3(half, half, 0f) };
            var mesh = new Mesh
            {
                vertices = vertices,
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                triangles = new[] { 0, 2, 1, 2, 3, 1 }
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
