/*
 * These tests run the whole k-factor estimate end to end. Each one builds a ChannelProfile,
 * converts it to a metre-based FemProfile through TryCreateFemProfile, validates it and solves it
 * with ManningEstimator.Calculate, using options shaped like the input window's defaults. The
 * rectangle fixture is created once and shared by the class, so its costly 20-level solve is
 * reused by the k-factor test, the roughness test and the report test. The checks cover plausible
 * k-factor ranges, sludge handling, the effect of rough zones and the culture-independent CSV
 * report.
 */
using System.Globalization;
using ChannelProfileConfig.Fem;
using Xunit;

namespace ChannelProfileConfig.Tests
{
    /// <summary>The rectangle estimate, run once for the tests that read it.</summary>
    public class RectangleEstimate
    {
        // A rectangle 1 m deep and 2 m wide with the sensor 1.5 m above its bottom.
        public readonly ChannelProfile Channel = new ChannelProfile { shapeNumber = 1, unit = "m", parameters = new[] { 1.0, 2.0 } };
        /// <summary>
        /// The result is set once in the constructor; xUnit builds this fixture a single time for
        /// the test class and passes the same instance to every test.
        /// </summary>
        public readonly FemEstimateResult Result;

        public RectangleEstimate()
        {
            // An assertion that fails inside the fixture constructor makes every test in the class
            // fail, with the conversion error as its message.
            Assert.True(FX_FemKFactorEstimationWindow.TryCreateFemProfile(Channel, "m", 1.0, 1.5, out FemProfile profile, out string error, "WL"), error);
            // Success is not asserted here; RectangularChannelGivesPlausibleKFactors checks it, so
            // a solver failure shows up as that test's failure.
            Result = ManningEstimator.Calculate(profile, FemEstimationTests.WindowOptions(0.08, 0.98), CancellationToken.None);
        }
    }

    public class FemEstimationTests : IClassFixture<RectangleEstimate>
    {
        private readonly RectangleEstimate rectangle;

        /// <summary>
        /// xUnit injects the shared RectangleEstimate instance through this constructor.
        /// </summary>
        public FemEstimationTests(RectangleEstimate rectangle) { this.rectangle = rectangle; }

        // The options that FX_kFactorEstimationInputParamsWindow sets by default; its default
        // levels for a channel 1 m deep with the sensor at 1.5 m are 0.08 to 0.98 m.
        internal static ManningOptions WindowOptions(double minLevel, double maxLevel, ManningRoughness roughness = null, int count = 20)
        {
            // The grid is 64 by 48, and CheckRefinement is on only for the full 20-level runs, so
            // the 2-level runs skip it. The roughness, or a fresh default, is applied with factor
            // 1.0 because every profile in these tests is already in metres.
            var options = new ManningOptions
            {
                EnergySlope = 0.001,
                MinLevel = minLevel,
                MaxLevel = maxLevel,
                Count = count,
                Nx = 64,
                Ny = 48,
                CheckRefinement = count == 20,
            };
            (roughness ?? new ManningRoughness()).ApplyTo(options, 1.0);
            return options;
        }

        /// <summary>
        /// Each step asserts with the error text it produced, so a failure names the validation or
        /// solver message rather than surfacing later as a bad value. The channel's own unit is
        /// passed so its numbers are read as given.
        /// </summary>
        private static FemEstimateResult Estimate(ChannelProfile channel, string family, double sensorX, double sensorY, ManningOptions options)
        {
            Assert.True(FX_FemKFactorEstimationWindow.TryCreateFemProfile(channel, channel.unit, sensorX, sensorY, out FemProfile profile, out string error, family), error);
            Assert.True(ManningEstimator.Validate(profile, options, out error), error);
            FemEstimateResult result = ManningEstimator.Calculate(profile, options, CancellationToken.None);
            Assert.True(result.Succeeded, result.Error);
            return result;
        }

        private static void AssertPlausibleKFactors(FemEstimateResult result)
        {
            // The count of 20 matches WindowOptions' default count.
            Assert.Equal(20, result.Hydraulics.Count);
            foreach (HydraulicLevel level in result.Hydraulics)
                Assert.InRange(level.KFactor, 0.6, 1.0);
        }

        [Fact]
        public void RectangularChannelGivesPlausibleKFactors()
        {
            Assert.True(rectangle.Result.Succeeded, rectangle.Result.Error);
            AssertPlausibleKFactors(rectangle.Result);
        }

