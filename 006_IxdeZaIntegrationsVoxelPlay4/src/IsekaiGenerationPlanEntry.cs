/*
 * Immutable value records for planned generation footprints and POI anchors, compared field by
 * field so that equal plans compare and hash equal. A plan entry is either an axis-aligned
 * rectangle or, when IsRoute is set, a band HalfWidth wide around the path from Start to End,
 * bending at Via when HasVia is set. MinX to MaxZ give its inclusive bounds, and Contains tests
 * single cells. The POI entry stores only an anchor with rotation and radius and adds no geometry.
 */
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>POCO de una entrada del plan para la paridad del generador sobre datos.</summary>
    public readonly struct IsekaiGenerationPlanEntry : System.IEquatable<IsekaiGenerationPlanEntry> {
        /// <summary>
        /// Leaves Via at its default and HasVia false, so the entry is the single segment Start to
        /// End.
        /// </summary>
        public IsekaiGenerationPlanEntry(IxdeZa.Core.Content.ContentKey stableKey, IxdeZa.Core.Kernel.Hash256 candidateId, Vector2Int start, Vector2Int end, int halfWidth, bool isRoute) : this(stableKey, candidateId, start, default(Vector2Int), end, halfWidth, isRoute, false) { }
        public IsekaiGenerationPlanEntry(IxdeZa.Core.Content.ContentKey stableKey, IxdeZa.Core.Kernel.Hash256 candidateId, Vector2Int start, Vector2Int via, Vector2Int end, int halfWidth, bool isRoute, bool hasVia) {
            StableKey = stableKey;
            CandidateId = candidateId;
            Start = start;
            Via = via;
            End = end;
            HalfWidth = halfWidth;
            IsRoute = isRoute;
            HasVia = hasVia;
        }

        public IxdeZa.Core.Content.ContentKey StableKey { get; }
        public IxdeZa.Core.Kernel.Hash256 CandidateId { get; }
        public Vector2Int Start { get; }
        public Vector2Int Via { get; }
        public Vector2Int End { get; }
        public int HalfWidth { get; }
        public bool IsRoute { get; }
        public bool HasVia { get; }
        /// <summary>
        /// Bounds take the lesser of Start and End, and also Via when HasVia is set; otherwise
        /// Start is repeated, which changes nothing. They then widen by HalfWidth for routes only.
        /// Example: a route from (0,0) to (10,4) with HalfWidth 2 spans X -2..12 and Z -2..6.
        /// </summary>
        public int MinX => Mathf.Min(Mathf.Min(Start.x, End.x), HasVia ? Via.x : Start.x) - (IsRoute ? HalfWidth : 0);
        public int MaxX => Mathf.Max(Mathf.Max(Start.x, End.x), HasVia ? Via.x : Start.x) + (IsRoute ? HalfWidth : 0);
        /// <summary>
        /// Z bounds read the y component of the Vector2Int points.
        /// </summary>
        public int MinZ => Mathf.Min(Mathf.Min(Start.y, End.y), HasVia ? Via.y : Start.y) - (IsRoute ? HalfWidth : 0);
        public int MaxZ => Mathf.Max(Mathf.Max(Start.y, End.y), HasVia ? Via.y : Start.y) + (IsRoute ? HalfWidth : 0);

        /// <summary>
        /// Non-routes are the inclusive rectangle and ignore HalfWidth. A route accepts a cell
        /// whose squared distance to the first leg, or to the Via-to-End leg when present, is at
        /// most HalfWidth squared, so cells on the edge count as inside. Every accepted cell lies
        /// within the route's bounds.
        /// </summary>
        public bool Contains(int x, int z) {
            if (!IsRoute) return x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
            Vector2 p = new Vector2(x, z);
            if (DistanceToSegmentSquared(p, Start, HasVia ? Via : End) <= HalfWidth * HalfWidth) return true;
            return HasVia && DistanceToSegmentSquared(p, Via, End) <= HalfWidth * HalfWidth;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to 0..1, so points past either end
        /// measure to that endpoint. A zero-length segment uses t 0, which gives the distance to
        /// its start. Example: point (5,3) against segment (0,0)-(10,0) gives t 0.5 and a result of
        /// 9, which Contains accepts for HalfWidth 3.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector2 point, Vector2Int startValue, Vector2Int endValue) {
            Vector2 start = new Vector2(startValue.x, startValue.y), delta = new Vector2(endValue.x - startValue.x, endValue.y - startValue.y);
            float length = delta.sqrMagnitude, t = length <= Mathf.Epsilon ? 0f : Mathf.Clamp01(Vector2.Dot(point - start, delta) / length);
            return (point - (start + delta * t)).sqrMagnitude;
        }

        /// <summary>
        /// Via is compared even when HasVia is false, so otherwise equal entries that hold
        /// different unused Via values are not equal.
        /// </summary>
        public bool Equals(IsekaiGenerationPlanEntry other) { return StableKey == other.StableKey && CandidateId == other.CandidateId && Start == other.Start && Via == other.Via && End == other.End && HalfWidth == other.HalfWidth && IsRoute == other.IsRoute && HasVia == other.HasVia; }
        public override bool Equals(object obj) { return obj is IsekaiGenerationPlanEntry other && Equals(other); }
        public override int GetHashCode() { return System.HashCode.Combine(StableKey, CandidateId, Start, Via, End, HalfWidth, IsRoute, HasVia); }
    }

    /// <summary>POCO de un anclaje de POI para la paridad del generador.</summary>
    public readonly struct IsekaiPoiPlanEntry : System.IEquatable<IsekaiPoiPlanEntry> {
        /// <summary>
        /// Rotation and Radius are stored as given, with no range check.
        /// </summary>
        public IsekaiPoiPlanEntry(IxdeZa.Core.Content.ContentKey templateKey, IxdeZa.Core.Kernel.Hash256 candidateId, Vector2Int anchor, int rotation, int radius) {
            TemplateKey = templateKey;
            CandidateId = candidateId;
            Anchor = anchor;
            Rotation = rotation;
            Radius = radius;
        }

        public IxdeZa.Core.Content.ContentKey TemplateKey { get; }
        public IxdeZa.Core.Kernel.Hash256 CandidateId { get; }
        public Vector2Int Anchor { get; }
        public int Rotation { get; }
        public int Radius { get; }
        public bool Equals(IsekaiPoiPlanEntry other) { return TemplateKey == other.TemplateKey && CandidateId == other.CandidateId && Anchor == other.Anchor && Rotation == other.Rotation && Radius == other.Radius; }
        public override bool Equals(object obj) { return obj is IsekaiPoiPlanEntry other && Equals(other); }
        public override int GetHashCode() { return System.HashCode.Combine(TemplateKey, CandidateId, Anchor, Rotation, Radius); }
    }
}
