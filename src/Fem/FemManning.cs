/*
 * Estimates, for a range of water levels in a channel profile, the ratio of mean velocity to the
 * surface velocity seen by a radar sensor above the water (the k-factor). Calculate validates the
 * options, then solves each level in parallel through SolveLevel, writing only that level's slot
 * in shared arrays. SolveLevel meshes the wet section, keeps the pools that matter to the beam
 * footprint, derives Manning n, hydraulic radius and mean velocity, and builds a log-law eddy
 * viscosity from matched roughness lengths. It then solves the FEM field, rescales it to the
 * Manning mean and averages it over the footprint. Levels that fail get k-factors interpolated
 * from solved neighbours, and the flags collected along the way become warnings and debug text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ChannelProfileConfig.Fem
{
    /// <summary>Manning n for wall segments whose midpoint x lies between From and To.</summary>
    public sealed class FemRoughnessZone
    {
        /// <summary>
        /// Both bounds are inclusive in WallRoughness, and Validate requires finite values with To
        /// greater than From.
        /// </summary>
        public double From;
        public double To;
        /// <summary>
        /// Must pass ValidN, so it lies between MinN and MaxN.
        /// </summary>
        public double N;
    }

    /// <summary>
    /// Inputs to Calculate; Validate enforces the ranges noted below before any solving starts.
    /// </summary>
    public class ManningOptions
    {
        /// <summary>
        /// Used for walls outside every zone, for pools without wall edges, and for sludge when
        /// SludgeRoughness is NaN; it is also copied to FemEstimateResult.ManningN.
        /// </summary>
        public double Roughness = .025;
        public double EnergySlope = .001;         // m/m
        public double MinLevel = .2;
        public double MaxLevel = 1.9;
        public List<FemRoughnessZone> Zones = new List<FemRoughnessZone>();
        /// <summary>
        /// NaN means sludge-bottom edges use Roughness like any other wall.
        /// </summary>
        public double SludgeRoughness = double.NaN;
        /// <summary>
        /// Base mesh cells across (16-128) and, below, down (12-96); the refinement check solves
        /// again at twice both counts.
        /// </summary>
        public int Nx = 64;
        public int Ny = 48;
        /// <summary>
        /// Levels run evenly from MinLevel to MaxLevel inclusive; Validate allows 2-80, so Count -
        /// 1 is never zero.
        /// </summary>
        public int Count = 20;
        /// <summary>
        /// When true, each level is solved a second time on the doubled mesh and that refined
        /// result is kept.
        /// </summary>
        public bool CheckRefinement = true;
        /// <summary>
        /// The value is still capped at the processor count and at Count.
        /// </summary>
        public int WorkerCount = 0;               // 0 = one worker per processor
        /// <summary>
        /// The first zone in list order whose inclusive range holds x wins: with zones [0,1] n=.03
        /// and [1,2] n=.04, x=1 gets .03.
        /// </summary>
        public double WallRoughness(double x)
        {
            foreach (var z in Zones) if (x >= z.From && x <= z.To) return z.N;
            return Roughness;
        }
    }

    /// <summary>Colour map of the velocity field normalized by its maximum.</summary>
    public sealed class FemHeatmap
    {
        /// <summary>
        /// MinSize is the floor for the shorter side of very wide or very tall sections.
        /// </summary>
        public const int MaxWidth = 640, MaxHeight = 380, MinSize = 24;
        public int Width, Height;
        /// <summary>
        /// Row-major, Width*Height entries, row 0 at the top (MaxY); NaN marks pixels outside the
        /// mesh, other values lie in 0..1.
        /// </summary>
        public float[] Values;
        /// <summary>
        /// Section coordinates of the image edges, with Top set to the mesh's MaxY.
        /// </summary>
        public double Left, Right, Top, Bottom;
    }

    /// <summary>FEM result for one calibration level.</summary>
    public sealed class HydraulicLevel
    {
        public double Level;
        public double Area, Perimeter;
        /// <summary>
        /// Number of pools left after SelectPools; InterpolatedLevel sets 0.
        /// </summary>
        public int Pools = 1;
        public double MeanVelocity;
        public double SurfaceVelocity;
        public double HydraulicRadius;
        public double KFactor;                    // mean velocity / footprint surface velocity
        public double RoughnessLength;            // roughness height matched at the computed hydraulic radius
        /// <summary>
        /// SolveLevel divides the FEM velocity field by this value.
        /// </summary>
        public double ClosureScale;               // FEM mean velocity / Manning mean velocity
        public double Residual;                   // relative solver residual
        /// <summary>
        /// Stays 0 when refinement is not checked; NaN when the base mesh failed but the refined
        /// one solved.
        /// </summary>
        public double RefinementChange;           // relative k-factor change between base and refined mesh
        public double Reynolds;                   // 4 R V / nu
        public double FootprintWidth;             // wet beam intersection, m
        public double ManningN;                   // conveyance equivalent for all pools
        public double MaxVelocity;                // of the scaled velocity field
        public int Nodes, Elements, Iterations;
        public int IgnoredPools;
        public double IgnoredShare;               // conveyance share of the ignored pools
        /// <summary>
        /// Set only when the base mesh failed and the refined mesh still solved the level.
        /// </summary>
        public string BaseMeshError;
        public FemHeatmap Heatmap;
        public FemRect Bounds;
        public bool Interpolated;                 // true => k-factor interpolated, geometry values unavailable
        public bool FromNearestLevel;             // k-factor taken from the nearest solved level
    }

    public sealed class FemEstimateResult
    {
        /// <summary>
        /// Both constants are written into the first two CSV columns by FemReport.
        /// </summary>
        public const string MethodName = "manning-fem";
        public const int ModelVersion = 1;

        public bool Cancelled;
        public double ManningN;
        public double Slope;
        public int MeshX, MeshY;
        public bool RefinementChecked;
        public List<HydraulicLevel> Hydraulics = new List<HydraulicLevel>();
        public string Warning = "";
        public string DebugInfo = "";
        public string Error = "";
        /// <summary>
        /// Fail clears Hydraulics, so any failed run reports false here.
        /// </summary>
        public bool Succeeded => !Cancelled && string.IsNullOrEmpty(Error) && Hydraulics.Count > 0;
    }

    /// <summary>
    /// Runs the pipeline with a log-law closure:
    /// profile and radar — mesh &amp; solve — per-level k-factor — Manning reconciliation.
    /// </summary>
    public static class ManningEstimator
    {
        /// <summary>
        /// Kappa is the von Kármán constant; Viscosity is the kinematic viscosity (m²/s), used as
        /// the molecular floor of the eddy viscosity and in the Reynolds number.
        /// </summary>
        const double Gravity = 9.80665, Kappa = .41, Viscosity = 1e-6;
        /// <summary>
        /// Footprint half-width is (SensorY - level)·tan 6°: with the sensor 1 m above the water
        /// that is about 0.105 m.
        /// </summary>
        const double BeamHalfAngleDegrees = 6;

        /// <summary>A pool the beam does not reach is ignored if it carries less than 0.1 % of the conveyance.</summary>
        public const double MinPoolShare = .001;
        /// <summary>
        /// Inclusive range accepted by ValidN for every roughness input.
        /// </summary>
        public const double MinN = .008, MaxN = .15;

        /// <summary>Manning: v = R^{2/3} sqrt(S) / n.</summary>
        public static double ManningVelocity(double radius, double n, double slope) => Math.Pow(radius, 2 / 3.0) * Math.Sqrt(slope) / n;

        /// <summary>Roughness length whose log-law mean velocity matches Manning n at the given radius.</summary>
        public static double MatchedRoughnessLength(double radius, double n)
        {
            // Manning gives V/u* = R^{1/6}/(n√g) with u* = √(gRS), so constant is κ times that
            // ratio; the bisection finds t = ln(z0/R) where the log-law expression equals it.
            double constant = Kappa * Math.Pow(radius, 1 / 6.0) / (n * Math.Sqrt(Gravity));
            double lo = -100, hi = 20; // z0 = R*e^t is overflow-safe and monotonic for z0 in (0,R)
            // The expression falls as t grows, so a value above constant means z0 is still too
            // small and lo moves up; 100 halvings of the 120-wide interval reach double precision.
            for (int iter = 0; iter < 100; iter++)
            {
                double mid = .5 * (lo + hi), raw = Math.Exp(mid);
                if ((1 + raw) * FemGeometry.Log1p(1 / raw) - 1 > constant) lo = mid; else hi = mid;
            }
            // Example: R=0.5, n=0.025 gives constant ≈ 4.67 and z0 ≈ 1.8 mm.
            return radius * Math.Exp(.5 * (lo + hi));
        }

        /// <summary>Solves every level (optionally on a refined mesh) and fills unsolved levels from their neighbours.</summary>
        public static FemEstimateResult Calculate(FemProfile p, ManningOptions o, CancellationToken cancel, System.IProgress<int> progress = null)
        {
            // The result is seeded from the options so even failed or cancelled results carry
            // slope and mesh settings.
            var result = new FemEstimateResult { ManningN = o.Roughness, Slope = o.EnergySlope, MeshX = o.Nx, MeshY = o.Ny, RefinementChecked = o.CheckRefinement };
            if (cancel.IsCancellationRequested) { result.Cancelled = true; return result; }
            if (!Validate(p, o, out string error)) return Fail(result, error);
            // The 1024-point outline is built once and passed to every SolveLevel call.
            var full = FemGeometry.Outline(p, 1024);
            // Each parallel iteration writes only index i of these three arrays.
            var levels = new HydraulicLevel[o.Count];
            var heights = new double[o.Count];
            var errors = new string[o.Count];
            // completed is only changed inside progressLock, because iterations finish on
            // different threads.
            int completed = 0; var progressLock = new object();

            // Concurrent levels are independent. A per-level worker handles its own
            // exceptions; shared objects are writable only at distinct indices above.
            int cpuCount = Math.Max(1, Environment.ProcessorCount);
            // Example: 8 processors, Count 20: WorkerCount 0 or 16 gives 8 workers, and Count 2
            // gives 2.
            int workers = Math.Min(o.Count, Math.Min(cpuCount, o.WorkerCount != 0 ? o.WorkerCount : cpuCount));
            Parallel.For(0, o.Count, new ParallelOptions { MaxDegreeOfParallelism = workers }, i =>
            {
                // Example: .2 to 1.9 with Count 20 steps by 1.7/19 ≈ 0.0895 m, hitting both ends
                // exactly at i=0 and i=19.
                double level = o.MinLevel + (o.MaxLevel - o.MinLevel) * i / (o.Count - 1);
                heights[i] = level;
                try
                {
                    if (cancel.IsCancellationRequested) return;
                    // The base solve renders the heatmap only when it is the result that will be
                    // kept.
                    bool baseSolved = SolveLevel(p, full, o, level, o.Nx, o.Ny, cancel, out var solved, out string baseError,
                        !o.CheckRefinement);
                    // A base failure is final without refinement or after cancellation; otherwise
                    // the refined mesh still gets a try.
                    if (!baseSolved && (!o.CheckRefinement || cancel.IsCancellationRequested)) { errors[i] = baseError; return; }
                    if (o.CheckRefinement)
                    {
                        string baseMeshError = baseSolved ? null : baseError;
                        // If both meshes fail, the base error is reported; if only the refined
                        // mesh fails, its error is prefixed.
                        if (!SolveLevel(p, full, o, level, 2 * o.Nx, 2 * o.Ny, cancel, out var refined, out string refinedError, renderImage: true)) { errors[i] = baseSolved ? "Refined mesh: " + refinedError : baseMeshError; return; }
                        // Example: base k 0.84, refined 0.80 gives |0.80-0.84|/0.80 = 0.05; NaN
                        // never trips the 5% warning.
                        refined.RefinementChange = baseSolved ? Math.Abs(refined.KFactor - solved.KFactor) / refined.KFactor : double.NaN;
                        refined.BaseMeshError = baseMeshError;
                        solved = refined;
                    }
                    levels[i] = solved;
                }
                catch (Exception e) { errors[i] = "FEM calculation failed: " + e.Message; }
                finally { if (progress != null) lock (progressLock) { completed++; if (!cancel.IsCancellationRequested) progress.Report(completed * 100 / o.Count); } }
            });
            // A cancellation during the loop discards every partial result.
            if (cancel.IsCancellationRequested) { result.Cancelled = true; return result; }
            var skipped = new List<KeyValuePair<string, List<double>>>();
            for (int i = 0; i < o.Count; i++) if (levels[i] == null)
            {
                string reason = string.IsNullOrEmpty(errors[i]) ? "The level was not solved." : errors[i];
                // Groups unsolved levels by identical reason in first-seen order; a miss from
                // FirstOrDefault is the default pair with a null Key.
                var group = skipped.FirstOrDefault(g => g.Key == reason); if (group.Key == null) skipped.Add(group = new KeyValuePair<string, List<double>>(reason, new List<double>()));
                group.Value.Add(heights[i]);
            }
            // Example output: "Levels 0.2, 0.289474 m: reason".
            string Format(KeyValuePair<string, List<double>> g) => string.Format("{0} {1} m: {2}", g.Value.Count == 1 ? "Level" : "Levels", string.Join(", ", g.Value.Select(h => h.ToString("G6"))), g.Key);
            // When no level solved, every group goes into the error and no hydraulics are
            // returned.
            if (skipped.Sum(g => g.Value.Count) == o.Count) return Fail(result, string.Join("\n", skipped.Select(Format)));
            bool largeRefinement = false, lowReynolds = false, rough = false; var ignored = new List<double>();
            // Flags come from solved levels only; interpolated entries have no geometry to test.
            foreach (var level in levels) if (level != null)
            {
                if (level.IgnoredPools > 0) ignored.Add(level.Level);
                largeRefinement |= level.RefinementChange > .05; lowReynolds |= level.Reynolds < 4000; rough |= level.RoughnessLength / level.HydraulicRadius > .1;
            }
            var interpolated = new List<double>(); var nearest = new List<double>();
            // Hydraulics keeps level order; each unsolved level is filled from its nearest solved
            // neighbours.
            for (int i = 0; i < o.Count; i++) if (levels[i] != null) result.Hydraulics.Add(levels[i]); else
            {
                int low = i - 1; while (low >= 0 && levels[low] == null) low--;
                int high = i + 1; while (high < o.Count && levels[high] == null) high++;
                // At least one solved level exists after the check above, so at most one side can
                // be missing here.
                if (low < 0 || high >= o.Count)
                {
                    // At the ends of the range the k-factor is copied from the solved level on the
                    // side that has one.
                    result.Hydraulics.Add(InterpolatedLevel(heights[i], levels[low < 0 ? high : low].KFactor, true));
                    nearest.Add(heights[i]);
                    continue;
                }
                // Example: levels .2, .3, .4 with .3 unsolved gives w = 0.5, the average of both
                // k-factors.
                double w = (heights[i] - heights[low]) / (heights[high] - heights[low]);
                result.Hydraulics.Add(InterpolatedLevel(heights[i], levels[low].KFactor + w * (levels[high].KFactor - levels[low].KFactor), false));
                interpolated.Add(heights[i]);
            }
            // Status items, most severe first.
            var warnings = new List<string>();
            if (!o.CheckRefinement) warnings.Add("Mesh refinement was not checked.");
            if (largeRefinement) warnings.Add("Some k-factors changed by more than 5% between the base and the refined mesh, so the values shown may still be a few percent off. Increase the base mesh.");
            if (lowReynolds) warnings.Add("Some levels have Re < 4,000; the turbulent closure may not apply.");
            if (rough) warnings.Add("Large inferred roughness relative to depth; calibrate against site measurements.");
            // Warnings are joined with spaces into one line in the fixed order above.
            result.Warning = string.Join(" ", warnings);
            var details = new List<string>();
            if (skipped.Count > 0)
            {
                details.Add(string.Format("Skipped {0} of {1} levels:", skipped.Sum(g => g.Value.Count), o.Count));
                details.AddRange(skipped.Select(Format));
            }
            // The 0.#% format prints MinPoolShare as 0.1%.
            if (ignored.Count > 0) details.Add(string.Format("Ignored isolated pools carrying less than {0:0.#%} of the flow at {1} {2} m.", MinPoolShare, ignored.Count == 1 ? "level" : "levels", string.Join(", ", ignored.Select(h => h.ToString("G6")))));
            if (interpolated.Count > 0) details.Add(string.Format("K-factors interpolated between the neighbouring levels at {0} {1} m.", interpolated.Count == 1 ? "level" : "levels", string.Join(", ", interpolated.Select(h => h.ToString("G6")))));
            if (nearest.Count > 0) details.Add(string.Format("K-factors taken from the nearest solved level at {0} {1} m.", nearest.Count == 1 ? "level" : "levels", string.Join(", ", nearest.Select(h => h.ToString("G6")))));
            result.DebugInfo = string.Join("\n", details);
            return result;
        }

        /// <summary>
        /// Only Level and KFactor carry values; the NaN fields mark geometry that was never
        /// computed.
        /// </summary>
        static HydraulicLevel InterpolatedLevel(double level, double kFactor, bool fromNearestLevel) => new HydraulicLevel
        {
            Level = level, KFactor = kFactor, Interpolated = true, FromNearestLevel = fromNearestLevel,
            Pools = 0, Area = double.NaN, Perimeter = double.NaN, MeanVelocity = double.NaN, SurfaceVelocity = double.NaN,
            HydraulicRadius = double.NaN, RoughnessLength = double.NaN, ClosureScale = double.NaN, Residual = double.NaN,
            RefinementChange = double.NaN, Reynolds = double.NaN, FootprintWidth = double.NaN, MaxVelocity = double.NaN,
            IgnoredShare = double.NaN, ManningN = double.NaN
        };

        /// <summary>
        /// Only the first failing group of checks sets the message; the result is true exactly when
        /// error ends empty.
        /// </summary>
        public static bool Validate(FemProfile p, ManningOptions o, out string error)
        {
            if (!FemGeometry.Validate(p, out error, false)) return false;
            // Reset after the geometry check so the later tests start from an empty message.
            error = "";
            // Levels must be strictly below the channel bank (and below the sensor) for a free surface.
            if (!ValidN(o.Roughness) || (o.Zones.Any(z => !ValidN(z.N) || !IsFinite(z.From) || !IsFinite(z.To) || z.To <= z.From)) ||
                (p.HasSludge && !double.IsNaN(o.SludgeRoughness) && !ValidN(o.SludgeRoughness)) || !IsFinite(o.EnergySlope) || o.EnergySlope <= 0 || o.EnergySlope > .05) error = "Use Manning n between 0.008 and 0.15 and an energy slope above 0 and at most 0.05 m/m.";
            else if (o.Nx < 16 || o.Nx > 128 || o.Ny < 12 || o.Ny > 96 || o.Count < 2 || o.Count > 80) error = "Use a base FEM mesh of 16x12 to 128x96 cells and 2-80 levels.";
            else if (o.WorkerCount < 0) error = "FEM worker count must be zero (automatic) or positive.";
            else
            {
                // The bottom includes the sludge layer, so an emptying level is rejected.
                var bounds = FemGeometry.Bounds(FemGeometry.Outline(p, 1024)); double bottom = bounds.MinY + (p.HasSludge ? p.Sludge : 0);
                // Example: outline bottom 0 with 0.1 m sludge requires MinLevel above 0.1;
                // MaxLevel must also stay below the bank top and SensorY, which keeps the
                // footprint width positive.
                if (!IsFinite(o.MinLevel) || !IsFinite(o.MaxLevel) || o.MinLevel <= bottom || o.MaxLevel <= o.MinLevel || o.MaxLevel >= bounds.MaxY || o.MaxLevel >= p.SensorY)
                    error = "Choose increasing levels strictly above the channel/sludge bottom and below both the bank/crown and sensor elevation.";
            }
            return error.Length == 0;
        }

        /// <summary>
        /// Clearing Hydraulics makes Succeeded false however many levels solved.
        /// </summary>
        static FemEstimateResult Fail(FemEstimateResult result, string error) { result.Error = error; result.Hydraulics.Clear(); return result; }

        static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        public static bool ValidN(double n) => IsFinite(n) && n >= MinN && n <= MaxN;

        /// <summary>Length-weighted n^1.5 composite for walls in segments of different roughness.</summary>
        static double CompositeN(IList<double> lengths, IList<double> n)
        {
            // Uniform roughness returns n exactly instead of through the powers.
            if (n.All(value => value == n[0])) return n[0];
            double power = 0, total = 0;
            for (int i = 0; i < n.Count; i++) { power += lengths[i] * Math.Pow(n[i], 1.5); total += lengths[i]; }
            // Example: equal lengths with n .02 and .04 give (0.5·(0.00283+0.008))^{2/3} ≈ 0.0309.
            return Math.Pow(power / total, 2 / 3.0);
        }

        static bool SolveLevel(FemProfile p, List<FemPoint> full, ManningOptions o, double level, int nx, int ny, CancellationToken cancel,
            out HydraulicLevel result, out string error, bool renderImage)
        {
            // result is assigned first, so callers get the partly filled level even when this
            // returns false.
            var level0 = new HydraulicLevel { Level = level }; result = level0;
            // The outline is clipped at the water level and, with sludge, at the sludge surface.
            var wet = FemGeometry.ClipBelow(full, level);
            if (p.HasSludge) wet = FemGeometry.ClipAbove(wet, FemGeometry.Bounds(full).MinY + p.Sludge);
            if (!FemMesher.MakeMesh(wet, level, nx, ny, cancel, out var mesh, out error)) return false;
            double half = (p.SensorY - level) * Math.Tan(BeamHalfAngleDegrees * Math.PI / 180);
            // SelectPools may replace mesh, so area, perimeter and every edge below come from the
            // kept pools only.
            if (!SelectPools(ref mesh, level0, p.SensorX - half, p.SensorX + half, out error)) return false;
            level0.Area = mesh.Area; level0.Perimeter = mesh.Perimeter;
            double bottom = FemGeometry.Bounds(full).MinY + p.Sludge;
            // Relative tolerance: a bottom at 250 m allows 2.5e-7.
            double wetEpsilon = 1e-9 * Math.Max(1, Math.Abs(bottom));
            double sludgeN = double.IsNaN(o.SludgeRoughness) ? o.Roughness : o.SludgeRoughness;
            var edges = new List<FemPoint[]>(); var edgePool = new List<int>();
            var lengths = new List<double>(); var edgeN = new List<double>();
            foreach (var edge in mesh.Boundary)
            {
                // The free surface carries no wall friction, so only wall edges get a roughness
                // and a z0.
                if (edge.Surface) continue;
                var a = mesh.Nodes[edge.A]; var b = mesh.Nodes[edge.B];
                // An edge counts as sludge only if both ends lie on the sludge surface.
                bool sludgeWall = p.HasSludge && Math.Abs(a.Y - bottom) <= wetEpsilon && Math.Abs(b.Y - bottom) <= wetEpsilon;
                edges.Add(new[] { a, b }); edgePool.Add(edge.Pool);
                lengths.Add(FemPoint.Distance(a, b));
                // Zones are matched at the edge midpoint.
                edgeN.Add(sludgeWall ? sludgeN : o.WallRoughness((a.X + b.X) / 2));
            }
            int pools = mesh.Pools.Count; var poolN = new double[pools];
            for (int pool = 0; pool < pools; pool++)
            {
                var sideLengths = new List<double>(); var sideN = new List<double>();
                for (int i = 0; i < edges.Count; i++) if (edgePool[i] == pool) { sideLengths.Add(lengths[i]); sideN.Add(edgeN[i]); }
                // A pool with no wall edges falls back to Roughness.
                poolN[pool] = sideN.Count > 0 ? CompositeN(sideLengths, sideN) : o.Roughness;
            }
            double conveyance = mesh.Pools.Sum(pool => pool.Conveyance);
            // Sub-areas act in parallel: n_eff = sum(K_i)/sum(K_i/n_i).
            level0.ManningN = poolN.All(value => value == poolN[0]) ? poolN[0] :
                conveyance / mesh.Pools.Select((pool, i) => pool.Conveyance / poolN[i]).Sum();
            // Hydraulic radius R = (K/A)^{3/2} from the total conveyance of the parallel sub-areas.
            level0.HydraulicRadius = Math.Pow(conveyance / mesh.Area, 1.5);
            level0.MeanVelocity = ManningVelocity(level0.HydraulicRadius, level0.ManningN, o.EnergySlope);
            level0.RoughnessLength = MatchedRoughnessLength(level0.HydraulicRadius, level0.ManningN);
            // Example: R 0.5 m and V 0.8 m/s give Re = 1.6e6.
            level0.Reynolds = 4 * level0.HydraulicRadius * level0.MeanVelocity / Viscosity;
            // Pool-local friction velocity and depth.
            var shear = new double[pools]; var poolDepth = new double[pools];
            for (int pool = 0; pool < pools; pool++)
            {
                // The pool's area over wetted perimeter serves as its depth; with 0.5 m and S
                // .001, u* = √(9.81·0.5·0.001) ≈ 0.07 m/s.
                poolDepth[pool] = mesh.Pools[pool].Area / mesh.Pools[pool].Perimeter;
                shear[pool] = Math.Sqrt(Gravity * poolDepth[pool] * o.EnergySlope);
            }
            // Edges in one pool with the same n share a z0, so each pair costs only one bisection.
            var cachedZ0 = new Dictionary<KeyValuePair<int, double>, double>();
            var z0 = new double[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                var key = new KeyValuePair<int, double>(edgePool[i], edgeN[i]);
                if (!cachedZ0.TryGetValue(key, out z0[i])) cachedZ0[key] = z0[i] = MatchedRoughnessLength(poolDepth[edgePool[i]], edgeN[i]);
            }
            // Only wall edges are indexed, so the segment returned by Distance also indexes z0.
            var wallDistance = new WallDistance(edges);
            var trianglePool = mesh.TrianglePool;
            // Eddy viscosity behaves like κ·u*·(d+z0) near a wall and falls to the molecular value
            // at the surface, where surfaceDistance is 0.
            Func<int, FemPoint, double> nu = (triangle, q) =>
            {
                int pool = trianglePool[triangle]; int segment; double d = wallDistance.Distance(q, out segment);
                // Points above the level are clamped to zero distance.
                double surfaceDistance = Math.Max(0, level - q.Y);
                return Viscosity + Kappa * shear[pool] * (d + z0[segment]) * surfaceDistance / (d + surfaceDistance);
            };
            // The driving term g·S is the streamwise gravity component per unit mass in uniform
            // flow.
            var solution = SparseFemSolver.Solve(mesh, nu, Gravity * o.EnergySlope, cancel, 6000, 1e-8);
            if (solution.Cancelled) { error = FemMesher.CancelledError; return false; }
            if (!string.IsNullOrEmpty(solution.Error)) { error = solution.Error; return false; }
            // Area-mean velocity of the raw FEM field.
            double uniform = SparseFemSolver.Integral(mesh, solution.Velocity) / mesh.Area;
            if (!IsFinite(uniform) || uniform <= 0) { error = "The FEM solution has no forward flow."; return false; }
            // Example: FEM mean 1.2 and Manning mean 0.8 give scale 1.5, so the rescaled field
            // averages 0.8.
            level0.ClosureScale = uniform / level0.MeanVelocity;
            var velocity = solution.Velocity;
            // The division changes solution.Velocity itself.
            for (int i = 0; i < velocity.Length; i++) velocity[i] /= level0.ClosureScale;
            level0.MaxVelocity = velocity.Max();
            // Backflow up to 1% of the mean velocity is tolerated as discretisation noise.
            if (velocity.Min() < -level0.MeanVelocity * .01) { error = "The FEM mesh produced negative velocities. Refine the mesh or simplify the boundary."; return false; }
            level0.SurfaceVelocity = SparseFemSolver.SurfaceMean(mesh, velocity, p.SensorX - half, p.SensorX + half, out double width);
            level0.FootprintWidth = width;
            if (level0.FootprintWidth <= 1e-9 || level0.SurfaceVelocity <= 1e-12 || !IsFinite(level0.SurfaceVelocity)) { error = "The radar footprint does not intersect a flowing free surface at this level."; return false; }
            // Example: mean 0.8 and footprint surface 0.95 give k ≈ 0.842.
            level0.KFactor = level0.MeanVelocity / level0.SurfaceVelocity;
            if (!IsFinite(level0.KFactor) || level0.KFactor <= 0) { error = "The FEM velocity ratio is invalid."; return false; }
            level0.Pools = mesh.Pools.Count;
            level0.Nodes = mesh.Nodes.Count; level0.Elements = mesh.Triangles.Count;
            level0.Iterations = solution.Iterations; level0.Residual = solution.RelativeResidual;
            level0.Bounds = mesh.Bounds;
            // The heatmap uses the rescaled field.
            if (renderImage) level0.Heatmap = Render(mesh, velocity, cancel);
            // Checked after rendering, since Render returns null when cancelled.
            if (cancel.IsCancellationRequested) { error = FemMesher.CancelledError; return false; }
            return true;
        }

        /// <summary>
        /// Keeps the pools the radar footprint reaches plus any pool carrying at least
        /// <see cref="MinPoolShare"/> of the conveyance. Fails if the footprint reaches
        /// only pools below that share.</summary>
        static bool SelectPools(ref FemMesh mesh, HydraulicLevel result, double left, double right, out string error)
        {
            error = "";
            int pools = mesh.Pools.Count;
            // A single pool needs no selection and IgnoredPools stays 0.
            if (pools < 2) return true;

            var reached = new bool[pools];
            foreach (var edge in mesh.Boundary)
            {
                if (!edge.Surface) continue;
                double x0 = mesh.Nodes[edge.A].X, x1 = mesh.Nodes[edge.B].X;
                // Counts only overlaps of positive length: footprint [0.9,1.1] and an edge from
                // 1.05 to 1.5 overlap between 1.05 and 1.1.
                if (Math.Min(right, Math.Max(x0, x1)) > Math.Max(left, Math.Min(x0, x1)))
                    reached[edge.Pool] = true;
            }

            double total = mesh.Pools.Sum(pool => pool.Conveyance);
            var keep = new bool[pools];
            bool anyReached = false, anyFlowing = false;
            for (int i = 0; i < pools; i++)
            {
                // Share is relative to the conveyance of all pools, kept or not.
                double share = mesh.Pools[i].Conveyance / total;
                bool flowing = share >= MinPoolShare;
                // A reached pool is kept even below MinPoolShare.
                keep[i] = flowing || reached[i];
                // anyFlowing only counts pools that are both reached and above the share.
                anyFlowing |= flowing && reached[i];
                anyReached |= reached[i];
                if (!keep[i])
                {
                    result.IgnoredPools++;
                    result.IgnoredShare += share;
                }
            }
            // When the footprint reaches no pool this check passes and the footprint test in
            // SolveLevel decides.
            if (anyReached && !anyFlowing)
            {
                error = string.Format(
                    "The radar footprint only sees an isolated pool carrying less than {0:0.#%} of the flow.", MinPoolShare);
                return false;
            }
            // The mesh is rebuilt only when some pool was dropped.
            if (result.IgnoredPools > 0) mesh = FemMesher.KeepPools(mesh, keep);
            return true;
        }

        static FemHeatmap Render(FemMesh mesh, double[] values, CancellationToken cancel)
        {
            var bounds = mesh.Bounds;
            // Preserve the section's aspect ratio and cap the bitmap at MaxWidth x MaxHeight.
            var image = new FemHeatmap { Left = bounds.MinX, Right = bounds.MaxX, Top = bounds.MaxY, Bottom = bounds.MinY };
            double aspect = bounds.Width / bounds.Height;
            // Example: a 4 m by 1 m section (aspect 4 ≥ 640/380) gets 640x160; a 1 m by 2 m
            // section gets 190x380.
            if (aspect >= FemHeatmap.MaxWidth / (double)FemHeatmap.MaxHeight)
            {
                image.Width = FemHeatmap.MaxWidth;
                image.Height = Math.Max(FemHeatmap.MinSize, (int)Math.Round(FemHeatmap.MaxWidth / aspect));
            }
            else
            {
                image.Height = FemHeatmap.MaxHeight;
                image.Width = Math.Max(FemHeatmap.MinSize, (int)Math.Round(FemHeatmap.MaxHeight * aspect));
            }
            image.Values = new float[image.Width * image.Height];
            // Pixels no triangle covers stay NaN.
            for (int i = 0; i < image.Values.Length; i++) image.Values[i] = float.NaN;
            double max = values.Max();
            Func<FemPoint, FemPoint> toPixel = q => new FemPoint((q.X - bounds.MinX) / bounds.Width * image.Width,
                (bounds.MaxY - q.Y) / bounds.Height * image.Height);
            foreach (var triangle in mesh.Triangles)
            {
                if (cancel.IsCancellationRequested) return null;
                var a = toPixel(mesh.Nodes[triangle.N0]); var b = toPixel(mesh.Nodes[triangle.N1]); var c = toPixel(mesh.Nodes[triangle.N2]);
                double denominator = FemPoint.Cross(b - a, c - a);
                // Degenerate triangles in pixel space would divide by almost zero and are skipped.
                if (Math.Abs(denominator) < 1e-15) continue;
                // Pixel bounding box of the triangle, clamped to the image.
                int left = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
                int right = Math.Min(image.Width - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
                int y0 = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
                int y1 = Math.Min(image.Height - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
                for (int py = y0; py <= y1; py++) for (int px = left; px <= right; px++)
                {
                    // Each pixel is sampled at its centre.
                    var point = new FemPoint(px + .5, py + .5);
                    double w1 = FemPoint.Cross(point - a, c - a) / denominator;
                    double w2 = FemPoint.Cross(b - a, point - a) / denominator;
                    double w0 = 1 - w1 - w2;
                    // The small negative tolerance fills pixels on shared edges; a later triangle
                    // overwrites an earlier one there.
                    if (w0 < -1e-10 || w1 < -1e-10 || w2 < -1e-10) continue;
                    // Linear interpolation of the vertex values, normalised by the field maximum
                    // and then clamped to 0..1.
                    double value = (w0 * values[triangle.N0] + w1 * values[triangle.N1] + w2 * values[triangle.N2]) / max;
                    image.Values[py * image.Width + px] = (float)FemGeometry.Clamp(value, 0, 1);
                }
            }
            return image;
        }
    }
}
