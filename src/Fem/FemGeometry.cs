/*
 * Builds, checks and measures channel cross-section outlines as point lists. Outline turns a
 * numbered template and its parameter array, or a stored coordinate list, into a polygon. Validate
 * runs family, offset, count and parameter checks first, and only then builds that outline to test
 * its area and its height against the sludge depth. ParameterCount sets the array length both
 * methods require. The polygon helpers treat every list as closed, with the last point joining
 * back to the first.
 */
namespace ChannelProfileConfig.Fem
{
    public static class FemGeometry
    {
        /// <summary>
        /// Shape 0 and unknown shapes give 0. Under FX, shapes 3 and up take one extra trailing
        /// parameter, which Outline reads as the vertical radius; for example, shape 7 under FX
        /// needs 6 values.
        /// </summary>
        public static int ParameterCount(int shape, string family)
        {
            int count;

            switch (shape)
            {
                case 1: count = 2; break;
                case 2: count = 3; break;
                case 3: count = 1; break;
                case 4: count = 2; break;
                case 5: count = 3; break;
                case 6: case 8: count = 4; break;
                case 7: case 9: count = 5; break;
                default: count = 0; break;
            }

            if (shape >= 3 && family == "FX")
                count += 1;
            return count;
        }

        public static System.Collections.Generic.List<FemPoint> Outline(FemProfile description, int count = 1024)
        {
            // Shape 0 returns a copy of the stored coordinates, with no count or parameter checks.
            if (description.Shape == 0)
                return new System.Collections.Generic.List<FemPoint>(description.Coordinates);

            var outline = new System.Collections.Generic.List<FemPoint>();
            // An unknown shape, fewer than 3 samples or a wrong parameter count yields an empty
            // list, whose Area is 0, so Validate rejects it.
            if (description.Shape < 1 || description.Shape > 9 || count < 3) return outline;
            var p = description.Parameters;
            if (p.Length != ParameterCount(description.Shape, description.Family))
                return outline;

            // Shapes 1 and 2 make a four-point trapezoid centred on half the wider width, and
            // shape 1 reuses the top width as the bottom. Example: depth 1, top 4, bottom 2 gives
            // (0,1), (1,0), (3,0), (4,1).
            if (description.Shape < 3)
            {
                double depth = p[0], topWidth = p[1];
                double bottomWidth = description.Shape == 1 ? topWidth : p[2];
                double maxWidth = System.Math.Max(topWidth, bottomWidth);
                outline.Add(new FemPoint((maxWidth - topWidth) / 2d, depth));
                outline.Add(new FemPoint((maxWidth - bottomWidth) / 2d, 0d));
                outline.Add(new FemPoint((maxWidth + bottomWidth) / 2d, 0d));
                outline.Add(new FemPoint((maxWidth + topWidth) / 2d, depth));
                return outline;
            }

            double r = p[0];
            double rx = description.Family == "FX" ? p[p.Length - 1] : r;
            if (description.Shape == 3)
            {
                // Samples count points evenly around an ellipse centred at (r, rx), and the first
                // point is not repeated at the end.
                for (int i = 0; i < count; i++)
                {
                    double theta = 2d * System.Math.PI * i / count;
                    outline.Add(new FemPoint(r + r * System.Math.Cos(theta), rx + rx * System.Math.Sin(theta)));
                }
                return outline;
            }

            // Shapes 4 to 9 run walls from ty + ry down to ry and join them with an arc of the
            // same ellipse. Shape 5 sets its own top width. Shapes 6 to 9 also take ry and a top
            // width, and shapes 7 and 9 add a separate bottom width.
            double ty = p[1], top = 2d * r, bottom = 2d * r;
            double ry = rx;
            if (description.Shape == 5) top = p[2];
            if (description.Shape >= 6)
            {
                ry = p[2]; top = p[3];
                bottom = (description.Shape == 6 || description.Shape == 8) ? top : p[4];
            }

            double outer = System.Math.Max(2d * r, System.Math.Max(top, bottom)) / 2d;
            outline.Add(new FemPoint(outer - top / 2d, ty + ry));
            outline.Add(new FemPoint(outer - bottom / 2d, ry));
            // θ0 places the arc ends at height ry, since rx + rx·sin(π − θ0) = ry, and the clamp
            // absorbs CheckParameters' small tolerance. Example: shape 4, WL, r = 1, ty = 2 gives
            // θ0 = 0 and the points (0,3), (0,1), a lower half arc through (1,0) to (2,1), then
            // (2,1), (2,3).
            double theta0 = System.Math.Asin(Clamp((ry - rx) / rx, -1d, 1d));
            // The loop runs to count inclusive, so both arc ends are emitted.
            for (int i = 0; i <= count; i++)
            {
                double theta = System.Math.PI - theta0 + (System.Math.PI + 2d * theta0) * i / count;
                outline.Add(new FemPoint(outer + r * System.Math.Cos(theta), rx + rx * System.Math.Sin(theta)));
            }
            outline.Add(new FemPoint(outer + bottom / 2d, ry));
            outline.Add(new FemPoint(outer + top / 2d, ty + ry));
            return outline;
        }

