/*
 * Finds the first point along a straight move at which a sphere of the given radius touches an
 * axis-aligned box, as a fraction from 0 at start to 1 at end. TryHit checks the inputs and then
 * picks a method: a slab ray test when the radius is zero, or a sphere-against-point test when the
 * box is a single point. Otherwise it cuts the move where the center crosses any face plane and
 * solves a quadratic on each piece. A hit returns true with its fraction, and a miss returns false
 * with fraction 1.
 */
using System;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4;

public static class VoxelPlay4SphereSweep
{
    public const double MaximumMagnitude = 1_000_000;
    public static bool TryHit(AbilityVector start, AbilityVector end, double radius, AbilityVector minimum, AbilityVector maximum, out double fraction)
    {
        // Throws for NaN or infinite coordinates, any coordinate or radius above MaximumMagnitude,
        // a negative radius, or a minimum above its maximum on any axis.
        if (!Supported(start) || !Supported(end) || !Supported(minimum) || !Supported(maximum) || double.IsNaN(radius) || radius > MaximumMagnitude || radius < 0 || minimum.X > maximum.X || minimum.Y > maximum.Y || minimum.Z > maximum.Z) throw new ArgumentException("Sweep geometry must be finite, ordered and within the supported magnitude.");
        if (radius == 0) return TryRay(start, end, minimum, maximum, out fraction);
        if (minimum.X == maximum.X && minimum.Y == maximum.Y && minimum.Z == maximum.Z) return TrySphere(start, end, radius, minimum, out fraction);
        // The eight slots hold the two endpoints plus at most two face crossings on each of three
        // axes.
        Span<double> cuts = stackalloc double[8]; cuts[0] = 0; cuts[1] = 1; int count = 2;
        for (int axis = 0; axis < 3; axis++)
        {
            double s = Axis(start, axis), d = Axis(end, axis) - s;
            if (d == 0) continue;
            AddCut((Axis(minimum, axis) - s) / d, cuts, ref count); AddCut((Axis(maximum, axis) - s) / d, cuts, ref count);
        }
        // Insertion sort. Duplicate cuts stay in the list, and the to <= from check below skips
        // the empty pieces they make.
        for (int i = 1; i < count; i++) { double key = cuts[i]; int j = i - 1; while (j >= 0 && cuts[j] > key) { cuts[j + 1] = cuts[j]; j--; } cuts[j + 1] = key; }
        for (int i = 0; i < count - 1; i++)
        {
            double from = cuts[i], to = cuts[i + 1]; if (to <= from) continue;
            // No face crossing lies inside a piece, so the axes the midpoint finds inside the slab
            // stay inside for the whole piece. The terms a·t² + 2b·t + c give squared distance
            // minus r², with t measured from the start of the piece.
            double mid = (from + to) * .5; double a = 0, b = 0, c = -radius * radius;
            for (int axis = 0; axis < 3; axis++)
            {
                double s = Axis(start, axis), d = Axis(end, axis) - s, mk = s + d * mid, lo = Axis(minimum, axis), hi = Axis(maximum, axis);
                if (mk >= lo && mk <= hi) continue; double local = s + d * from - (mk < lo ? lo : hi); a += d * d; b += local * d; c += local * local;
            }
            // A non-positive c means the sphere already touches at the start of the piece.
            if (c <= 0) { fraction = from; return true; }
            // The quadratic is convex, so if it is not falling at the start of the piece (b >= 0),
            // it cannot reach zero later in that piece.
            if (a == 0 || b >= 0) continue; double disc = b * b - a * c; if (disc < 0) continue;
            // This is the smaller root, written to avoid cancellation. With local = -3, d = 1 and
            // r = 2: a = 1, b = -3, c = 5, disc = 4, so root = 5/(3+2) = 1.
            double root = c / (-b + Math.Sqrt(disc)); if (root >= 0 && root <= to - from) { fraction = Math.Min(1, from + root); return true; }
        }
        fraction = 1; return false;
    }

    static bool TrySphere(AbilityVector start, AbilityVector end, double radius, AbilityVector center, out double fraction)
    {
        fraction = 1;
        double dx = start.X - center.X, dy = start.Y - center.Y, dz = start.Z - center.Z, c = dx * dx + dy * dy + dz * dz - radius * radius;
        if (c <= 0) { fraction = 0; return true; }
        double vx = end.X - start.X, vy = end.Y - start.Y, vz = end.Z - start.Z, a = vx * vx + vy * vy + vz * vz, b = dx * vx + dy * vy + dz * vz;
        if (a == 0 || b >= 0) return false;
        double ex = end.X - center.X, ey = end.Y - center.Y, ez = end.Z - center.Z; bool inside = ex * ex + ey * ey + ez * ez <= radius * radius;
        // t is the time of closest approach, and q is r² minus the squared distance at that time,
        // so b² − a·c equals a·q. A negative q means the path misses the point.
        double t = -b / a, px = dx + vx * t, py = dy + vy * t, pz = dz + vz * t, q = radius * radius - (px * px + py * py + pz * pz); if (q < 0) return inside;
        double candidate = c / (-b + Math.Sqrt(a * q)); if (candidate > 1) return inside;
        fraction = candidate; return true;
    }

    static bool TryRay(AbilityVector start, AbilityVector end, AbilityVector minimum, AbilityVector maximum, out double fraction)
    {
        double near = 0, far = 1; fraction = 1;
        for (int axis = 0; axis < 3; axis++)
        {
            double s = Axis(start, axis), d = Axis(end, axis) - s, lo = Axis(minimum, axis), hi = Axis(maximum, axis);
            // On an axis with no motion, the path can only hit if start already lies within that
            // slab.
            if (d == 0) { if (s < lo || s > hi) return false; continue; }
            double a = (lo - s) / d, b = (hi - s) / d; if (a > b) (a, b) = (b, a);
            // near and far begin at 0 and 1, which keeps the result inside the move. A start
            // inside the box gives 0.
            near = Math.Max(near, a); far = Math.Min(far, b); if (near > far) return false;
        }
        fraction = near; return true;
    }
    static double Axis(AbilityVector value, int axis) => axis == 0 ? value.X : axis == 1 ? value.Y : value.Z;
    static bool Supported(AbilityVector p) => p.IsFinite && Math.Abs(p.X) <= MaximumMagnitude && Math.Abs(p.Y) <= MaximumMagnitude && Math.Abs(p.Z) <= MaximumMagnitude;
    /// <summary>
    /// Only values strictly between 0 and 1 are kept, because the endpoints are already listed.
    /// </summary>
    static void AddCut(double value, Span<double> cuts, ref int count) { if (value > 0 && value < 1) cuts[count++] = value; }
}
