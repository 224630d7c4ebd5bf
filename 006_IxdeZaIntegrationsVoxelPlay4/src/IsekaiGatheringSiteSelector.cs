/*
 * Picks a gathering site near a preferred column, plus a walkable route to it from an approach
 * column. Column data comes from a caller-supplied sampler, cached and limited to a square window
 * around the preferred column. Search runs a breadth-first flood as a lazily stepped iterator,
 * yielding once per visited column and once per route step, and it reports the result through a
 * callback at the very end. TrySelect drains that iterator in one call, while SelectIncrementally
 * hands it to the caller to step through over time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Column-finite, non-wrapping site plan. A breadth-first search from the
    /// approach column visits walkable columns inside the radius whose base y
    /// differs by at most one step. A plantable column whose 3x3 neighbourhood is
    /// walkable with base y spanning at most one step is a candidate; the one
    /// nearest the preferred column wins. The route lists the visited columns
    /// from the approach column to the site.
    /// </summary>
    public static class IsekaiGatheringSiteSelector
    {
        public const string Version = "isekai-gathering-site-v1";

        /// <summary>
        /// BaseY becomes the y of site and route points and is compared between neighbours to limit
        /// step height; the sampler returns null for a column it cannot describe.
        /// </summary>
        public readonly struct Column
        {
            public Column(int baseY, bool walkable, bool plantable)
            {
                BaseY = baseY;
                Walkable = walkable;
                Plantable = plantable;
            }

            public int BaseY { get; }
            public bool Walkable { get; }
            public bool Plantable { get; }
        }

        /// <summary>
        /// Runs the whole search synchronously; if no site is found, it returns false with site at
        /// default and path empty, because the callback never ran.
        /// </summary>
        public static bool TrySelect(Vector2Int preferred, Vector2Int approach, int radius,
            Func<int, int, Column?> sample, out Vector3Int site, out Vector3Int[] path)
        {
            Vector3Int selected = default;
            Vector3Int[] route = Array.Empty<Vector3Int>();
            bool found = false;
            using IEnumerator<bool> search = SelectIncrementally(preferred, approach, radius, sample,
                (value, cells) =>
                {
                    selected = value;
                    route = cells;
                    found = true;
                });
            while (search.MoveNext())
            {
            }
            site = selected;
            path = route;
            return found;
        }

        /// <summary>
        /// Runtime lifecycle seam. Enumerating once performs exactly one finite
        /// pass and invokes onFound for a successful pass before the enumeration
        /// ends.
        /// </summary>
        public static IEnumerator<bool> SelectIncrementally(Vector2Int preferred,
            Vector2Int approach, int radius, Func<int, int, Column?> sample,
            Action<Vector3Int, Vector3Int[]> onFound)
        {
            // This method contains no yield, so these checks throw at call time, not on the first
            // MoveNext. Radius 64 allows a window of at most 129 by 129 columns.
            if (radius <= 0 || radius > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(radius));
            }
            if (sample == null)
            {
                throw new ArgumentNullException(nameof(sample));
            }
            if (onFound == null)
            {
                throw new ArgumentNullException(nameof(onFound));
            }

            return new SearchWork(Search(preferred, approach, radius, sample, onFound));
        }

        /// <summary>
        /// Preserves dispose through an exhausted iterator and rethrows inner
        /// exceptions from MoveNext; defensive disposal always runs.
        /// </summary>
        private sealed class SearchWork : IEnumerator<bool>
        {
            private IEnumerator<bool> _inner;
            public SearchWork(IEnumerator<bool> inner) { _inner = inner; }
            public bool Current => _inner != null && _inner.Current;
            object System.Collections.IEnumerator.Current => Current;
            public bool MoveNext()
            {
                if (_inner == null)
                {
                    return false;
                }
                try
                {
                    if (_inner.MoveNext())
                    {
                        return true;
                    }
                    // Exhaustion or an exception disposes the inner iterator at once, so it is
                    // released even if the caller never calls Dispose; later MoveNext calls return
                    // false.
                    Dispose();
                    return false;
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose()
            {
                IDisposable disposable = _inner as IDisposable;
                // Clearing the field before disposing makes a second Dispose a no-op and makes
                // Current read false afterwards.
                _inner = null;
                disposable?.Dispose();
            }
        }

        private static IEnumerator<bool> Search(Vector2Int preferred, Vector2Int approach,
            int radius, Func<int, int, Column?> sample,
            Action<Vector3Int, Vector3Int[]> onFound)
        {
            var cache = new Dictionary<Vector2Int, Column?>();
            // Differences are taken in long, so coordinates near the int limits cannot overflow.
            bool InWindow(Vector2Int p)
                => Math.Abs((long)p.x - preferred.x) <= radius
                && Math.Abs((long)p.y - preferred.y) <= radius;
            Column? Read(Vector2Int p)
            {
                if (!InWindow(p)) return null;
                // Null results are cached too, so sample runs at most once per column inside the
                // window and never for columns outside it.
                if (!cache.TryGetValue(p, out Column? c))
                {
                    c = sample(p.x, p.y);
                    cache.Add(p, c);
                }
                return c;
            }

            Column? start = Read(approach);
            // An unusable approach column ends the search with no yields and no callback.
            if (!start.HasValue || !start.Value.Walkable)
            {
                yield break;
            }
            var queue = new Queue<Vector2Int>();
            // parent doubles as the visited set, and the approach maps to itself so route
            // rebuilding has a stop point.
            var parent = new Dictionary<Vector2Int, Vector2Int>
            {
                [approach] = approach
            };
            var distance = new Dictionary<Vector2Int, int> { [approach] = 0 };
            queue.Enqueue(approach);
            var neighbors = new[]
            {
                Vector2Int.left, Vector2Int.right, Vector2Int.down, Vector2Int.up
            };
            bool found = false;
            Vector2Int best = default;
            long bestScore = long.MaxValue;
            while (queue.Count > 0)
            {
                Vector2Int p = queue.Dequeue();
                // Value is safe here because only in-window walkable columns are ever enqueued.
                Column c = Read(p).Value;
                if (c.Plantable)
                {
                    int minBase = c.BaseY;
                    int maxBase = c.BaseY;
                    bool platform = true;
                    // Covers the 3x3 block including p itself; neighbours need only be walkable,
                    // not reachable. The break leaves the dx loop, and the platform condition then
                    // stops the dz loop.
                    for (int dz = -1; dz <= 1 && platform; dz++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            Column? n = Read(p + new Vector2Int(dx, dz));
                            if (!n.HasValue || !n.Value.Walkable)
                            {
                                platform = false;
                                break;
                            }
                            minBase = Math.Min(minBase, n.Value.BaseY);
                            maxBase = Math.Max(maxBase, n.Value.BaseY);
                        }
                    }
                    // Squared distance to the preferred column, e.g. p (3,4) with preferred (0,0)
                    // gives 25.
                    long dx0 = (long)p.x - preferred.x;
                    long dz0 = (long)p.y - preferred.y;
                    long score = dx0 * dx0 + dz0 * dz0;
                    // Qualifies when the base spread is at most one. Ties go to fewer BFS steps
                    // from the approach, then smaller y (which is the world z), then smaller x, so
                    // the pick does not depend on queue order.
                    if (platform && (long)maxBase - minBase <= 1
                        && (!found || score < bestScore
                            || (score == bestScore && (distance[p] < distance[best]
                                || (distance[p] == distance[best]
                                    && (p.y < best.y || (p.y == best.y && p.x < best.x)))))))
                    {
                        found = true;
                        best = p;
                        bestScore = score;
                    }
                }

                foreach (Vector2Int delta in neighbors)
                {
                    Vector2Int next = p + delta;
                    // Each column is queued once, from the first 4-neighbour reaching it within
                    // one step of height; e.g. from BaseY 5, a neighbour at 7 is rejected here but
                    // may be reached later by another route.
                    if (!parent.ContainsKey(next))
                    {
                        Column? n = Read(next);
                        if (n.HasValue && n.Value.Walkable
                            && Math.Abs((long)n.Value.BaseY - c.BaseY) <= 1)
                        {
                            parent.Add(next, p);
                            distance.Add(next, distance[p] + 1);
                            queue.Enqueue(next);
                        }
                    }
                }
                yield return true;
            }
            if (!found)
            {
                yield break;
            }
            // Rebuilt from the site back to the approach through parent links, then reversed. It
            // includes both ends at their BaseY, and its length is the site's BFS distance plus
            // one.
            var path = new List<Vector3Int>();
            Vector2Int cur = best;
            while (true)
            {
                Column c = Read(cur).Value;
                path.Add(new Vector3Int(cur.x, c.BaseY, cur.y));
                if (cur == approach)
                {
                    break;
                }
                cur = parent[cur];
                yield return true;
            }
            path.Reverse();
            Column selectedColumn = Read(best).Value;
            // Fires once, after the route is complete, as the last action before the enumeration
            // ends.
            onFound(new Vector3Int(best.x, selectedColumn.BaseY, best.y), path.ToArray());
        }
    }
}
