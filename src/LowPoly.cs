/*
 * Builds procedural meshes and textures. It can make a box with its own four vertices per face, a
 * sphere built from latitude rings and longitude segments, and a seeded 16×16 speckled texture.
 * Box and Ball fill vertex, normal, uv and index arrays and pass them to Build. Build puts them
 * into a new Mesh and recomputes its bounds. The normals are supplied rather than recalculated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelraRa
{
    internal static class LowPoly
    {
        // Per face: outward normal, then two edge directions whose cross product is that
        // normal, which makes the triangles below wind clockwise seen from outside.
        private static readonly Vector3[] Faces =
        {
            Vector3.right, Vector3.back, Vector3.up,
            Vector3.left, Vector3.forward, Vector3.up,
            Vector3.forward, Vector3.right, Vector3.up,
            Vector3.back, Vector3.left, Vector3.up,
            Vector3.up, Vector3.right, Vector3.back,
            Vector3.down, Vector3.right, Vector3.forward,
        };

        public static Mesh Box(Vector3 size)
        {
            var half = size * 0.5f;
            var vertices = new Vector3[24];
            var normals = new Vector3[24];
            var uv = new Vector2[24];
            var triangles = new int[36];
            // Each face gets four vertices and two triangles; no vertex is shared between faces,
            // so every corner carries its face's flat normal and its own uv.
            for (int f = 0; f < 6; f++)
            {
                var n = Faces[f * 3];
                var u = Vector3.Scale(Faces[f * 3 + 1], half);
                var v = Vector3.Scale(Faces[f * 3 + 2], half);
                // c is the face centre and u, v are half-extents across the face; for size (2,2,2)
                // the right face spans x = 1, y and z from -1 to 1.
                var c = Vector3.Scale(n, half);
                int i = f * 4;
                vertices[i] = c - u - v;
                vertices[i + 1] = c + u - v;
                vertices[i + 2] = c + u + v;
                vertices[i + 3] = c - u + v;
                uv[i] = new Vector2(0, 0);
                uv[i + 1] = new Vector2(1, 0);
                uv[i + 2] = new Vector2(1, 1);
                uv[i + 3] = new Vector2(0, 1);
                for (int k = 0; k < 4; k++) normals[i + k] = n;
                int t = f * 6;
                // The quad i..i+3 splits into (i, i+1, i+2) and (i, i+2, i+3), both wound in the
                // same corner order.
                triangles[t] = i;
                triangles[t + 1] = i + 1;
                triangles[t + 2] = i + 2;
                triangles[t + 3] = i;
                triangles[t + 4] = i + 2;
                triangles[t + 5] = i + 3;
            }
            return Build("VelraRa_Box", vertices, triangles, normals, uv);
        }

        public static Mesh Ball(float radius, int segments, int rings)
        {
            // One extra column repeats the first so the uv seam doesn't wrap back to 0.
            int columns = segments + 1;
            // There are rings+1 rows of segments+1 vertices; segments 8 and rings 4 give 5 rows of
            // 9, 45 vertices.
            var vertices = new Vector3[columns * (rings + 1)];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            for (int r = 0; r <= rings; r++)
            {
                // theta runs from 0 at the top pole (y = +radius) to π at the bottom; phi goes
                // once round the y axis.
                float theta = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float phi = 2f * Mathf.PI * s / segments;
                    var n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta),
                        Mathf.Sin(theta) * Mathf.Sin(phi));
                    int i = r * columns + s;
                    vertices[i] = n * radius;
                    normals[i] = n;
                    // u follows the column from 0 to 1, and v falls from 1 on the top row to 0 on
                    // the bottom row.
                    uv[i] = new Vector2((float)s / segments, 1f - (float)r / rings);
                }
            }

            var triangles = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // a and c are neighbours on row r, and b and d are the same columns on row
                    // r+1; segments 8 and rings 4 give 8+16+16+8 = 48 triangles. rings must be at
                    // least 2 for any triangle to appear.
                    int a = r * columns + s, b = a + columns, c = a + 1, d = b + 1;
                    // The pole rows collapse to a point, so their degenerate halves are left out.
                    if (r > 0) triangles.AddRange(new[] { a, c, b });
                    if (r < rings - 1) triangles.AddRange(new[] { c, d, b });
                }
            return Build("VelraRa_Ball", vertices, triangles.ToArray(), normals, uv);
        }

        public static Texture2D PixelTexture(Color32 baseColor, Color32 dark, Color32 accent, int seed)
        {
            // Seeded so a part looks the same on every machine and every run.
            var random = new System.Random(seed);
            var pixels = new Color32[16 * 16];
            for (int i = 0; i < pixels.Length; i++)
            {
                double roll = random.NextDouble();
                // A single roll per pixel gives about 5% accent, 20% dark and 75% base.
                pixels[i] = roll < 0.05 ? accent : roll < 0.25 ? dark : baseColor;
            }
            var texture = new Texture2D(16, 16);
            texture.filterMode = FilterMode.Point;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        private static Mesh Build(string name, Vector3[] vertices, int[] triangles, Vector3[] normals, Vector2[] uv)
        {
            var mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices;
            // Triangles go in after vertices because Unity checks each index against the vertex
            // count already set.
            mesh.triangles = triangles;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
