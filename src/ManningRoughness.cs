using System;
using System.Collections.Generic;
using System.Linq;
using ChannelProfileConfig.Fem;

namespace ChannelProfileConfig
{
    // Manning's roughness parameters: a default n, a sludge-surface n, and piecewise
    // roughness zones that carry their own n values.
    public class ManningRoughness
    {
        public const double DefaultN = 0.025;

        public double defaultN { get; set; } = DefaultN;          // roughness elsewhere
        public double sludgeN { get; set; } = DefaultN;           // roughness of the sludge surface
        public List<RoughnessZone> zones { get; set; } = new List<RoughnessZone>();

        public ManningRoughness Clone()
        {
            // Each zone is copied into a new object, so later edits to the clone's zones leave
            // this instance unchanged.
            return new ManningRoughness
            {
                defaultN = defaultN,
                sludgeN = sludgeN,
                zones = zones.Select(z => new RoughnessZone { from = z.from, to = z.to, n = z.n, custom = z.custom }).ToList()
            };
        }

        // True when both sets of roughness values are the same.
        public bool SameAs(ManningRoughness other)
        {
            // Zones are compared pairwise in list order with exact double equality, so identical
            // values in a different order do not match.
            return other != null
                && other.defaultN == defaultN
                && other.sludgeN == sludgeN
                && other.zones.Count == zones.Count
                && zones.Zip(other.zones, (a, b) => a.from == b.from && a.to == b.to && a.n == b.n && a.custom == b.custom).All(same => same);
        }

        // A copy with every zone station multiplied by the given ratio.
        public ManningRoughness Scaled(double ratio)
        {
            var r = Clone();
            foreach (var zone in r.zones)
            {
                // A negative ratio makes from greater than to. Such zones are kept here, unlike in
                // Normalize, and NAt never matches them.
                zone.from *= ratio;
                zone.to *= ratio;
            }
            return r;
        }

        // Roughness at a station: the zone it falls in, else the default.
        public double NAt(double x)
        {
            foreach (var zone in zones)
            {
                // Both ends are inclusive, so a station on a shared boundary takes the n of the
                // earlier zone in the list. After Normalize, that is the zone with the lower from.
                if (x >= zone.from && x <= zone.to) return zone.n;
            }
            return defaultN;
        }

        // Set a zone, removing whatever roughness was recorded over the same range.
        public void SetRange(double from, double to, double n, bool custom = false)
        {
            // Clearing first means the new zone never overlaps an old one, so NAt finds at most
            // one zone for any interior station.
            ClearRange(from, to);
            zones.Add(new RoughnessZone { from = from, to = to, n = n, custom = custom });
            Normalize();
        }

        // Remove roughness over a range, trimming zones that overlap it.
        public void ClearRange(double from, double to)
        {
            var kept = new List<RoughnessZone>();
            foreach (var zone in zones)
            {
                // Zones touching the range only at an end are kept whole. For example, clearing
                // 10–20 keeps a zone 0–10 unchanged.
                if (zone.to <= from || zone.from >= to)
                {
                    kept.Add(zone);
                    continue;
                }
                // A zone that overlaps the cleared range is cut into the parts outside it. For
                // example, clearing 10–20 from a zone 0–30 leaves 0–10 and 20–30 with the same n
                // and custom flag.
                if (zone.from < from) kept.Add(new RoughnessZone { from = zone.from, to = from, n = zone.n, custom = zone.custom });
                if (zone.to > to) kept.Add(new RoughnessZone { from = to, to = zone.to, n = zone.n, custom = zone.custom });
            }
            zones = kept;
            Normalize();
        }

        // Merge adjacent zones with the same roughness, sort by station, drop empty ranges.
        private void Normalize()
        {
            // Zones with to <= from are dropped here, so a reversed or zero-width range passed to
            // SetRange leaves no zone behind.
            var ordered = zones.Where(z => z.to > z.from).OrderBy(z => z.from).ToList();
            var merged = new List<RoughnessZone>();
            foreach (var zone in ordered)
            {
                var last = merged.LastOrDefault();
                // Only exact equality of the shared station joins two zones, so stations with
                // floating-point drift stay separate. Zones with a different custom flag also stay
                // separate even when n matches.
                if (last != null && last.to == zone.from && last.n == zone.n && last.custom == zone.custom)
                {
                    last.to = zone.to;
                }
                else
                {
                    merged.Add(new RoughnessZone { from = zone.from, to = zone.to, n = zone.n, custom = zone.custom });
                }
            }
            zones = merged;
        }

        // Copy these values (zone stations multiplied by scale) into a solver options object.
        public void ApplyTo(ManningOptions options, double scale)
        {
            options.Roughness = defaultN;
            options.SludgeRoughness = sludgeN;
            // The custom flag is not passed to the solver; only the stations and n go across.
            options.Zones = zones.Select(z => new FemRoughnessZone { From = z.from * scale, To = z.to * scale, N = z.n }).ToList();
        }

        public static string FormatN(double n) => n.ToString("0.000#");

        // Full multi-line readout of the zones, the default and optionally the sludge roughness.
        public string Summary(string unit, bool hasSludge)
        {
            var lines = zones
                .Select(z => $"{FX_ChannelProfilePage_ViewModel.FormatAxisValue(z.from, unit)} – {FX_ChannelProfilePage_ViewModel.FormatAxisValue(z.to, unit)} {unit}: {FormatN(z.n)}")
                .ToList();
            lines.Add(string.Format(zones.Count == 0 ? "Whole channel: {0}" : "Elsewhere: {0}", FormatN(defaultN)));
            if (hasSludge) lines.Add(string.Format("Sludge surface: {0}", FormatN(sludgeN)));
            return string.Join("\n", lines);
        }

        // One-line readout.
        public string ShortSummary()
        {
            if (zones.Count == 0) return FormatN(defaultN);
            if (zones.Count == 1) return string.Format("1 zone, elsewhere {0}", FormatN(defaultN));
            return string.Format("{0} zones, elsewhere {1}", zones.Count, FormatN(defaultN));
        }
    }

    // A stretch of the channel, running from one station to another, where a particular
    // Manning n applies instead of the default.
    public class RoughnessZone
    {
        public double from { get; set; }
        public double to { get; set; }
        public double n { get; set; }
        public bool custom { get; set; }
    }
}
