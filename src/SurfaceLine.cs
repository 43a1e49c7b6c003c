/*
 * Turns a NavMesh corner list into a path line laid on the physics floor. WalkCorners walks each
 * leg in short horizontal steps, taking a floor from the vertical raycasts in FloorAt and checking
 * it against the NavMesh through the caller's NavSampler; when a leg ends at the wrong height it
 * switches to NavPiece's NavMesh-snapped points. Finish then lifts each sample to the local height
 * maximum, simplifies and rounds the line, pushes points clear of the floor and splits chords that
 * pass through floor geometry. Stats counts what happened at each stage, and every raycast reuses
 * the shared Hits buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace CapsulePath;

/// <summary>
/// The walkable leg geometry: walk the NavMesh's own polyline with a vertical
/// raycast floor per step, fall back to NavMesh-snapped points when a walk ends too
/// far from the corner, then raise, smooth and clear the line above the floor.
/// </summary>
public static class SurfaceLine
{
    public const float WalkStep = .20f;   // spacing between floor samples
    public const float StepUp = .80f;     // vertical raycast allowance UP
    public const float MaxDrop = 4f;      // and DOWN
    /// <summary>
    /// 0.45 is the Y of a unit normal tilted about 63 degrees from vertical; steeper hits are
    /// skipped.
    /// </summary>
    public const float MinNormalY = .45f; // walkable-surface normal gate
    public const float NavAgreement = .60f; // physics floor may sit this far from the NavMesh height
    public const float EndTolerance = 1.2f; // a walk ending further than this from the corner's height is rejected
    public const float Lift = .12f;       // line height above the floor
    public const float EnvelopeRadius = .30f; // path length of the local height envelope
    public const float MinClearance = .06f;   // mark above the surface
    public const float SimplifyTol = .02f;    // Douglas-Peucker tolerance
    /// <summary>
    /// Recomputed from layer names on every access; names not defined in the project add no bit.
    /// </summary>
    public static int FloorMask => LayerMask.GetMask("Default", "Terrain", "Prop");

    /// <summary>
    /// Shared by FloorAt and CutsFloor. Each call reads its hits before the next query overwrites
    /// them, and no more than 24 hits per ray are reported.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[24];

    /// <summary>
    /// Supplied by the caller: it reports whether a NavMesh point was found within radius of pos,
    /// and hit.position is then used as the NavMesh height.
    /// </summary>
    public delegate bool NavSampler(Vector3 pos, out NavMeshHit hit, float radius);

    /// <summary>One route's geometry telemetry.</summary>
    public sealed class Stats
    {
        /// <summary>
        /// Counters are only ever incremented, so one Stats instance accumulates over a whole
        /// route. Each step adds to exactly one of PhysicsSteps, NavSteps or ChordSteps, by which
        /// source gave its height.
        /// </summary>
        public int Corners, Steps, PhysicsSteps, NavSteps, ChordSteps, RejectedWalks;
        public int Raised, Split, Points;
    }

    /// <summary>
    /// The floor under horizontal position xz: a VERTICAL downward raycast (from h + up,
    /// down to h - down) to the nearest walkable surface that is not a dynamic rigidbody.
    /// No hit = no floor = reject.
    /// </summary>
    public static bool FloorAt(Vector3 xz, float h, out Vector3 floor, float up = StepUp, float down = MaxDrop)
    {
        // The ray starts up metres above h and is up + down long. Example: for h 2 with the
        // defaults, it runs from 2.8 down to -2.0, 4.8 m in all.
        int count = Physics.RaycastNonAlloc(new Vector3(xz.x, h + up, xz.z), Vector3.down, Hits,
            up + down, FloorMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue; floor = default;
        for (int i = 0; i < count; i++)
        {
            var hit = Hits[i];
            if (hit.normal.y < MinNormalY) continue; // walkable-surface gate
            var rb = hit.collider.attachedRigidbody;
            if (rb != null && !rb.isKinematic) continue; // only static geometry counts as a floor
            // RaycastNonAlloc results are unordered, so the smallest distance is searched for,
            // which gives the highest accepted surface below the ray start.
            if (hit.distance < best) { best = hit.distance; floor = hit.point; }
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// Walks the NavMesh polyline corner to corner, flooring every step (WalkPiece). A
    /// leg whose walk ends more than EndTolerance from the corner's height is rejected
    /// and replaced by NavMesh-snapped points (NavPiece).
    /// </summary>
    public static List<Vector3> WalkCorners(Vector3[] corners, NavSampler nav, Stats st)
    {
        // The capacity is a guess of eight points per corner; the list holds the start point plus
        // every point of every leg.
        var visited = new List<Vector3>(corners.Length * 8);
        if (corners.Length == 0) return visited;
        float h = corners[0].y;
        // corner 0: a floor near the NavMesh height is taken; a floor far from it must not taint h
        if (FloorAt(corners[0], corners[0].y, out var f0, StepUp, MaxDrop)
            && Mathf.Abs(f0.y - corners[0].y) <= NavAgreement) h = f0.y;
        // The start keeps the corner's XZ, with either the floored height or the NavMesh height.
        visited.Add(new Vector3(corners[0].x, h, corners[0].z));
        for (int i = 1; i < corners.Length; i++)
        {
            st.Corners++;
            // Each leg starts from the last output point, not from the raw corner, so the height
            // reached on one leg carries into the next.
            var a = visited[visited.Count - 1]; var b = corners[i];
            var seg = new List<Vector3>(32);
            // route-end gate: if the walked leg ends more than EndTolerance from the
            // NavMesh corner, the walk is REJECTED and the NavMesh points are used
            if (Mathf.Abs(WalkPiece(a, b, nav, seg, st) - b.y) > EndTolerance)
            {
                // Example: a walk ending at y 3.5 toward a corner at y 2.0 misses by 1.5 > 1.2 and
                // is replaced; a walk ending at 2.9 misses by 0.9 and stays.
                st.RejectedWalks++;
                seg.Clear(); NavPiece(a, b, nav, seg);
            }
            visited.AddRange(seg);
        }
        return visited;
    }

    /// <summary>Walk one leg in WalkStep steps of XZ distance. Each step takes the
    /// physics floor when it agrees with the NavMesh, else a floor near the NavMesh
    /// height, else the NavMesh height, and with neither floor nor NavMesh the
    /// straight leg line. Returns the last Y.</summary>
    private static float WalkPiece(Vector3 a, Vector3 b, NavSampler nav, List<Vector3> outPts, Stats st)
    {
        // Only the horizontal distance sets the step count; the height comes from the samples.
        Vector3 delta = b - a; delta.y = 0f;
        float dist = delta.magnitude;
        // Example: a 1.0 m leg gives 5 steps of 0.2 m, a 0.05 m leg gives 1 step, and a
        // zero-length leg still gives 1 step, which lands on b.
        int n = Mathf.Max(1, Mathf.CeilToInt(dist / WalkStep));
        float y = a.y; // "last good Y" carries across the whole leg
        for (int i = 1; i <= n; i++)
        {
            float t = (float)i / n;
            var xz = a + delta * t;
            float yLeg = Mathf.Lerp(a.y, b.y, t);         // fallback Y
            // The NavMesh is sampled at the previous step's height y, so the query follows the
            // walked height rather than the straight leg.
            st.Steps++;
            // nav acceptance: hit within 0.35 m XZ and inside the step-up / drop range
            var navOk = nav(new Vector3(xz.x, y, xz.z), out var navHit, 1f)
                        && Flat(navHit.position - xz) <= .35f
                        && navHit.position.y - y <= StepUp && y - navHit.position.y <= MaxDrop;
            // The physics floor wins when the NavMesh check failed or agrees within NavAgreement.
            // Example: a floor at 1.0 and a NavMesh at 1.4 differ by 0.4, so the floor is used;
            // with the NavMesh at 2.0 they differ by 1.0, so the next branch looks for a floor
            // within 0.6 of 2.0.
            if (FloorAt(xz, y, out var floor, StepUp, MaxDrop)
                && (!navOk || Mathf.Abs(floor.y - navHit.position.y) <= NavAgreement))
            { y = floor.y; st.PhysicsSteps++; }
            else if (navOk)
            {
                if (FloorAt(xz, navHit.position.y, out var onNav, NavAgreement, NavAgreement))
                { y = onNav.y; st.PhysicsSteps++; } // re-anchor on a floor near the NavMesh height
                else
                {
                    y = navHit.position.y;
                    st.NavSteps++;
                }
            }
            else
            {
                y = yLeg; st.ChordSteps++; // no floor, no nav = straight leg line
            }
            // last step stores b's XZ verbatim
            outPts.Add(i == n ? new Vector3(b.x, y, b.z) : new Vector3(xz.x, y, xz.z));
        }
        // WalkCorners compares this final height with the corner's Y to accept or reject the walk.
        return y;
    }

    // the straight leg in 0.75 m steps, each inner point snapped to a nearby NavMesh point
    private static void NavPiece(Vector3 a, Vector3 b, NavSampler nav, List<Vector3> outPts)
    {
        // Unlike WalkPiece, this uses 3D distance and interpolates the height linearly. Example: 2
        // m gives n = 3, with points at 1/3, at 2/3 and at b.
        float dist = Vector3.Distance(a, b);
        int n = Mathf.Max(1, Mathf.CeilToInt(dist / .75f));
        for (int i = 1; i <= n; i++)
        {
            var p = Vector3.Lerp(a, b, (float)i / n);
            // The last point is never snapped, so the leg ends exactly on b; an inner point moves
            // only to a NavMesh hit within 0.5 m horizontally and 0.75 m vertically.
            if (i < n && nav(p, out var navHit, 1.5f) && Flat(navHit.position - p) <= .5f
                && Mathf.Abs(navHit.position.y - p.y) <= .75f) p = navHit.position;
            outPts.Add(p);
        }
    }

    /// <summary>
    /// Horizontal length, ignoring Y.
    /// </summary>
    private static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    /// <summary>
    /// Smoothing on the floored line: every sample is raised to the highest point Y
    /// within EnvelopeRadius of path length (plus Lift); raising a sample never
    /// touches its X/Z. Then Douglas-Peucker and two Chaikin corner-cutting passes,
    /// a clearance raise against the floor, and chords that cut floor geometry are
    /// split.
    /// </summary>
    public static Vector3[] Finish(List<Vector3> floor, Stats st)
    {
        // Zero or one point cannot be smoothed and is returned as it is.
        if (floor.Count < 2) { st.Points = floor.Count; return floor.ToArray(); }
        int pcount = floor.Count;
        var cum = new float[pcount];
        // cum[i] is the path length from the first sample to sample i, used for the envelope
        // window.
        for (int i = 1; i < pcount; i++) cum[i] = cum[i - 1] + Vector3.Distance(floor[i - 1], floor[i]);
        var raised = new List<Vector3>(pcount);
        int lo = 0, hi = 0;
        for (int i = 0; i < pcount; i++)
        {
            while (cum[i] - cum[lo] > EnvelopeRadius) lo++;
            // lo and hi only move forward, and together they give the window of samples within
            // EnvelopeRadius of path length before and after i. Example: with samples 0.2 m apart
            // and a radius of 0.3, neighbours 0.2 m away are inside and those 0.4 m away are not,
            // so the window is i-1 to i+1.
            if (hi < i) hi = i;
            while (hi + 1 < pcount && cum[hi + 1] - cum[i] <= EnvelopeRadius) hi++;
            float top = floor[i].y;
            for (int k = lo; k <= hi; k++) if (floor[k].y > top) top = floor[k].y;
            // Taking the window maximum keeps the line from dipping into short hollows or passing
            // under small steps; every sample gets the same 0.12 m Lift.
            raised.Add(new Vector3(floor[i].x, top + Lift, floor[i].z));
        }
        // Simplify runs first so that Chaikin rounds the reduced corners; each Chaikin pass
        // roughly doubles the interior points.
        var smoothed = Chaikin(Chaikin(Simplify(raised, SimplifyTol)));
        // clearance: a point less than MinClearance above the floor below it is raised
        for (int i = 0; i < smoothed.Count; i++)
        {
            // The floor ray runs from 0.4 m above the point to 1 m below it; a point with no floor
            // there is left unchanged.
            var s = smoothed[i];
            if (!FloorAt(s, s.y, out var floorBelow, .4f, 1f) || s.y >= floorBelow.y + MinClearance) continue;
            smoothed[i] = new Vector3(s.x, floorBelow.y + MinClearance, s.z); st.Raised++;
        }
        var final = new List<Vector3>(smoothed.Count + 16);
        // The first point is kept as it is; AddClear appends each later point, with any fill-in
        // midpoints before it.
        final.Add(smoothed[0]);
        // each point is kept; a chord from the last kept point that cuts floor
        // geometry is split first
        for (int i = 1; i < smoothed.Count; i++) AddClear(final, final[final.Count - 1], smoothed[i], 0, st);
        st.Points = final.Count;
        return final.ToArray();
    }

    /// <summary>Recursive midpoint fill when a straight chord from <c>a</c> to <c>b</c>
    /// would cut floor geometry. Midpoints are raised above their local floor.
    /// Recursion is bounded by depth 5.
    /// </summary>
    private static void AddClear(List<Vector3> outPts, Vector3 a, Vector3 b, int depth, Stats st)
    {
        // Only depths 0 to 4 may split, so one chord ends up as at most 32 pieces with 31
        // midpoints.
        if (depth < 5 && CutsFloor(a, b))
        {
            // The midpoint's floor ray starts 0.4 m above the higher chord end and reaches 1.5 m
            // below it; a midpoint already at least MinClearance above that floor keeps its
            // height.
            var mid = (a + b) * .5f;
            // a chord that still cuts after max depth is simply accepted
            if (FloorAt(mid, Mathf.Max(a.y, b.y), out var midFloor, .4f, 1.5f) && mid.y < midFloor.y + MinClearance)
            { mid.y = midFloor.y + MinClearance; }
            st.Split++;
            // The first half is recursed first, so points are appended in path order; a is never
            // appended because it is already the list's last point.
            AddClear(outPts, a, mid, depth + 1, st); AddClear(outPts, mid, b, depth + 1, st); return;
        }
        // A clear chord, or one at the depth limit, appends only its end point.
        outPts.Add(b);
    }

    // chord a-b passes through floor-like geometry: a raycast both ways, only
    // static surfaces facing upwards count.
    private static bool CutsFloor(Vector3 a, Vector3 b)
    {
        var d = b - a;
        float l = d.magnitude;
        // A chord shorter than 1 mm counts as clear, which also avoids dividing by a near-zero
        // length.
        if (l < .001f) return false;
        int n = Physics.RaycastNonAlloc(a, d / l, Hits, l, FloorMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            // This 0.3 normal gate is looser than FloorAt's 0.45, so steeper upward-facing faces
            // also count as cuts; walls and downward-facing faces do not.
            if (Hits[i].normal.y < .3f) continue;
            var rb = Hits[i].collider.attachedRigidbody;
            if (rb != null && !rb.isKinematic) continue;
            // The first qualifying hit is enough to report a cut.
            return true;
        }
        // the reverse direction catches geometry the forward ray started inside of
        n = Physics.RaycastNonAlloc(b, -d / l, Hits, l, FloorMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            if (Hits[i].normal.y < .3f) continue;
            var rb = Hits[i].collider.attachedRigidbody;
            if (rb != null && !rb.isKinematic) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Douglas-Peucker reduction: a point is kept when it lies further than tol from
    /// the chord between its kept neighbours.
    /// </summary>
    private static List<Vector3> Simplify(List<Vector3> pts, float tol)
    {
        // With fewer than three points all are kept, returned as a new list.
        if (pts.Count < 3) return new List<Vector3>(pts);
        var keep = new bool[pts.Count];
        keep[0] = keep[pts.Count - 1] = true;
        // An explicit stack of index ranges replaces recursion: each popped range keeps its
        // farthest inner point if that point lies more than tol from the chord, and then pushes
        // both halves.
        var stack = new Stack<(int, int)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0)
        {
            var (i0, i1) = stack.Pop();
            float peak = 0f; int peakIdx = -1;
            for (int i = i0 + 1; i < i1; i++)
            {
                var d = DistToSegment(pts[i], pts[i0], pts[i1]);
                if (d > peak) { peak = d; peakIdx = i; }
            }
            // Example with tol 0.02: if the farthest inner point lies 0.015 m from the chord,
            // every inner point of that range is dropped; at 0.03 m it is kept and both halves are
            // checked.
            if (peakIdx >= 0 && peak > tol)
            { keep[peakIdx] = true; stack.Push((i0, peakIdx)); stack.Push((peakIdx, i1)); }
        }
        var o = new List<Vector3>();
        for (int i = 0; i < pts.Count; i++) if (keep[i]) o.Add(pts[i]);
        return o;
    }

    private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float len2 = ab.sqrMagnitude;
        // A zero-length segment reduces to the distance to a.
        if (len2 < 1e-8f) return Vector3.Distance(p, a);
        // The projection is clamped to 0..1, so points beyond either end are measured to that end.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>Chaikin corner cutting: each segment is cut at 1/4 from both ends, or
    /// 0.4 m from both ends when it is longer than 1.6 m. End points stay.</summary>
    private static List<Vector3> Chaikin(List<Vector3> pts)
    {
        // Fewer than three points are returned as the same list, not a copy.
        if (pts.Count < 3) return pts;
        var o = new List<Vector3>(pts.Count * 2) { pts[0] };
        for (int i = 0; i < pts.Count - 1; i++)
        {
            var a = pts[i]; var b = pts[i + 1];
            float segLen = Vector3.Distance(a, b);
            // Example: a 2 m segment gives p = 0.2, cutting 0.4 m from each end; a 1 m segment
            // gives p = 0.25, cutting 0.25 m from each end; at exactly 1.6 m both rules give 0.25.
            float p = segLen > 1.6f ? .4f / segLen : .25f;
            // The first segment skips its cut near pts[0] and the last skips its cut near the
            // final point, so both end points stay where they were.
            if (i > 0) o.Add(Vector3.Lerp(a, b, p));
            if (i < pts.Count - 2) o.Add(Vector3.Lerp(a, b, 1f - p));
        }
        o.Add(pts[pts.Count - 1]);
        return o;
    }
}
