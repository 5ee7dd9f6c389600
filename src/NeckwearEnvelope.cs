/*
 * Computes how far a neckwear mesh must be pushed outward, around the vertical Y axis, so that it
 * sits outside a clothing mesh. The constructor checks the clothing and splits its height range
 * into 64 equal bands. For each band it stores the outline edges of every triangle clipped to that
 * band. Radius casts a horizontal ray from the axis within one band and returns the farthest edge
 * it crosses. Fit samples Radius at each neckwear vertex, keeps the largest push needed per
 * angular sector, and scales every vertex straight outward by its sector's push, leaving Y
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Action = System.Action;
using ChaosNight.Core;
using Steamworks;

namespace ChaosNight
{
    /// <summary>
    /// A vertex position; Y is the vertical axis and X and Z span the horizontal plane that the
    /// radial math works in.
    /// </summary>
    public struct NeckPoint
    {
        public double X, Y, Z;

        public NeckPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public sealed class NeckwearEnvelope
    {
        public const int HeightBands = 64;
        public const int DirectionBands = 128;
        /// <summary>
        /// Caps the vertex count of both meshes; the constructor caps clothing triangles separately
        /// at 65536.
        /// </summary>
        public const int MaximumVertices = 32768;
        /// <summary>
        /// Extra horizontal gap, in mesh units, that Fit adds beyond the clothing surface.
        /// </summary>
        public const double Clearance = 0.025;
        /// <summary>
        /// One side of a triangle clipped to a height band; Radius reads only its X and Z, as a 2D
        /// segment seen from above.
        /// </summary>
        private struct Edge { public NeckPoint A, B; }

        private readonly double minY, maxY, step;
        /// <summary>
        /// One edge list per band, indexed by Band; the constructor fills it and nothing changes it
        /// afterwards.
        /// </summary>
        private readonly List<Edge>[] slices = new List<Edge>[HeightBands];

        public NeckwearEnvelope(NeckPoint[] clothing, int[] triangles)
        {
            // Rejects fewer than three vertices, more than MaximumVertices, an index count not
            // divisible by three, or more than 65536 triangles.
            if (clothing == null || triangles == null || clothing.Length < 3 ||
                clothing.Length > MaximumVertices || triangles.Length % 3 != 0 || triangles.Length > 3 * 65536)
                throw new ArgumentException("Unsupported clothing geometry.");
            minY = double.PositiveInfinity; maxY = double.NegativeInfinity;
            foreach (NeckPoint p in clothing)
            {
                if (!Finite(p)) throw new ArgumentException("Invalid clothing vertex.");
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            // Example: Y from 0 to 1.28 gives a step of 0.02, so band k covers 0.02k up to
            // 0.02(k+1).
            step = (maxY - minY) / HeightBands;
            // A flat mesh would make step zero, and Band divides by it.
            if (step <= 1e-8) throw new ArgumentException("Clothing has no height.");
            // Every index is checked before any triangle is read, so a bad index throws instead of
            // indexing out of range.
            foreach (int index in triangles)
                if (index < 0 || index >= clothing.Length) throw new ArgumentException("Invalid clothing triangle.");
            for (int i = 0; i < HeightBands; i++) slices[i] = new List<Edge>();
            for (int t = 0; t < triangles.Length; t += 3)
            {
                NeckPoint a = clothing[triangles[t]], b = clothing[triangles[t + 1]], c = clothing[triangles[t + 2]];
                // A triangle goes into every band from the band of its lowest vertex to that of
                // its highest, so a tall triangle feeds several slices.
                int first = Band(Math.Min(a.Y, Math.Min(b.Y, c.Y))), last = Band(Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                for (int band = first; band <= last; band++)
                {
                    List<NeckPoint> clipped = new List<NeckPoint>(3) { a, b, c };
                    // The band floor and ceiling are widened by 1e-8, so a triangle lying exactly
                    // on a band boundary is not clipped away to nothing.
                    clipped = Clip(clipped, minY + band * step - 1e-8, true);
                    clipped = Clip(clipped, minY + (band + 1) * step + 1e-8, false);
                    // Stored as a closed loop of edges; a polygon clipped away entirely adds no
                    // edges.
                    for (int i = 0; i < clipped.Count; i++)
                        slices[band].Add(new Edge { A = clipped[i], B = clipped[(i + 1) % clipped.Count] });
                }
            }
        }

        /// <summary>
        /// One clipping pass against the plane Y = height, keeping points with Y &gt;= height when
        /// above is true and Y &lt;= height otherwise; each edge from previous to current that
        /// crosses the plane adds its crossing point before an inside current point is kept.
        /// </summary>
        private static List<NeckPoint> Clip(List<NeckPoint> polygon, double height, bool above)
        {
            List<NeckPoint> result = new List<NeckPoint>(6);
            if (polygon.Count == 0) return result;
            NeckPoint previous = polygon[polygon.Count - 1];
            bool previousInside = above ? previous.Y >= height : previous.Y <= height;
            foreach (NeckPoint current in polygon)
            {
                bool currentInside = above ? current.Y >= height : current.Y <= height;
                if (currentInside != previousInside)
                {
                    // The inside flags differ only when the two Y values lie on opposite sides of
                    // height, so the divisor is never zero.
                    double delta = (height - previous.Y) / (current.Y - previous.Y);
                    result.Add(new NeckPoint(previous.X + (current.X - previous.X) * delta, height, previous.Z + (current.Z - previous.Z) * delta));
                }
                if (currentInside) result.Add(current);
                previous = current; previousInside = currentInside;
            }
            return result;
        }

        /// <summary>
        /// With minY 0 and step 0.02, y = 0.05 gives band 2; y = maxY gives 64, clamped to 63 so
        /// the top vertex still has a band.
        /// </summary>
        private int Band(double y)
        {
            return Math.Max(0, Math.Min(HeightBands - 1, (int)Math.Floor((y - minY) / step)));
        }

        /// <summary>
        /// Z component of the 3D cross product of the horizontal vectors (ax, az) and (bx, bz).
        /// </summary>
        private static double Cross(double ax, double az, double bx, double bz)
        {
            return ax * bz - az * bx;
        }

        /// <summary>
        /// Returns the largest distance from the Y axis at which the ray toward (x, z) meets an
        /// edge in the band of y, or 0 when the point is on the axis, outside the clothing's height
        /// range, or when no edge is hit.
        /// </summary>
        public double Radius(double x, double y, double z)
        {
            double horizontal = Math.Sqrt(x * x + z * z);
            if (horizontal < 1e-8 || y < minY - 1e-8 || y > maxY + 1e-8) return 0;
            // Normalising the direction makes distance come out in mesh units.
            x /= horizontal; z /= horizontal;
            double best = 0;
            foreach (Edge edge in slices[Band(y)])
            {
                double dx = edge.B.X - edge.A.X, dz = edge.B.Z - edge.A.Z;
                // Solving A + s·edge = r·ray with cross products gives r = Cross(A, edge) /
                // determinant and s = Cross(A, ray) / determinant; a near-zero determinant means
                // the edge runs parallel to the ray.
                double determinant = Cross(x, z, dx, dz);
                if (Math.Abs(determinant) < 1e-10)
                {
                    // A parallel edge counts only when it lies on the ray's line, and then the
                    // larger endpoint projection onto the ray is used.
                    if (Math.Abs(Cross(edge.A.X, edge.A.Z, x, z)) < 1e-8)
                        best = Math.Max(best, Math.Max(edge.A.X * x + edge.A.Z * z, edge.B.X * x + edge.B.Z * z));
                    continue;
                }
                double distance = Cross(edge.A.X, edge.A.Z, dx, dz) / determinant;
                double along = Cross(edge.A.X, edge.A.Z, x, z) / determinant;
                // Hits behind the axis, or outside the edge's endpoints beyond a small tolerance,
                // are ignored.
                if (distance >= 0 && along >= -1e-8 && along <= 1 + 1e-8) best = Math.Max(best, distance);
            }
            return best;
        }

        /// <summary>
        /// Returns a new array and leaves the input untouched; empty input gives an empty result.
        /// </summary>
        public NeckPoint[] Fit(NeckPoint[] neckwear)
        {
            if (neckwear == null || neckwear.Length > MaximumVertices) throw new ArgumentException("Unsupported neckwear geometry.");
            double[] directional = new double[DirectionBands];
            foreach (NeckPoint p in neckwear)
            {
                if (!Finite(p)) throw new ArgumentException("Invalid neckwear vertex.");
                double horizontal = Math.Sqrt(p.X * p.X + p.Z * p.Z);
                if (horizontal < 1e-8) continue;
                double radius = Radius(p.X, p.Y, p.Z);
                if (!(radius > 0)) continue;
                // Push = clothing radius + Clearance − current distance, never below zero; a
                // vertex at 0.1 where the clothing reaches 0.12 needs 0.045.
                directional[Direction(p)] = Math.Max(directional[Direction(p)], Math.Max(0, radius + Clearance - horizontal));
            }
            NeckPoint[] result = new NeckPoint[neckwear.Length];
            for (int i = 0; i < neckwear.Length; i++)
            {
                NeckPoint p = neckwear[i];
                double horizontal = Math.Sqrt(p.X * p.X + p.Z * p.Z);
                // A vertex on the axis has no direction and is copied unchanged.
                if (horizontal < 1e-8) { result[i] = p; continue; }
                int bin = Direction(p);
                // Taking the maximum of the sector and both neighbours, wrapping between 0 and
                // 127, means a vertex near a sector border also clears the push found just across
                // it.
                double offset = Math.Max(directional[bin], Math.Max(directional[(bin + DirectionBands - 1) % DirectionBands], directional[(bin + 1) % DirectionBands]));
                // Scaling X and Z by one factor moves the vertex straight away from the axis;
                // distance 0.1 with offset 0.045 gives a scale of 1.45.
                double scale = (horizontal + offset) / horizontal;
                result[i] = new NeckPoint(p.X * scale, p.Y, p.Z * scale);
            }
            return result;
        }

        /// <summary>
        /// Maps atan2(Z, X), which lies in [−π, π], linearly onto sectors 0 to 127; an angle of
        /// exactly π would give 128, so it is clamped to 127.
        /// </summary>
        private static int Direction(NeckPoint p)
        {
            return Math.Min(DirectionBands - 1, (int)((Math.Atan2(p.Z, p.X) + Math.PI) / (2 * Math.PI) * DirectionBands));
        }

        /// <summary>
        /// NaN or infinite coordinates would corrupt the band and sector arithmetic.
        /// </summary>
        private static bool Finite(NeckPoint p)
        {
            return !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsNaN(p.Z) &&
                !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && !double.IsInfinity(p.Z);
        }
    }
}
