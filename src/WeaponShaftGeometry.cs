/*
 * Estimates a weapon's shaft frame in the item root's local space from its active meshes. Readable
 * meshes give their vertices and triangle edges; unreadable ones give only their eight bounds
 * corners. A principal-component axis is turned so the wider end lies highest, then refined from
 * long, axis-parallel edges near the low end. The head's widest direction across that axis becomes
 * the edge. TryMeasure fails with a default frame on fewer than four points, on no clear axis, or
 * on a length under 0.3.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>Measures the shaft frame of a weapon from its own meshes: TryMeasure of the item root.</summary>
    public static class WeaponShaftGeometry
    {
        private struct Edge { public Vector3 a, b; }

        public static bool TryMeasure(Transform item, out WeaponShaftFrame frame)
        {
            frame = default;
            List<Vector3> points = new List<Vector3>();
            List<Edge> edges = new List<Edge>();
            bool hadMesh = false;
            // Mesh pass: active pieces only; readable meshes give their vertices and triangle edges.
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !filter.gameObject.activeInHierarchy) { continue; }
                // Maps mesh-local points into the root's space, so every later dot product and the
                // returned frame are in that space whatever the child transforms are.
                Matrix4x4 toRoot = item.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                if (!mesh.isReadable)
                {
                    // Bounds only: the 8 corners.
                    Bounds b = mesh.bounds;
                    for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        // With sx, sy and sz each -1 or +1, centre ± extents gives the eight
                        // corners. These add points but no edges, so such meshes can shape the
                        // axis but never the shaft edges.
                        points.Add(toRoot.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz))));
                    }
                    continue;
                }
                Vector3[] verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++) { verts[i] = toRoot.MultiplyPoint3x4(verts[i]); }
                points.AddRange(verts);
                int[] tris = mesh.triangles;
                // The test i + 2 < tris.Length skips a trailing partial triangle. The (e + 1) % 3
                // wraps around to give sides 0-1, 1-2 and 2-0.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        edges.Add(new Edge { a = verts[tris[i + e]], b = verts[tris[i + (e + 1) % 3]] });
                    }
                }
                hadMesh = true;
            }
            // With no active meshes, points stays empty and the method fails here.
            if (points.Count < 4) { return false; }
            Vector3 center = Mean(points);
            Vector3 axis = Principal(points, center, Vector3.zero);
            // Principal returns zero when every point equals the mean, and a squared length under
            // 0.9 catches that case.
            if (axis.sqrMagnitude < 0.9f) { return false; }
            Range(points, axis, out float lo, out float hi);
            float span = hi - lo;
            if (span < 0.3f) { return false; }
            // The wider end (the head) lies at the upper end of the axis.
            if (Spread(points, center, axis, lo, lo + (span * 0.2f)) > Spread(points, center, axis, hi - (span * 0.2f), hi))
            {
                // Compares the mean squared distance from the axis in the bottom and top 20% of
                // the span; for lo 0 and hi 1 these are [0, 0.2] and [0.8, 1]. A wider bottom
                // flips the axis.
                axis = -axis;
            }
            // Shaft axis = length-weighted direction of long (>= 30% of the length), mainly axis-parallel edges
            // that start in the lower 35%.
            Range(points, axis, out lo, out hi);
            // A flip negates and swaps lo and hi, so the range is measured again before the 35%
            // test.
            span = hi - lo;
            Vector3 direction = Vector3.zero, weighted = Vector3.zero;
            float weight = 0f;
            foreach (Edge ed in edges)
            {
                Vector3 d = ed.b - ed.a;
                float len = d.magnitude;
                // With span 1.0, edges shorter than 0.3 are skipped, as are edges more than about
                // 23 degrees off the axis (|cos| < 0.92).
                if (len < span * 0.3f || Mathf.Abs(Vector3.Dot(d / len, axis)) < 0.92f) { continue; }
                // An edge is kept only if its lower endpoint lies at or below lo + 35% of the
                // span.
                if (Mathf.Min(Vector3.Dot(ed.a, axis), Vector3.Dot(ed.b, axis)) > lo + (span * 0.35f)) { continue; }
                // Each edge is turned to point up the axis so that oppositely wound sides add
                // instead of cancelling. Because d is not normalized, longer edges count more.
                direction += (Vector3.Dot(d, axis) < 0f) ? -d : d;
                // Length-weighted midpoints; divided by the total length below, they give the
                // shaft's centre.
                weighted += (ed.a + ed.b) * 0.5f * len;
                weight += len;
            }
            Vector3 shaftCenter;
            string method;
            // Below 0.01 of qualifying edge length, the principal axis stays and the shaft centre
            // falls back to the root origin.
            if (weight > 0.01f)
            {
                axis = direction.normalized;
                shaftCenter = weighted / weight;
                method = "mesh shaft edges";
            }
            else
            {
                shaftCenter = Vector3.zero;
                method = hadMesh ? "mesh axis / attach origin" : "bounds axis / attach origin";
            }
            // The axis may now be the edge direction, so the range is measured a third time; this
            // span becomes the frame length.
            Range(points, axis, out lo, out hi);
            span = hi - lo;
            // Edge: principal direction across the axis of the upper 30% (the head).
            List<Vector3> head = points.FindAll(p => Vector3.Dot(p, axis) > lo + (span * 0.7f));
            // Head points are those above 70% of the span, and Mean of an empty list returns zero.
            Vector3 headCenter = Mean(head);
            // With the axis component removed, the result lies across the shaft, along the head's
            // widest spread.
            Vector3 edge = Principal(head, headCenter, axis);
            // Without spread across the axis, right and then up, projected onto the cross plane,
            // serve as the edge. The second covers an axis parallel to right, where the first
            // projection is zero.
            if (edge.sqrMagnitude < 0.5f)
            {
                edge = Vector3.ProjectOnPlane(Vector3.right, axis);
                edge = edge.normalized;
            }
            if (edge.sqrMagnitude < 0.5f)
            {
                edge = Vector3.ProjectOnPlane(Vector3.up, axis);
                edge = edge.normalized;
            }
            // The edge points towards the side the head sits on.
            {
                Vector3 toHead = Vector3.ProjectOnPlane(headCenter - shaftCenter, axis);
                // Offsets of the head centre from the shaft centre smaller than 0.01 (squared
                // 0.0001) keep the edge's sign as found.
                if (toHead.sqrMagnitude > 0.0001f && Vector3.Dot(edge, toHead) < 0f) { edge = -edge; }
            }
            // The butt is the shaft centre slid along the axis until its axis coordinate equals
            // lo. The rotation has edge as up and axis × edge as forward, so its local x runs
            // along the axis.
            frame = new WeaponShaftFrame
            {
                butt = shaftCenter + (axis * (lo - Vector3.Dot(shaftCenter, axis))),
                axis = axis, edge = edge,
                rotation = Quaternion.LookRotation(Vector3.Cross(axis, edge).normalized, edge),
                length = span, method = method
            };
            return true;
        }

        private static Vector3 Mean(List<Vector3> points)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in points) { sum += p; }
            return points.Count > 0 ? sum / points.Count : sum;
        }

        /// <summary>
        /// Empty input leaves lo at +infinity and hi at -infinity.
        /// </summary>
        private static void Range(List<Vector3> points, Vector3 axis, out float lo, out float hi)
        {
            lo = float.PositiveInfinity;
            hi = float.NegativeInfinity;
            foreach (Vector3 p in points)
            {
                float d = Vector3.Dot(p, axis);
                lo = Mathf.Min(lo, d);
                hi = Mathf.Max(hi, d);
            }
        }

        /// <summary>
        /// Mean squared distance from the line through center along axis, over points whose axis
        /// coordinate lies in [lo, hi]; 0 when there are none.
        /// </summary>
        private static float Spread(List<Vector3> points, Vector3 center, Vector3 axis, float lo, float hi)
        {
            float sum = 0f;
            int count = 0;
            foreach (Vector3 p in points)
            {
                float d = Vector3.Dot(p, axis);
                if (d < lo || d > hi) { continue; }
                sum += Vector3.ProjectOnPlane(p - center, axis).sqrMagnitude;
                count++;
            }
            return count > 0 ? sum / count : 0f;
        }

        /// <summary>Largest principal component of the points, optionally without the component along "exclude" (power iteration).</summary>
        private static Vector3 Principal(List<Vector3> points, Vector3 center, Vector3 exclude)
        {
            // Upper triangle of the symmetric scatter matrix. It is not divided by the count,
            // which scales the values but not the directions.
            float sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
            foreach (Vector3 point in points)
            {
                Vector3 d = point - center;
                if (exclude.sqrMagnitude > 0.5f) { d = Vector3.ProjectOnPlane(d, exclude); }
                sxx += d.x * d.x; sxy += d.x * d.y; sxz += d.x * d.z;
                syy += d.y * d.y; syz += d.y * d.z; szz += d.z * d.z;
            }
            Vector3 best = Vector3.zero;
            float bestValue = -1f;
            // A seed orthogonal to the dominant direction would never reach it. So three seeds
            // run, and the largest v·Sv picks the result.
            foreach (Vector3 seed in new[] { Vector3.right, Vector3.up, Vector3.forward })
            {
                Vector3 v = seed;
                if (exclude.sqrMagnitude > 0.5f) { v = Vector3.ProjectOnPlane(v, exclude).normalized; }
                // After 24 steps of multiplying by the matrix and normalizing, a zero matrix
                // leaves v zero.
                for (int i = 0; i < 24; i++)
                {
                    v = new Vector3(sxx * v.x + sxy * v.y + sxz * v.z, sxy * v.x + syy * v.y + syz * v.z, sxz * v.x + syz * v.y + szz * v.z).normalized;
                }
                Vector3 w = new Vector3(sxx * v.x + sxy * v.y + sxz * v.z, sxy * v.x + syy * v.y + syz * v.z, sxz * v.x + syz * v.y + szz * v.z);
                float value = Vector3.Dot(v, w);
                if (value > bestValue) { bestValue = value; best = v; }
            }
            return best.normalized;
        }
    }
}