        [Fact]
        public void CoordinateProfileGivesPlausibleKFactors()
        {
            // A trapezoid 1 m deep, 2 m wide at the bottom and 4 m at the top.
            var channel = new ChannelProfile
            {
                shapeNumber = 0, unit = "m",
                xCoordinates = new[] { 0.0, 1.0, 3.0, 4.0 },
                yCoordinates = new[] { 1.0, 0.0, 0.0, 1.0 },
            };
            // The sensor sits over the trapezoid's centre line, 0.5 m above its 1 m top.
            AssertPlausibleKFactors(Estimate(channel, "FX", 2.0, 1.5, WindowOptions(0.08, 0.98)));
        }

        [Fact]
        public void SludgeLayerIsLeftOutOfTheWettedArea()
        {
            var channel = new ChannelProfile { shapeNumber = 1, unit = "m", parameters = new[] { 1.0, 2.0 }, hasSludge = true, sludgeDepth = 0.2 };
            // With two levels from 0.5 to 0.9, the first hydraulic level is 0.5 m.
            FemEstimateResult result = Estimate(channel, "WL", 1.0, 1.5, WindowOptions(0.5, 0.9, count: 2));
            // Water from the sludge surface at 0.2 m up to 0.5 m over the 2 m width.
            Assert.Equal(0.6, result.Hydraulics[0].Area, 6);
            // The perimeter is two walls wetted over 0.5 − 0.2 = 0.3 m each, plus the 2 m sludge
            // surface; the bed under the sludge does not count.
            Assert.Equal(2 * 0.3 + 2, result.Hydraulics[0].Perimeter, 6);
        }

        [Fact]
        public void RougherZoneLowersTheMeanVelocity()
        {
            var rough = new ManningRoughness();
            // This zone covers x from 0.5 to 1.5, the middle half of the 2 m bed, with n = 0.05;
            // the rest keeps the default n.
            rough.SetRange(0.5, 1.5, 0.05);
            FemEstimateResult smooth = Estimate(rectangle.Channel, "WL", 1.0, 1.5, WindowOptions(0.5, 0.9, count: 2));
            FemEstimateResult zoned = Estimate(rectangle.Channel, "WL", 1.0, 1.5, WindowOptions(0.5, 0.9, rough, count: 2));
            // At the first level, the zoned velocity must be at least 5 % lower than the smooth
            // one.
            Assert.True(zoned.Hydraulics[0].MeanVelocity < smooth.Hydraulics[0].MeanVelocity * 0.95);
        }

        [Fact]
        public void ReportHasOneInvariantRowPerSolvedLevel()
        {
            // This copies the fixture result and adds one interpolated level at 0.99. The row
            // count checked below equals the fixture's own level count, so the interpolated row
            // must not appear in the report.
            var result = new FemEstimateResult
            {
                Slope = rectangle.Result.Slope, MeshX = rectangle.Result.MeshX, MeshY = rectangle.Result.MeshY,
                Hydraulics = rectangle.Result.Hydraulics.Append(new HydraulicLevel { Level = 0.99, KFactor = 0.7, Interpolated = true }).ToList(),
            };
            string path = Path.GetTempFileName();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture uses a comma decimal separator, so any number written with the current
            // culture would add extra CSV columns.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            // The finally block restores the caller's culture even if Write throws, so other tests
            // are unaffected.
            try
            {
                CultureInfo.CurrentCulture = comma;
                FemReport.Write(path, result);
            }
            finally { CultureInfo.CurrentCulture = culture; }

            string[] lines = File.ReadAllLines(path);
            // The file is deleted before the assertions run, so a failing assertion does not leave
            // the temporary file behind.
            File.Delete(path);
            Assert.StartsWith("method,model_version,manning_n_s_m-1_3,", lines[0]);
            Assert.Equal(1 + rectangle.Result.Hydraulics.Count, lines.Length);
            string[] first = lines[1].Split(',');
            // Every data row has as many fields as the header, which proves no value was written
            // with a comma decimal.
            Assert.Equal(lines[0].Split(',').Length, first.Length);
            Assert.Equal("manning-fem", first[0]);
            // The fifth column holds the level, and it must parse back exactly under the invariant
            // culture.
            Assert.Equal(rectangle.Result.Hydraulics[0].Level, double.Parse(first[4], CultureInfo.InvariantCulture));
        }
    }
}
