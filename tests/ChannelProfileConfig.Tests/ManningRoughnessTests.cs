/*
 * These tests check how ManningRoughness keeps its list of zones: SetRange splits, trims or
 * replaces the zones it overlaps, ClearRange returns stations to the default n that NAt reports,
 * and ApplyTo scales the zone stations by a unit factor.
 */
using ChannelProfileConfig.Fem;
using Xunit;

namespace ChannelProfileConfig.Tests
{
    public class ManningRoughnessTests
    {
        [Fact]
        public void OverlappingRangesSplitOrReplaceTheZonesTheyCover()
        {
            var roughness = new ManningRoughness();
            roughness.SetRange(0, 30, 0.04);
            // A range set inside an existing zone splits it into three pieces.
            roughness.SetRange(10, 20, 0.06);
            Assert.Equal(new[] { (0.0, 10.0, 0.04), (10.0, 20.0, 0.06), (20.0, 30.0, 0.04) },
                roughness.zones.Select(z => (z.from, z.to, z.n)));

            // The range from 5 to 25 replaces the middle zone and trims both outer zones to its
            // edges.
            roughness.SetRange(5, 25, 0.03);
            Assert.Equal(new[] { (0.0, 5.0, 0.04), (5.0, 25.0, 0.03), (25.0, 30.0, 0.04) },
                roughness.zones.Select(z => (z.from, z.to, z.n)));

            // After clearing 0 to 6, x = 3 falls back to DefaultN, while x = 6 still belongs to
            // what is left of the 0.03 zone.
            roughness.ClearRange(0, 6);
            Assert.Equal(ManningRoughness.DefaultN, roughness.NAt(3));
            Assert.Equal(0.03, roughness.NAt(6));
            Assert.Equal(0.04, roughness.NAt(27));
        }

        [Fact]
        public void ZoneStationsScaleWithTheUnitFactor()
        {
            var roughness = new ManningRoughness { defaultN = 0.02, sludgeN = 0.03 };
            roughness.SetRange(500, 1500, 0.05);
            var options = new ManningOptions();
            // The mm factor turns 500 and 1500 into 0.5 and 1.5 m, while the n values and the
            // default and sludge n stay as they are.
            roughness.ApplyTo(options, FX_FemKFactorEstimationWindow.UnitScale("mm"));

            Assert.Equal(0.02, options.Roughness);
            Assert.Equal(0.03, options.SludgeRoughness);
            FemRoughnessZone zone = Assert.Single(options.Zones);
            Assert.Equal((0.5, 1.5, 0.05), (zone.From, zone.To, zone.N));
        }
    }
}