        public static string CheckParameters(int shape, double[] parameters, string family)
        {
            // !(value > 0) also rejects NaN, because NaN fails every comparison.
            foreach (var value in parameters)
                if (!(value > 0d) || double.IsInfinity(value))
                    return "All geometry dimensions must be positive finite numbers.";
            // For shapes 6 and up, the third parameter may not exceed twice the radius, which is
            // the last parameter under FX, with a 1e-9 relative allowance. An empty result means
            // no problem was found.
            if (shape >= 6 && parameters.Length > 2)
            {
                double radius = family == "FX" ? parameters[parameters.Length - 1] : parameters[0];
                if (parameters[2] > 2d * radius * (1d + 1e-9))
                    return family == "FX"
                        ? "Segment height h2 cannot be greater than twice the vertical radius (2·Ry)."
                        : "Segment height h2 cannot be greater than twice the radius (2·R).";
            }
            return string.Empty;
        }

        public static bool Validate(FemProfile description, out string error, bool enforcePointLimit = true)
        {
            error = string.Empty;
            // finite also rejects magnitudes of 1e7 or more.
            System.Func<double, bool> finite = n => !double.IsNaN(n) && !double.IsInfinity(n) && System.Math.Abs(n) < 1e7;
            // Each check returns on its first failure through Fail, so error holds exactly one
            // message.
            if (description.Family != "WL" && description.Family != "FX") return Fail("Select WL or FX.", out error);
            if (description.Shape < 0 || description.Shape > 9) return Fail("Unknown geometry template.", out error);
            if (!finite(description.SensorX) || !finite(description.SensorY) || !finite(description.Sludge) || description.Sludge < 0)
                return Fail("Sensor offsets and sludge depth must be finite; sludge depth cannot be negative.", out error);
            if (description.Shape == 0)
            {
                int count = description.Coordinates.Length;
                if (count < 3 || count > 200000) return Fail("A profile needs 3–200,000 ordered coordinates.", out error);
                // Passing false lets a caller keep more than PointLimit points, but still no more
                // than 200,000.
                if (enforcePointLimit && count > description.PointLimit)
                    return Fail($"{description.Family} supports at most {description.PointLimit} coordinates. Simplify the profile before saving.", out error);
                foreach (var p in description.Coordinates)
                    if (!finite(p.X) || !finite(p.Y)) return Fail("Coordinates must be finite numbers.", out error);
                // The quadratic crossing test runs only up to 2048 points, and larger outlines
                // skip it.
                if (count <= 2048 && SelfIntersects(description.Coordinates))
                    return Fail("The channel outline crosses itself. List the points in order along the channel bed, from one bank to the other.", out error);
            }
            else
            {
                if (description.Parameters.Length != ParameterCount(description.Shape, description.Family))
                    return Fail("Unexpected number of geometry parameters.", out error);
                foreach (double p in description.Parameters)
                    if (!finite(p)) return Fail("All geometry dimensions must be positive finite numbers.", out error);
                string message = CheckParameters(description.Shape, description.Parameters, description.Family);
                if (message.Length > 0) return Fail(message, out error);
            }
            var outline = Outline(description, 1024);
            if (Area(outline) < 1e-12) return Fail("The channel must enclose a nonzero area.", out error);
            // When sludge is on, its depth must stay below the outline's bounding-box height.
            if (description.HasSludge && description.Sludge >= Bounds(outline).Height)
                return Fail("Sludge cannot fill the entire channel.", out error);
            return true;
        }

        private static bool Fail(string message, out string error) { error = message; return false; }

        /// <summary>
        /// Tests each pair of non-adjacent edges of the closed polygon, and skips the first and
        /// last edges because closing the polygon makes them neighbours. Crossings within 1e-10 of
        /// any endpoint are ignored, so touching vertices do not count.
        /// </summary>
        public static bool SelfIntersects(System.Collections.Generic.IList<FemPoint> p)
        {
            int n = p.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;
                    FemPoint a1 = p[i], a2 = p[(i + 1) % n], b1 = p[j], b2 = p[(j + 1) % n], hit;
                    if (BoundedIntersection(a1, a2, b1, b2, out hit) &&
                        FemPoint.Distance(hit, a1) > 1e-10 && FemPoint.Distance(hit, a2) > 1e-10 &&
                        FemPoint.Distance(hit, b1) > 1e-10 && FemPoint.Distance(hit, b2) > 1e-10)
                        return true;
                }
            return false;
        }

