using System;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>One baked cylinder-or-frustum: plain arrays so any vertex stream can be copied out of it.</summary>
    public sealed class TaperedCylinder
    {
        public TaperedCylinder(Vector3[] vertices, Vector3[] normals, Vector2[] uv, int[] triangles)
        {
            Vertices = vertices;
            Normals = normals;
            Uv = uv;
            Triangles = triangles;
        }

        public Vector3[] Vertices { get; }
        public Vector3[] Normals { get; }
        public Vector2[] Uv { get; }
        public int[] Triangles { get; }
    }

    /// <summary>
    /// Pure geometry behind the strain line: a tube whose top keeps the full radius and whose
    /// bottom narrows with the hole ratio. At a ratio of 1 it is a plain cylinder.
    /// </summary>
    public static class StrainLineTaper
    {
        /// <summary>Half the cylinder's length.</summary>
        public const float HalfHeight = 1f;

        /// <summary>Radius at the top end.</summary>
        public const float CallerRadius = 0.5f;

        /// <summary>Fewer than a triangle's worth of face is not a tube.</summary>
        public const int MinimumSides = 3;

        /// <summary>The narrowest the bottom end may get, as a share of <see cref="CallerRadius"/>.</summary>
        public const float MinimumHoleRatio = 0.02f;

        /// <summary>Builds the cylinder at the given hole size.</summary>
        public static TaperedCylinder Build(float holeRatio, int sides)
        {
            // With the ratio clamped, the bottom radius is at least 0.01, so bottom-cap triangles
            // never collapse to a point.
            sides = Math.Max(MinimumSides, sides);
            holeRatio = Mathf.Clamp(holeRatio, MinimumHoleRatio, 1f);

            float innerRadius = CallerRadius * holeRatio;

            // Columns 0..sides are the two circles that form the outer face; a second block holds
            // the end caps.
            int outerCount = (sides + 1) * 2;
            // Each cap needs a centre plus sides rim vertices, the same (sides + 1) as a wall
            // circle. Example: sides 16 gives 34 + 34 = 68 vertices.
            int innerCount = (sides + 1) * 2;

            var vertices = new Vector3[outerCount + innerCount];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            // Two triangles per side for the wall and one per side for each cap: sides 16 gives 64
            // triangles, 192 indices.
            var triangles = new int[sides * 4 * 3];

            // Outer face, slanted: the normal tilts by the change in radius along the height.
            float dRadiusPerHeight = -(CallerRadius - innerRadius) / (2f * HalfHeight);
            // Worked numbers at hole ratio 0.02: inner radius 0.01, slope -0.245, length about
            // 1.030, so outU is about 0.971 and outV about -0.238. The wall leans in toward the
            // bottom, so its normal dips downward. At ratio 1 the slope is 0 and the normal lies
            // flat.
            float outLength = Mathf.Sqrt(1f + dRadiusPerHeight * dRadiusPerHeight);
            float outU = 1f / outLength;
            float outV = dRadiusPerHeight / outLength;
            // The loop runs to i == sides: the last column repeats the first position at u = 1, so
            // the texture does not wrap back to 0 across the seam.
            for (var i = 0; i <= sides; i++)
            {
                float f = (float)i / sides;
                float angle = f * 2f * Mathf.PI;
                float cosA = Mathf.Cos(angle);
                float sinA = Mathf.Sin(angle);

                int top = i * 2;
                int bottom = top + 1;
                vertices[top] = new Vector3(cosA * CallerRadius, HalfHeight, sinA * CallerRadius);
                vertices[bottom] = new Vector3(cosA * innerRadius, -HalfHeight, sinA * innerRadius);

                var normal = new Vector3(cosA * outU, outV, sinA * outU);
                normals[top] = normal;
                // The slope is constant along a column, so its top and bottom share one normal.
                normals[bottom] = normal;

                uv[top] = new Vector2(f, 1f);
                uv[bottom] = new Vector2(f, 0f);
            }

            int triCursor = 0;
            for (var i = 0; i < sides; i++)
            {
                int topA = i * 2;
                int botA = topA + 1;
                int topB = topA + 2;
                int botB = topA + 3;
                triangles[triCursor++] = topA;
                triangles[triCursor++] = topB;
                triangles[triCursor++] = botA;
                triangles[triCursor++] = topB;
                triangles[triCursor++] = botB;
                triangles[triCursor++] = botA;
            }

            // End caps, each fanned around its own centre.
            int innerTopCenter = outerCount;
            // Cap vertices are kept apart from the wall's so they can carry straight up and down
            // normals, giving a hard edge at the rim.
            int innerBottomCenter = outerCount + sides + 1;
            vertices[innerTopCenter] = new Vector3(0f, HalfHeight, 0f);
            normals[innerTopCenter] = Vector3.up;
            uv[innerTopCenter] = new Vector2(0.5f, 0.5f);
            vertices[innerBottomCenter] = new Vector3(0f, -HalfHeight, 0f);
            normals[innerBottomCenter] = Vector3.down;
            uv[innerBottomCenter] = new Vector2(0.5f, 0.5f);

            for (var i = 0; i < sides; i++)
            {
                float angle = (float)i / sides * 2f * Mathf.PI;
                float cosA = Mathf.Cos(angle);
                float sinA = Mathf.Sin(angle);

                int innerTop = innerTopCenter + 1 + i;
                int innerBottom = innerBottomCenter + 1 + i;
                vertices[innerTop] = new Vector3(cosA * CallerRadius, HalfHeight, sinA * CallerRadius);
                normals[innerTop] = Vector3.up;
                uv[innerTop] = new Vector2((cosA * 0.5f) + 0.5f, (sinA * 0.5f) + 0.5f);
                // The bottom cap uses the narrowed radius.
                vertices[innerBottom] = new Vector3(cosA * innerRadius, -HalfHeight, sinA * innerRadius);
                normals[innerBottom] = Vector3.down;
                // Cap UVs ignore the radius, so the narrowed bottom cap still spans the full
                // texture square.
                uv[innerBottom] = new Vector2((cosA * 0.5f) + 0.5f, (sinA * 0.5f) + 0.5f);
            }

            for (var i = 0; i < sides; i++)
            {
                // Cap rims have no repeated seam vertex, so the last fan triangle wraps back to
                // rim vertex 0.
                int next = (i + 1) % sides;
                triangles[triCursor++] = innerTopCenter;
                triangles[triCursor++] = innerTopCenter + 1 + next;
                triangles[triCursor++] = innerTopCenter + 1 + i;

                // The bottom fan lists its rim in the opposite order to the top one, so the two
                // caps face opposite ways.
                triangles[triCursor++] = innerBottomCenter;
                triangles[triCursor++] = innerBottomCenter + 1 + i;
                triangles[triCursor++] = innerBottomCenter + 1 + next;
            }

            return new TaperedCylinder(vertices, normals, uv, triangles);
        }
    }
}
