/*
 * These tests exercise the geometry layer. They check the outlines of the standard templates
 * against closed-form areas, and the messages from FemGeometry.CheckParameters,
 * FemGeometry.Validate and ManningEstimator.Validate. They also check the conversion of a
 * ChannelProfile in user units into a metre-based FemProfile, with the banks raised to a common
 * height.
 */
using ChannelProfileConfig.Fem;
using Xunit;

namespace ChannelProfileConfig.Tests
{
    public class FemGeometryTests
    {
        /// <summary>
        /// Before measuring, this also asserts that the parameter count matches what the family and
        /// shape expect. The outline has 1024 points, so curved shapes are compared to four
        /// decimals only.
        /// </summary>
        private static double OutlineArea(string family, int shape, params double[] parameters)
        {
            var profile = new FemProfile { Family = family, Shape = shape, Parameters = parameters };
            Assert.Equal(parameters.Length, FemGeometry.ParameterCount(shape, family));
            return FemGeometry.Area(FemGeometry.Outline(profile, 1024));
        }

        [Fact]
        public void StandardShapeOutlinesHaveTheirClosedFormArea()
        {
            Assert.Equal(2.0, OutlineArea("WL", 1, 1.0, 2.0), 9);                  // depth 1, width 2
            // For FX shape 2 the order is depth, top, bottom, which gives (4 + 2) / 2 × 1 = 3.
            Assert.Equal(3.0, OutlineArea("FX", 2, 1.0, 4.0, 2.0), 9);             // depth 1, top 4, bottom 2
            Assert.Equal(Math.PI * 0.25, OutlineArea("WL", 3, 0.5), 4);            // circle, R 0.5
            Assert.Equal(Math.PI * 0.5 * 0.3, OutlineArea("FX", 3, 0.5, 0.3), 4);  // ellipse, R 0.5, Ry 0.3
            // Walls 1 m high above a lower half circle of R 0.5.
            Assert.Equal(1.0 + Math.PI * 0.125, OutlineArea("WL", 4, 0.5, 1.0), 4);
        }

        [Fact]
        public void CheckParametersRejectsInvalidDimensions()
        {
            // Zero, negative, NaN and infinite values all produce this same message.
            const string notPositive = "All geometry dimensions must be positive finite numbers.";
            Assert.Equal(notPositive, FemGeometry.CheckParameters(1, new[] { 1.0, 0.0 }, "WL"));
            Assert.Equal(notPositive, FemGeometry.CheckParameters(1, new[] { -1.0, 2.0 }, "WL"));
            Assert.Equal(notPositive, FemGeometry.CheckParameters(3, new[] { double.NaN }, "WL"));
            Assert.Equal(notPositive, FemGeometry.CheckParameters(3, new[] { double.PositiveInfinity }, "WL"));

            // Shape 6: R, h1, h2, d (and Ry last under FX).
            Assert.Equal("Segment height h2 cannot be greater than twice the radius (2·R).",
                FemGeometry.CheckParameters(6, new[] { 1.0, 1.0, 2.1, 2.0 }, "WL"));
            // An empty string means valid; here h2 = 2·R = 2.0 passes, so the limit is inclusive.
            Assert.Equal("", FemGeometry.CheckParameters(6, new[] { 1.0, 1.0, 2.0, 2.0 }, "WL"));
            Assert.Equal("Segment height h2 cannot be greater than twice the vertical radius (2·Ry).",
                FemGeometry.CheckParameters(6, new[] { 2.0, 1.0, 2.1, 2.0, 1.0 }, "FX"));
            // Under FX the limit uses Ry, the last value. With Ry 2.0 the same h2 = 2.1 passes
            // (limit 4.0), while with Ry 1.0 it fails even though R is 2.0.
            Assert.Equal("", FemGeometry.CheckParameters(6, new[] { 1.0, 1.0, 2.1, 2.0, 2.0 }, "FX"));
        }

        /// <summary>
        /// When estimator is true, ManningEstimator.Validate is used with levels 0.1 to 0.9, which
        /// adds level checks on top of the geometry checks. Both paths must reject the profile
        /// before the message is returned.
        /// </summary>
        private static string ValidationError(FemProfile profile, bool estimator = false)
        {
            string error;
            bool valid = estimator
                ? ManningEstimator.Validate(profile, new ManningOptions { MinLevel = 0.1, MaxLevel = 0.9 }, out error)
                : FemGeometry.Validate(profile, out error);
            Assert.False(valid);
            return error;
        }

        /// <summary>
        /// This builds a free-form (shape 0) profile with the sensor at (1, 2).
        /// </summary>
        private static FemProfile Coordinates(string family, params (double x, double y)[] points) =>
            new FemProfile { Family = family, Shape = 0, SensorX = 1, SensorY = 2, Coordinates = points.Select(p => new FemPoint(p.x, p.y)).ToArray() };

