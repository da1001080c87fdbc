using ChannelProfileConfig.Fem;
using Xunit;

namespace ChannelProfileConfig.Tests
{
    public class FemEstimationTests
    {
        // The options that FX_kFactorEstimationInputParamsWindow sets, with its default levels for
        // a 1 m deep channel and a sensor at 1.5 m.
        private static ManningOptions WindowOptions(double minLevel, double maxLevel)
        {
            var options = new ManningOptions
            {
                EnergySlope = 0.001,
                MinLevel = minLevel,
                MaxLevel = maxLevel,
                Count = 20,
                Nx = 64,
                Ny = 48,
                CheckRefinement = true,
            };
            new ManningRoughness().ApplyTo(options, 1.0);
            return options;
        }

        [Fact]
        public void RectangularChannelGivesPlausibleKFactors()
        {
            var channel = new ChannelProfile { shapeNumber = 1, unit = "m", parameters = new[] { 1.0, 2.0 } };
            Assert.True(FX_FemKFactorEstimationWindow.TryCreateFemProfile(channel, "m", 1.0, 1.5, out FemProfile profile, out string error, "WL"), error);
            ManningOptions options = WindowOptions(0.08, 0.98);
            Assert.True(ManningEstimator.Validate(profile, options, out error), error);

            FemEstimateResult result = ManningEstimator.Calculate(profile, options, CancellationToken.None);

            Assert.True(result.Succeeded, result.Error);
            Assert.Equal(20, result.Hydraulics.Count);
            foreach (HydraulicLevel level in result.Hydraulics.Where(l => !l.Interpolated))
                Assert.InRange(level.KFactor, 0.6, 1.0);
        }
    }
}