        private static bool BoundedIntersection(FemPoint p1, FemPoint p2, FemPoint q1, FemPoint q2, out FemPoint hit)
        {
            hit = default(FemPoint);
            // Solves p1 + t·r = q1 + u·(q2 − q1). Both t and u must lie in [0, 1], ends included.
            // Parallel or non-finite cases return false, and hit is assigned before the range
            // tests.
            FemPoint r = p2 - p1, s = q1 - q2, v = p1 - q1;
            double denominator = r.Y * s.X - r.X * s.Y;
            if (denominator == 0d || double.IsNaN(denominator) || double.IsInfinity(denominator)) return false;
            double inverse = 1d / denominator;
            double t = (s.Y * v.X - s.X * v.Y) * inverse;
            hit = p1 + r * t;
            if (t < 0d || t > 1d) return false;
            double u = (r.X * v.Y - r.Y * v.X) * inverse;
            return u >= 0d && u <= 1d;
        }

        /// <summary>
        /// Clips the closed polygon to y ≤ h. It keeps vertices at or below h and adds a point on h
        /// wherever an edge crosses it; a crossing edge always has distinct Y values, so the
        /// division cannot be by zero. Example: the square (0,0), (2,0), (2,2), (0,2) with h = 1
        /// gives (0,0), (2,0), (2,1), (0,1).
        /// </summary>
        public static System.Collections.Generic.List<FemPoint> ClipBelow(System.Collections.Generic.IList<FemPoint> p, double h)
        {
            var output = new System.Collections.Generic.List<FemPoint>();
            for (int i = 0; i < p.Count; i++)
            {
                FemPoint a = p[i], b = p[(i + 1) % p.Count];
                bool inA = a.Y <= h, inB = b.Y <= h;
                if (inA) output.Add(a);
                if (inA != inB) output.Add(new FemPoint(a.X + (b.X - a.X) * (h - a.Y) / (b.Y - a.Y), h));
            }
            return output;
        }

        /// <summary>
        /// Keeps y ≥ level by mirroring Y, clipping below −level and mirroring back, so vertices
        /// exactly on level survive.
        /// </summary>
        public static System.Collections.Generic.List<FemPoint> ClipAbove(System.Collections.Generic.IList<FemPoint> polygon, double level)
        {
            var reflected = new System.Collections.Generic.List<FemPoint>(polygon.Count);
            foreach (var p in polygon) reflected.Add(new FemPoint(p.X, -p.Y));
            var clipped = ClipBelow(reflected, -level);
            for (int i = 0; i < clipped.Count; i++)
                clipped[i] = new FemPoint(clipped[i].X, -clipped[i].Y);
            return clipped;
        }

        /// <summary>
        /// Uses the shoelace formula. The absolute value makes either winding positive, and an
        /// empty list gives 0.
        /// </summary>
        public static double Area(System.Collections.Generic.IList<FemPoint> p)
        {
            double sum = 0d;
            for (int i = 0; i < p.Count; i++)
            {
                FemPoint a = p[i], b = p[(i + 1) % p.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return System.Math.Abs(sum) / 2d;
        }

        public static FemRect Bounds(System.Collections.Generic.IList<FemPoint> p)
        {
            FemRect b = new FemRect();
            // An empty list returns a default rectangle.
            if (p.Count == 0) return b;
            b.MinX = b.MaxX = p[0].X; b.MinY = b.MaxY = p[0].Y;
            foreach (FemPoint q in p)
            {
                b.MinX = System.Math.Min(b.MinX, q.X); b.MaxX = System.Math.Max(b.MaxX, q.X);
                b.MinY = System.Math.Min(b.MinY, q.Y); b.MaxY = System.Math.Max(b.MaxY, q.Y);
            }
            return b;
        }

        public static double Clamp(double value, double low, double high)
        {
            return value < low ? low : value > high ? high : value;
        }

        /// <summary>
        /// Returns log(1 + x) while correcting the rounding in 1 + x. If y rounds to 1 the result
        /// is x; otherwise log(y) is scaled by x / (y − 1).
        /// </summary>
        public static double Log1p(double x)
        {
            double y = 1d + x;
            return y == 1d ? x : System.Math.Log(y) * x / (y - 1d);
        }
    }
}