        [Fact]
        public void ValidateRejectsProfilesThatCannotBeEstimated()
        {
            // Two points are below the minimum of three.
            Assert.Equal("A profile needs 3–200,000 ordered coordinates.", ValidationError(Coordinates("FX", (0, 1), (1, 0))));
            // The segment from (0, 1) to (2, 0) crosses the segment from (2, 1) to (0, 0) at (1,
            // 0.5).
            Assert.Equal("The channel outline crosses itself. List the points in order along the channel bed, from one bank to the other.",
                ValidationError(Coordinates("FX", (0, 1), (2, 0), (2, 1), (0, 0))));
            Assert.Equal("Select WL or FX.", ValidationError(new FemProfile { Family = "XY", Shape = 1, Parameters = new[] { 1.0, 2.0 } }));
            Assert.Equal("Unknown geometry template.", ValidationError(new FemProfile { Family = "WL", Shape = 10 }));
            Assert.Equal("Unexpected number of geometry parameters.", ValidationError(new FemProfile { Family = "FX", Shape = 3, Parameters = new[] { 1.0 } }));

            // 129 points of a V-shaped bed: within the FX limit, over the WL limit.
            var bed = Enumerable.Range(0, 129).Select(i => ((double)i, (double)Math.Abs(i - 64))).ToArray();
            // The bed has x from 0 to 128 with its lowest point at x = 64.
            Assert.True(FemGeometry.Validate(Coordinates("FX", bed), out string error), error);
            Assert.Equal("WL supports at most 128 coordinates. Simplify the profile before saving.", ValidationError(Coordinates("WL", bed)));

            // The sensor at 0.5 m sits below the highest level of 0.9 m.
            var lowSensor = new FemProfile { Family = "WL", Shape = 1, Parameters = new[] { 1.0, 2.0 }, SensorX = 1, SensorY = 0.5 };
            // The sensor at 0.5 m is below MaxLevel 0.9, so the level range is rejected.
            Assert.Equal("Choose increasing levels strictly above the channel/sludge bottom and below both the bank/crown and sensor elevation.",
                ValidationError(lowSensor, estimator: true));
        }

        [Fact]
        public void ChannelProfilesConvertToMetresWithLevelledBanks()
        {
            var free = new ChannelProfile { shapeNumber = 0, xCoordinates = new[] { 0.0, 2000, 5000 }, yCoordinates = new[] { 1000.0, 0, 2000 } };
            // All values are in millimetres and are divided by 1000: the left bank at 1 m gets a
            // point at (0, 2) to match the right bank's 2 m, and the sensor becomes (2.5, 3.0).
            Assert.True(FX_FemKFactorEstimationWindow.TryCreateFemProfile(free, "mm", 2500, 3000, out FemProfile profile, out string error), error);
            // The lower bank is raised to the higher one with a vertical wall.
            Assert.Equal(new[] { (0.0, 2.0), (0.0, 1.0), (2.0, 0.0), (5.0, 2.0) }, profile.Coordinates.Select(p => (p.X, p.Y)));
            Assert.Equal((2.5, 3.0), (profile.SensorX, profile.SensorY));

            // An FX circle given with the WL parameter count gets its vertical radius.
            var circle = new ChannelProfile { shapeNumber = 3, parameters = new[] { 50.0 } };
            // A radius of 50 cm becomes 0.5 m and is repeated as the vertical radius, because FX
            // shape 3 takes two parameters.
            Assert.True(FX_FemKFactorEstimationWindow.TryCreateFemProfile(circle, "cm", 0, 0, out profile, out error, "FX"), error);
            Assert.Equal(new[] { 0.5, 0.5 }, profile.Parameters);

            // An unknown unit fails and leaves the profile null.
            Assert.False(FX_FemKFactorEstimationWindow.TryCreateFemProfile(circle, "yd", 0, 0, out profile, out error));
            Assert.Equal("Unsupported length unit.", error);
            Assert.Null(profile);
            // Shape 2 with no parameters fails with the undefined-geometry warning.
            Assert.False(FX_FemKFactorEstimationWindow.TryCreateFemProfile(new ChannelProfile { shapeNumber = 2 }, "m", 0, 0, out profile, out error));
            Assert.Equal("Warning: k-factors cannot be estimated before the channel geometry is defined!", error);

            // A peak between the banks raises both banks to its height.
            var peaked = new ChannelProfile { shapeNumber = 0, xCoordinates = new[] { 0.0, 1, 2, 3 }, yCoordinates = new[] { 0.0, 2, -1, 0.5 } };
            // The highest point is y = 2 at x = 1. Wall points (0, 2) and (3, 2) are added at both
            // ends, and the original points are kept between them.
            ChannelProfile levelled = FX_FemKFactorEstimationWindow.WithEndsAtHighestPoint(peaked);
            Assert.Equal(new[] { 0.0, 0, 1, 2, 3, 3 }, levelled.xCoordinates);
            Assert.Equal(new[] { 2.0, 0, 2, -1, 0.5, 2 }, levelled.yCoordinates);
        }
    }
}
