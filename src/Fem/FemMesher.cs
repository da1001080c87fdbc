/*
 * Builds a triangle mesh for a closed polygon by laying a grid over its bounding box, clipping
 * each cell against the polygon with Clipper2 in integer coordinates, and triangulating each
 * clipped piece. Grid lines are spaced unevenly and moved onto nearby polygon vertex coordinates.
 * Nodes are shared between cells, and nodes that sit on a neighbouring cell's side are inserted
 * into each cell boundary so the pieces meet without hanging vertices. The combined triangles are
 * then flipped toward Delaunay, grouped into connected pools by shared edges, and their
 * single-owner edges are classified as free-surface or wall boundary and checked. KeepPools then
 * copies out a chosen subset of pools with renumbered nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;

namespace ChannelProfileConfig.Fem
{
    public static class FemMesher
    {
        /// <summary>
        /// Error text returned by MakeMesh whenever the token fires, so callers can tell a
        /// cancellation from a geometry failure by comparing against this value.
        /// </summary>
        public const string CancelledError = "Cancelled";

        /// <summary>
        /// A grid line moves only if the new position is closer than this fraction of its smaller
        /// neighbouring gap; because it is below one half, adjacent lines can never cross or meet.
        /// </summary>
        private const double SnapFraction = 0.45;

        /// <summary>
        /// Rounds half away from zero; the checked cast throws OverflowException instead of
        /// wrapping when a scaled coordinate leaves the long range.
        /// </summary>
        private static long Round64(double value)
        {
            return checked((long)Math.Round(value, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Orders the pair so (a, b) and (b, a) give the same undirected key, with the smaller
        /// index in the high 32 bits; for example (5, 3) becomes (3 &lt;&lt; 32) | 5.
        /// </summary>
        private static ulong EdgeKey(int a, int b)
        {
            if (a > b)
            {
                int t = a;
                a = b;
                b = t;
            }

            return ((ulong)(uint)a << 32) | (uint)b;
        }

        /// <summary>
        /// Removes near-duplicate consecutive points (including a repeated closing point) and
        /// nearly collinear vertices, then orders the loop counterclockwise, which is the
        /// orientation Triangulate expects. The collinearity test compares |cross| against eps
        /// times the two edge lengths, so it measures sideways deviation rather than raw area.
        /// </summary>
        private static List<FemPoint> Clean(List<FemPoint> p, double eps)
        {
            List<FemPoint> output = new List<FemPoint>();
            foreach (FemPoint point in p)
                if (output.Count == 0 || FemPoint.Distance(point, output[output.Count - 1]) > eps)
                    output.Add(point);
            if (output.Count > 1
                && FemPoint.Distance(output[0], output[output.Count - 1]) <= eps)
                output.RemoveAt(output.Count - 1);

            bool changed = true;
            // Only one vertex is removed per scan, because indices shift after RemoveAt; the scan
            // stops at three vertices so a loop is never reduced below a triangle.
            while (changed && output.Count > 3)
            {
                changed = false;
                for (int i = 0; i < output.Count; i++)
                {
                    FemPoint a = output[(i + output.Count - 1) % output.Count],
                        b = output[i],
                        c = output[(i + 1) % output.Count];
                    if (Math.Abs(FemPoint.Cross(b - a, c - b))
                        <= eps * (FemPoint.Distance(a, b) + FemPoint.Distance(b, c)))
                    {
                        output.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            // Shoelace sum (twice the signed area); a negative sum means clockwise order, so the
            // list is reversed.
            double signedArea = 0;
            for (int i = 0; i < output.Count; i++)
                signedArea += FemPoint.Cross(output[i], output[(i + 1) % output.Count]);
            if (signedArea < 0)
                output.Reverse();
            return output;
        }

        /// <summary>
        /// Ear clipping over an index list: each round removes the first vertex b whose corner (a,
        /// b, c) turns left by more than eps and whose triangle holds no other remaining vertex, so
        /// n vertices yield n - 2 counterclockwise triangles indexing into p. It returns false on
        /// cancellation or when no ear exists, for example in a self-touching loop; with fewer than
        /// three points it adds nothing and returns true.
        /// </summary>
        private static bool Triangulate(List<FemPoint> p, List<int[]> output,
            double eps, CancellationToken cancel)
        {
            List<int> order = Enumerable.Range(0, p.Count).ToList();
            while (order.Count > 3)
            {
                if (cancel.IsCancellationRequested)
                    return false;
                bool found = false;
                for (int offset = 0; offset < order.Count; offset++)
                {
                    int a = order[(offset + order.Count - 1) % order.Count],
                        b = order[offset],
                        c = order[(offset + 1) % order.Count];
                    // A cross product at or below eps means a reflex or straight corner, which
                    // cannot be an ear.
                    if (FemPoint.Cross(p[b] - p[a], p[c] - p[a]) <= eps)
                        continue;
                    bool contain = false;
                    // The -eps tolerance counts a vertex lying on an edge of the candidate ear as
                    // inside, so an ear is not cut through a vertex on its diagonal.
                    foreach (int k in order)
                        if (k != a && k != b && k != c
                            && FemPoint.Cross(p[b] - p[a], p[k] - p[a]) >= -eps
                            && FemPoint.Cross(p[c] - p[b], p[k] - p[b]) >= -eps
                            && FemPoint.Cross(p[a] - p[c], p[k] - p[c]) >= -eps)
                        {
                            contain = true;
                            break;
                        }
                    if (contain)
                        continue;
                    output.Add(new[] { a, b, c });
                    order.RemoveAt(offset);
                    found = true;
                    break;
                }

                if (!found)
                    return false;
            }

            if (order.Count == 3)
                output.Add(new[] { order[0], order[1], order[2] });
            return true;
        }

        /// <summary>
        /// Improves one cell's triangulation by flipping a shared diagonal whenever that lowers the
        /// largest angle of the two triangles. A shared edge is recognised as a-&gt;b in triangle i
        /// and b-&gt;a in triangle j, which holds for consistently counterclockwise input. Each
        /// pass performs at most one flip and rescans from the start, so at most 100 flips are
        /// made.
        /// </summary>
        private static void ReduceMaxAngles(List<FemPoint> p, List<int[]> triangles, double eps)
        {
            Func<int, int, int, double> angle = (apex, a, b) =>
            {
                FemPoint u = p[a] - p[apex], v = p[b] - p[apex];
                // Atan2 of |cross| and dot gives the unsigned angle in [0, π] without the
                // precision loss acos has near 0 and π.
                return Math.Atan2(Math.Abs(FemPoint.Cross(u, v)), FemPoint.Dot(u, v));
            };
            Func<int, int, int, double> maximum = (a, b, c) =>
                Math.Max(angle(a, b, c), Math.Max(angle(b, c, a), angle(c, a, b)));
            for (int pass = 0; pass < 100; pass++)
            {
                bool improved = false;
                for (int i = 0; i < triangles.Count && !improved; i++)
                    for (int k = 0; k < 3 && !improved; k++)
                    {
                        int a = triangles[i][k], b = triangles[i][(k + 1) % 3], c = triangles[i][(k + 2) % 3];
                        for (int j = i + 1; j < triangles.Count && !improved; j++)
                            for (int m = 0; m < 3; m++)
                            {
                                if (triangles[j][m] != b || triangles[j][(m + 1) % 3] != a)
                                    continue;
                                int q = triangles[j][(m + 2) % 3];
                                // Both new triangles (a, q, c) and (q, b, c) must have positive
                                // area above eps, meaning the quadrilateral a, q, b, c is convex;
                                // otherwise the flip would fold the mesh.
                                if (FemPoint.Cross(p[q] - p[a], p[c] - p[a]) <= eps
                                    || FemPoint.Cross(p[b] - p[q], p[c] - p[q]) <= eps)
                                    break;
                                // The flip must reduce the pair's maximum angle by more than 1e-9
                                // radians, which stops two nearly equal layouts from flipping back
                                // and forth.
                                if (Math.Max(maximum(a, q, c), maximum(q, b, c))
                                    >= Math.Max(maximum(a, b, c), maximum(b, a, q)) - 1e-9)
                                    break;
                                triangles[i] = new[] { a, q, c };
                                triangles[j] = new[] { q, b, c };
                                improved = true;
                                break;
                            }
                    }

                if (!improved)
                    return;
            }
        }

        /// <summary>
        /// Flips edges across the whole mesh until every interior edge passes the local Delaunay
        /// test or a work budget runs out. owners maps each undirected edge to its two triangle
        /// indices, with -1 for an empty slot and -2 marking an edge seen in three or more
        /// triangles, which is never flipped. A flip rewrites the two triangles in place, so
        /// triangle indices stay valid. It returns false only on cancellation; an exhausted budget
        /// still returns true with the mesh partly improved.
        /// </summary>
        private static bool MakeDelaunay(FemMesh mesh, double eps, CancellationToken cancel)
        {
            List<FemPoint> nodes = mesh.Nodes;
            List<FemTriangle> triangles = mesh.Triangles;
            Dictionary<ulong, int[]> owners = new Dictionary<ulong, int[]>(EdgeKeyComparer.Instance);
            // Registers triangle t on edge (a, b); a third owner turns the edge permanently to -2.
            Action<int, int, int> add = (a, b, t) =>
            {
                ulong key = EdgeKey(a, b);
                if (!owners.TryGetValue(key, out int[] owner))
                    owners[key] = owner = new[] { -1, -1 };
                if (owner[0] == -2)
                    return;
                if (owner[0] < 0)
                    owner[0] = t;
                else if (owner[1] < 0)
                    owner[1] = t;
                else
                    owner[0] = owner[1] = -2;
            };
            Action<int, int, int> remove = (a, b, t) =>
            {
                int[] owner = owners[EdgeKey(a, b)];
                if (owner[0] == t)
                    owner[0] = -1;
                else if (owner[1] == t)
                    owner[1] = -1;
            };
            for (int t = 0; t < triangles.Count; t++)
                for (int k = 0; k < 3; k++)
                    add(triangles[t][k], triangles[t][(k + 1) % 3], t);
            // Returns the third vertex of triangle t if t contains the directed edge a->b,
            // otherwise -1.
            Func<int, int, int, int> opposite = (t, a, b) =>
            {
                FemTriangle tri = triangles[t];
                for (int k = 0; k < 3; k++)
                    if (tri[k] == a && tri[(k + 1) % 3] == b)
                        return tri[(k + 2) % 3];
                return -1;
            };
            // Cotangent of the angle at apex, computed as dot over |cross|.
            Func<int, int, int, double> cot = (apex, a, b) =>
            {
                FemPoint u = nodes[a] - nodes[apex], v = nodes[b] - nodes[apex];
                return FemPoint.Dot(u, v) / Math.Abs(FemPoint.Cross(u, v));
            };
            Func<int, int, int, FemTriangle> make = (a, b, c) => new FemTriangle
            {
                N0 = a,
                N1 = b,
                N2 = c,
                Area = Math.Abs(FemPoint.Cross(nodes[b] - nodes[a], nodes[c] - nodes[a])) * 0.5,
            };

            // Every edge starts on the stack; queued mirrors the stack contents so an edge is
            // never pushed twice.
            Stack<ulong> stack = new Stack<ulong>(owners.Keys);
            HashSet<ulong> queued = new HashSet<ulong>(owners.Keys, EdgeKeyComparer.Instance);
            // Caps the number of stack pops, for example 200 triangles allow 50 * 200 + 1000 =
            // 11000 pops.
            long work = 50L * triangles.Count + 1000;
            while (stack.Count > 0 && work-- > 0)
            {
                // Checks the token only when the low ten bits of work are zero, that is once every
                // 1024 pops.
                if ((work & 1023) == 0 && cancel.IsCancellationRequested)
                    return false;
                ulong key = stack.Pop();
                queued.Remove(key);
                // Skips edges removed by an earlier flip and edges without two owners, which
                // covers boundary edges and the -2 case.
                if (!owners.TryGetValue(key, out int[] owner) || owner[0] < 0 || owner[1] < 0)
                    continue;
                // The key stores the smaller index in the high half, so a < b here; the next step
                // finds which direction the left triangle uses.
                int a = (int)(key >> 32), b = (int)(key & 0xffffffff), left = owner[0], right = owner[1];
                int apex = opposite(left, a, b);
                // If the left triangle holds b->a, swapping makes left hold a->b and right hold
                // b->a, which the flip code below assumes.
                if (apex < 0)
                {
                    int t = a;
                    a = b;
                    b = t;
                    apex = opposite(left, a, b);
                }

                int other = opposite(right, b, a);
                // Skips the flip if apex-other is already an edge, if the cotangents of the two
                // opposite angles sum to -1e-9 or more (their angles sum to no more than π, so the
                // edge is locally Delaunay), or if the quadrilateral a, other, b, apex is not
                // convex. For example, two opposite angles of 100° give cotangents of about -0.176
                // each, a sum of -0.35, so the edge is flipped.
                if (apex < 0 || other < 0 || owners.ContainsKey(EdgeKey(apex, other))
                    || cot(apex, a, b) + cot(other, b, a) >= -1e-9
                    || FemPoint.Cross(nodes[other] - nodes[a], nodes[apex] - nodes[a]) <= eps
                    || FemPoint.Cross(nodes[b] - nodes[other], nodes[apex] - nodes[other]) <= eps)
                    continue;
                // All six old edge ownerships are cleared before the shared edge is dropped, so
                // the new registrations start from clean slots.
                remove(a, b, left);
                remove(b, apex, left);
                remove(apex, a, left);
                remove(b, a, right);
                remove(a, other, right);
                remove(other, b, right);
                owners.Remove(key);
                // With left = (a, b, apex) and right = (b, a, other) both counterclockwise, the
                // new (a, other, apex) and (other, b, apex) keep that orientation.
                triangles[left] = make(a, other, apex);
                triangles[right] = make(other, b, apex);
                add(a, other, left);
                add(other, apex, left);
                add(apex, a, left);
                add(other, b, right);
                add(b, apex, right);
                add(apex, other, right);
                // The four outer edges of the quadrilateral are requeued because their opposite
                // angles changed. The new diagonal is not requeued: its opposite angles at a and b
                // now sum to less than π.
                ulong[] changed = { EdgeKey(a, other), EdgeKey(other, b), EdgeKey(b, apex), EdgeKey(apex, a) };
                foreach (ulong edge in changed)
                    if (queued.Add(edge))
                        stack.Push(edge);
            }

            return true;
        }

        /// <summary>
        /// Meshes the polygon input on an nx by ny grid and reports failure through error, with
        /// mesh always non-null. surface is the y value whose boundary edges count as free surface
        /// instead of wall.
        /// </summary>
        public static bool MakeMesh(IList<FemPoint> input, double surface, int nx, int ny,
            CancellationToken cancel, out FemMesh mesh, out string error)
        {
            mesh = new FemMesh();
            error = "";
            if (input.Count < 3 || nx < 8 || ny < 8 || nx > 256 || ny > 192)
            {
                error = "Unsupported FEM geometry or mesh size.";
                return false;
            }

            // Geometry is processed relative to the bounding box origin, but nodes are stored in
            // the input's coordinates (local point plus origin).
            FemRect bounds = FemGeometry.Bounds(input);
            FemPoint origin = bounds.Origin;
            double scale = Math.Max(bounds.Width, bounds.Height);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || bounds.Width <= 1e-7
                || bounds.Height <= 1e-7)
            {
                error = "The wetted section is too small to mesh.";
                return false;
            }
            // eps is 1e-10 of the larger side and grid is 1e-12 of it; for scale 2.0, eps is 2e-10
            // and a 2-unit extent spans 1e12 Clipper integer units, well inside the long range.
            double eps = scale * 1e-10, grid = eps * 0.01;
            List<FemPoint> local = new List<FemPoint>();
            Path64 subject = new Path64();
            foreach (FemPoint p in input)
            {
                FemPoint q = p - origin;
                local.Add(q);
                subject.Add(new Point64(Round64(q.X / grid), Round64(q.Y / grid)));
            }

            Paths64 wall = new Paths64 { subject };
            List<FemPoint> nodes = mesh.Nodes;
            // Spatial hash over coordinates quantized to eps. A lookup checks the 3 by 3
            // neighbouring buckets and reuses a node within 1.5 eps, which lets adjacent cells
            // share corners. A bucket keeps only the first node stored in it.
            Dictionary<long, Dictionary<long, int>> nodeMap = new Dictionary<long, Dictionary<long, int>>();
            Func<FemPoint, int> node = p =>
            {
                long qx = Round64(p.X / eps), qy = Round64(p.Y / eps);
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        if (nodeMap.TryGetValue(qx + ox, out Dictionary<long, int> column)
                            && column.TryGetValue(qy + oy, out int existing)
                            && FemPoint.Distance(nodes[existing] - origin, p) < eps * 1.5)
                            return existing;
                    }

                int index = nodes.Count;
                nodes.Add(p + origin);
                if (!nodeMap.TryGetValue(qx, out Dictionary<long, int> row))
                    nodeMap[qx] = row = new Dictionary<long, int>();
                if (!row.ContainsKey(qy))
                    row[qy] = index;
                return index;
            };
            double[] xs = new double[nx + 1], ys = new double[ny + 1];
            List<List<int>> loops = new List<List<int>>();
            for (int i = 0; i <= nx; i++)
                xs[i] = bounds.Width * 0.5
                    * (1 - Math.Cos(Math.PI * i / nx));
            for (int j = 0; j <= ny; j++)
                ys[j] = bounds.Height * Math.Pow((double)j / ny, 2);
            // Interior grid lines move onto nearby polygon vertex coordinates, which avoids thin
            // cells between a vertex and a close grid line.
            SnapAxis(xs, local.Select(v => v.X));
            SnapAxis(ys, local.Select(v => v.Y));

            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        error = CancelledError;
                        return false;
                    }

                    // Rect64 takes left, top, right, bottom; top is the smaller y, ys[j].
                    Rect64 clip = new Rect64(Round64(xs[i] / grid), Round64(ys[j] / grid),
                        Round64(xs[i + 1] / grid), Round64(ys[j + 1] / grid));
                    // RectClip can return several separate pieces when the polygon enters the cell
                    // more than once; each piece is meshed on its own.
                    Paths64 clipped = Clipper.RectClip(clip, wall);
                    List<List<FemPoint>> polygons = new List<List<FemPoint>>();
                    foreach (Path64 path in clipped)
                    {
                        List<FemPoint> p = new List<FemPoint>();
                        foreach (Point64 v in path)
                        {
                            long x = v.X, y = v.Y;
                            // Vertices within 2 integer units of a cell side are pulled exactly
                            // onto it, so points on a shared grid line get identical coordinates
                            // in both neighbouring cells.
                            if (Math.Abs(x - clip.left) <= 2)
                                x = clip.left;
                            if (Math.Abs(x - clip.right) <= 2)
                                x = clip.right;
                            if (Math.Abs(y - clip.top) <= 2)
                                y = clip.top;
                            if (Math.Abs(y - clip.bottom) <= 2)
                                y = clip.bottom;
                            p.Add(new FemPoint(x * grid, y * grid));
                        }

                        polygons.Add(p);
                    }

                    foreach (List<FemPoint> wet in polygons)
                    {
                        // Cleaning also makes the piece counterclockwise; pieces with fewer than
                        // three points or almost no area are dropped.
                        List<FemPoint> cell = Clean(wet, eps * 0.1);
                        if (cell.Count < 3 || FemGeometry.Area(cell) < eps * eps)
                            continue;
                        List<int> nodeLoop = new List<int>();
                        foreach (FemPoint p in cell)
                            nodeLoop.Add(node(p));
                        loops.Add(nodeLoop);
                    }
                }

            // Nodes lying on grid lines are inserted into the cell edges they touch.
            List<int>[] columns = new List<int>[nx + 1], rows = new List<int>[ny + 1];
            for (int i = 0; i <= nx; i++)
                columns[i] = new List<int>();
            for (int j = 0; j <= ny; j++)
                rows[j] = new List<int>();
            // Returns the index of a grid line within 2 eps of value, or -1. The lower bound of
            // value - 2 eps is the only candidate that needs checking.
            Func<double[], double, int> findAxis = (axis, value) =>
            {
                int at = LowerBound(axis, value - eps * 2);
                return at < axis.Length && Math.Abs(axis[at] - value) < eps * 2 ? at : -1;
            };
            // A node can lie on one column and one row at once, for example at a cell corner.
            for (int i = 0; i < nodes.Count; i++)
            {
                FemPoint p = nodes[i] - origin;
                int column = findAxis(xs, p.X), lineRow = findAxis(ys, p.Y);
                if (column >= 0)
                    columns[column].Add(i);
                if (lineRow >= 0)
                    rows[lineRow].Add(i);
            }

            foreach (List<int> column in columns)
                column.Sort((a, b) => nodes[a].Y.CompareTo(nodes[b].Y));
            foreach (List<int> lineRow in rows)
                lineRow.Sort((a, b) => nodes[a].X.CompareTo(nodes[b].X));
            // Each cell loop is rebuilt with the nodes of neighbouring cells that lie strictly
            // inside its grid-aligned edges. Without them, a neighbour's vertex on a shared side
            // would leave the two cells' triangles non-conforming.
            foreach (List<int> cell in loops)
            {
                if (cancel.IsCancellationRequested)
                {
                    error = CancelledError;
                    return false;
                }

                List<int> boundary = new List<int>();
                for (int k = 0; k < cell.Count; k++)
                {
                    int a = cell[k], b = cell[(k + 1) % cell.Count];
                    if (a == b)
                        continue;
                    boundary.Add(a);
                    FemPoint p = nodes[a] - origin, q = nodes[b] - origin;
                    List<int> added = null;
                    bool vertical = false;
                    // An edge with equal x is treated as vertical, one with equal y as horizontal;
                    // only edges on an actual grid line collect extra nodes.
                    if (Math.Abs(p.X - q.X) < eps * 2)
                    {
                        int column = findAxis(xs, p.X);
                        if (column >= 0)
                        {
                            added = columns[column];
                            vertical = true;
                        }
                    }
                    else if (Math.Abs(p.Y - q.Y) < eps * 2)
                    {
                        int lineRow = findAxis(ys, p.Y);
                        if (lineRow >= 0)
                            added = rows[lineRow];
                    }

                    if (added == null)
                        continue;
                    double from = vertical ? p.Y : p.X, to = vertical ? q.Y : q.X;
                    List<int> between = new List<int>();
                    foreach (int candidate in added)
                    {
                        FemPoint cp = nodes[candidate] - origin;
                        double value = vertical ? cp.Y : cp.X;
                        // The 2 eps margin excludes the edge's own endpoints and any node merged
                        // with them.
                        if (value > Math.Min(from, to) + eps * 2
                            && value < Math.Max(from, to) - eps * 2)
                            between.Add(candidate);
                    }

                    // Line lists are sorted ascending, so they are reversed when the edge runs
                    // toward smaller coordinates to keep the loop order.
                    if (to < from)
                        between.Reverse();
                    boundary.AddRange(between);
                }

                // A ring that visits a node twice is split there into two rings. For example, [0,
                // 1, 2, 3, 1, 4, 5] becomes outer [1, 2, 3] and inner [1, 4, 5, 0]; pieces with
                // fewer than three nodes are dropped.
                List<List<int>> rings = new List<List<int>> { boundary };
                while (rings.Count > 0)
                {
                    List<int> ring = rings[rings.Count - 1];
                    rings.RemoveAt(rings.Count - 1);
                    bool split = false;
                    Dictionary<int, int> seen = new Dictionary<int, int>();
                    for (int i = 0; i < ring.Count; i++)
                    {
                        if (seen.TryGetValue(ring[i], out int start))
                        {
                            List<int> outer = ring.GetRange(start, i - start),
                                inner = ring.GetRange(i, ring.Count - i);
                            inner.AddRange(ring.GetRange(0, start));
                            if (outer.Count >= 3)
                                rings.Add(outer);
                            if (inner.Count >= 3)
                                rings.Add(inner);
                            split = true;
                            break;
                        }

                        seen[ring[i]] = i;
                    }

                    if (split)
                        continue;
                    // Triangulate returns positions within ring, not node indices, so ring is used
                    // to map them back.
                    List<FemPoint> pts = new List<FemPoint>();
                    foreach (int n in ring)
                        pts.Add(nodes[n] - origin);
                    List<int[]> cellTriangles = new List<int[]>();
                    // Cross products are on the scale of area, so the tolerance is eps squared.
                    if (!Triangulate(pts, cellTriangles, eps * eps, cancel))
                    {
                        if (cancel.IsCancellationRequested)
                        {
                            error = CancelledError;
                            return false;
                        }

                        error = "Could not triangulate a boundary cell. Change the mesh resolution or simplify the boundary.";
                        return false;
                    }

                    ReduceMaxAngles(pts, cellTriangles, eps * eps);
                    foreach (int[] tri in cellTriangles)
                    {
                        int a = ring[tri[0]], b = ring[tri[1]], c = ring[tri[2]];
                        double area = Math.Abs(FemPoint.Cross(
                            nodes[b] - nodes[a],
                            nodes[c] - nodes[a])) * 0.5;
                        // Near-zero-area triangles are dropped, so they never reach the Delaunay
                        // pass or the area total.
                        if (area <= eps * eps)
                            continue;
                        mesh.Triangles.Add(new FemTriangle
                        {
                            N0 = a,
                            N1 = b,
                            N2 = c,
                            Area = area
                        });
                        // The running total is checked against the polygon's own area at the end.
                        mesh.Area += area;
                    }
                }
            }

            if (mesh.Triangles.Count == 0)
            {
                error = "No wet FEM elements were generated.";
                return false;
            }

            // Flip only locally non-Delaunay edges (empty-circumcircle test).
            // Boundary edges stay fixed.
            if (!MakeDelaunay(mesh, eps * eps, cancel))
            {
                error = CancelledError;
                return false;
            }

            // The limit is checked after meshing, so a mesh over the limit is built in full before
            // it is rejected.
            if (nodes.Count > 120000)
            {
                error = "The FEM mesh exceeds the node limit.";
                return false;
            }

            // uses counts triangles per undirected edge, and first holds the first triangle seen
            // on it. Union-find joins triangles that share an edge, so each root stands for one
            // connected wet region.
            Dictionary<ulong, int> uses = new Dictionary<ulong, int>(EdgeKeyComparer.Instance);
            Dictionary<ulong, int> first = new Dictionary<ulong, int>(EdgeKeyComparer.Instance);
            int[] parent = Enumerable.Range(0, mesh.Triangles.Count).ToArray();
            Func<int, int> find = i =>
            {
                while (parent[i] != i)
                {
                    // Path halving: each visited entry is pointed at its grandparent, which
                    // shortens later searches.
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }

                return i;
            };
            for (int t = 0; t < mesh.Triangles.Count; t++)
                for (int k = 0; k < 3; k++)
                {
                    FemTriangle tri = mesh.Triangles[t];
                    ulong key = EdgeKey(tri[k], tri[(k + 1) % 3]);
                    uses.TryGetValue(key, out int count);
                    uses[key] = count + 1;
                    if (first.TryGetValue(key, out int other))
                        parent[find(t)] = find(other);
                    else
                        first[key] = t;
                }

            // Pools are numbered in the order of their lowest triangle index; each pool's area
            // sums its triangles.
            Dictionary<int, int> poolMap = new Dictionary<int, int>();
            mesh.TrianglePool = new int[mesh.Triangles.Count];
            for (int i = 0; i < mesh.Triangles.Count; i++)
            {
                int root = find(i);
                if (!poolMap.TryGetValue(root, out int pool))
                {
                    pool = mesh.Pools.Count;
                    poolMap[root] = pool;
                    mesh.Pools.Add(new FemPool());
                }

                mesh.TrianglePool[i] = pool;
                mesh.Pools[pool].Area += mesh.Triangles[i].Area;
            }

            // An edge used by exactly one triangle is a boundary edge, two uses means interior,
            // and more than two is rejected.
            mesh.Fixed = new bool[nodes.Count];
            foreach (KeyValuePair<ulong, int> pair in uses)
            {
                int a = (int)(pair.Key >> 32), b = (int)(pair.Key & 0xffffffff);
                if (pair.Value > 2)
                {
                    error = "Non-manifold FEM mesh.";
                    return false;
                }

                if (pair.Value != 1)
                    continue;
                FemPoint p = nodes[a], q = nodes[b];
                // Surface edges have both endpoints within 10 eps of the given surface height.
                bool surf = Math.Abs(p.Y - surface) < eps * 10 && Math.Abs(q.Y - surface) < eps * 10;
                FemPoint mid = (p + q) * 0.5;
                double distance = double.MaxValue;
                // Distance from the edge midpoint to the nearest input segment, using the
                // projection parameter clamped to [0, 1]. A boundary edge far from the input
                // polygon means two cells failed to share a side.
                for (int i = 0; i < input.Count; i++)
                {
                    FemPoint a0 = input[i], bb = input[(i + 1) % input.Count] - a0;
                    double l = FemPoint.Dot(bb, bb);
                    // A zero-length segment uses its start point.
                    double t = l == 0 ? 0 : FemGeometry.Clamp(FemPoint.Dot(mid - a0, bb) / l, 0, 1);
                    distance = Math.Min(distance, FemPoint.Distance(mid, a0 + t * bb));
                }

                if (distance > eps * 100)
                {
                    error = string.Format("Non-conforming boundary cells: {0}–{1}, distance {2:G15}",
                        p,
                        q,
                        distance);
                    return false;
                }

                // first holds the only triangle on this edge, so its pool owns the edge.
                int pool = mesh.TrianglePool[first[pair.Key]];
                mesh.Boundary.Add(new FemEdge
                {
                    A = a,
                    B = b,
                    Surface = surf,
                    Pool = pool
                });
                // Only wall edges fix their nodes and add to the total and per-pool perimeters;
                // surface edges do neither.
                if (!surf)
                {
                    mesh.Fixed[a] = mesh.Fixed[b] = true;
                    double length = FemPoint.Distance(p, q);
                    mesh.Perimeter += length;
                    mesh.Pools[pool].Perimeter += length;
                }
            }

            foreach (FemPool pool in mesh.Pools)
                if (pool.Perimeter <= 0)
                {
                    error = "A wet region of the FEM mesh has no wall.";
                    return false;
                }

            // The mesh area must match the area of the local polygon within 0.1%, for example
            // within 0.01 when the wet area is 10.
            double wetArea = FemGeometry.Area(local);
            if (Math.Abs(mesh.Area - wetArea) > wetArea * 0.001 || mesh.Perimeter <= 0)
            {
                error = string.Format("FEM mesh area {0:G15} vs {1:G15}, perimeter {2:G15}",
                    mesh.Area,
                    wetArea,
                    mesh.Perimeter);
                return false;
            }

            mesh.Bounds = bounds;
            return true;
        }

        /// <summary>
        /// Copies the pools with keep[i] true, which needs keep to cover every pool index. Pools
        /// keep their relative order and are renumbered densely, and nodes are renumbered in the
        /// order kept triangles first use them, carrying their Fixed flag. Boundary edges of kept
        /// pools are remapped, and the total perimeter is rebuilt from the kept pools; Bounds is
        /// copied unchanged.
        /// </summary>
        public static FemMesh KeepPools(FemMesh mesh, bool[] keep)
        {
            FemMesh result = new FemMesh { Bounds = mesh.Bounds };
            int[] map = new int[mesh.Pools.Count];
            for (int i = 0; i < mesh.Pools.Count; i++)
            {
                map[i] = keep[i] ? result.Pools.Count : -1;
                if (keep[i])
                    result.Pools.Add(mesh.Pools[i]);
            }

            int[] nodeMap = new int[mesh.Nodes.Count];
            for (int i = 0; i < nodeMap.Length; i++)
                nodeMap[i] = -1;
            List<bool> fixedNodes = new List<bool>();
            // Assigns a new index on a node's first use and returns the stored one afterwards.
            Func<int, int> add = n =>
            {
                if (nodeMap[n] < 0)
                {
                    nodeMap[n] = result.Nodes.Count;
                    result.Nodes.Add(mesh.Nodes[n]);
                    fixedNodes.Add(mesh.Fixed[n]);
                }
                return nodeMap[n];
            };
            List<int> triangles = new List<int>();
            for (int t = 0; t < mesh.Triangles.Count; t++)
            {
                int pool = map[mesh.TrianglePool[t]];
                if (pool < 0)
                    continue;
                FemTriangle tri = mesh.Triangles[t];
                result.Triangles.Add(new FemTriangle
                {
                    N0 = add(tri.N0),
                    N1 = add(tri.N1),
                    N2 = add(tri.N2),
                    Area = tri.Area
                });
                result.Area += tri.Area;
                triangles.Add(pool);
            }

            result.TrianglePool = triangles.ToArray();
            result.Fixed = fixedNodes.ToArray();
            foreach (FemEdge edge in mesh.Boundary)
            {
                int pool = map[edge.Pool];
                if (pool >= 0)
                    result.Boundary.Add(new FemEdge
                    {
                        A = nodeMap[edge.A],
                        B = nodeMap[edge.B],
                        Surface = edge.Surface,
                        Pool = pool
                    });
            }

            foreach (FemPool pool in result.Pools)
                result.Perimeter += pool.Perimeter;
            return result;
        }

        private static void SnapAxis(double[] axis, IEnumerable<double> values)
        {
            double[] before = (double[])axis.Clone();
            double[] best = new double[axis.Length];
            double[] distance = new double[axis.Length];
            for (int i = 0; i < axis.Length; i++)
                distance[i] = double.MaxValue;
            foreach (double value in values)
            {
                int at = LowerBound(before, value);
                // at == Length means the value lies beyond the last line, so the last line is
                // nearest.
                if (at > 0 && (at == before.Length || value - before[at - 1] < before[at] - value))
                    at--;

                // The first and last lines are the bounding box edges and never move.
                if (at <= 0 || at >= axis.Length - 1)
                    continue;
                // The negated comparison also rejects a NaN distance.
                if (!(Math.Abs(before[at] - value) < distance[at]))
                    continue;
                distance[at] = Math.Abs(before[at] - value);
                best[at] = value;
            }

            for (int i = 1; i < axis.Length - 1; i++)
                if (distance[i] > 0
                    && distance[i] < double.MaxValue
                    && distance[i] < SnapFraction * Math.Min(
                        axis[i] - axis[i - 1],
                        axis[i + 1] - axis[i]))
                    axis[i] = best[i];
        }

        /// <summary>
        /// Binary search for the first index whose value is not below value, or Length if there is
        /// none; axis must be ascending.
        /// </summary>
        private static int LowerBound(double[] axis, double value)
        {
            int lo = 0, hi = axis.Length;
            while (lo < hi)
            {
                int middle = (lo + hi) / 2;
                if (axis[middle] < value)
                    lo = middle + 1;
                else
                    hi = middle;
            }
            return lo;
        }

        /// <summary>
        /// Hashes edge keys by taking the high 32 bits of the key times an odd 64-bit constant, so
        /// both packed node indices affect the result.
        /// </summary>
        private sealed class EdgeKeyComparer : IEqualityComparer<ulong>
        {
            public static readonly EdgeKeyComparer Instance = new EdgeKeyComparer();

            public bool Equals(ulong x, ulong y)
            {
                return x == y;
            }

            public int GetHashCode(ulong key)
            {
                return unchecked((int)(key * 0x9E3779B97F4A7C15UL >> 32));
            }
        }
    }
}
