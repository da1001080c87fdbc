/*
 * Turns a channel profile in display units into a metre-based FemProfile for the FEM k-factor
 * estimation. UnitScale gives metres per unit and returns 0 for any unit it doesn't know, which
 * TryCreateFemProfile reports as an error. WithEndsAtHighestPoint is a separate step for
 * coordinate profiles: it returns a copy whose outline starts and ends at the highest y, and
 * otherwise returns its input unchanged. TryCreateFemProfile scales the outline or template
 * parameters, the sensor position and the sludge depth, and raises the lower end of an open
 * outline to the height of the other end.
 */
using ChannelProfileConfig.Fem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChannelProfileConfig
{
    // The conversion of a channel profile into the FEM model, kept free of WPF.
    public partial class FX_FemKFactorEstimationWindow
    {
        /// <summary>
        /// Returns metres per unit, e.g. "ft" gives 0.3048, so 10 ft becomes 3.048 m. Null and any
        /// unlisted unit give 0.
        /// </summary>
        public static double UnitScale(string unit)
        {
            switch (unit)
            {
                case "mm":
                    return 0.001;
                case "cm":
                    return 0.01;
                case "m":
                    return 1.0;
                case "in":
                    return 0.0254;
                case "ft":
                    return 0.3048;
                default:
                    return 0.0;
            }
        }

        public static ChannelProfile WithEndsAtHighestPoint(ChannelProfile channelProfile)
        {
            double[] x = channelProfile?.xCoordinates;
            double[] y = channelProfile?.yCoordinates;
            // Template shapes, missing arrays and arrays of unequal length are returned as the
            // same instance, untouched.
            if (channelProfile == null || channelProfile.shapeNumber != 0 || x == null || y == null || x.Length != y.Length)
            {
                return channelProfile;
            }
            int n = x.Length;
            // A closing point equal to the first is left out of the count, so a closed outline is
            // treated as open and the repeated point is not copied.
            if (n > 1 && x[0] == x[n - 1] && y[0] == y[n - 1])
            {
                n--;
            }
            // Fewer than three distinct points are returned unchanged.
            if (n < 3)
            {
                return channelProfile;
            }
            double highest = y.Take(n).Max();
            // If either end already reaches the highest y, the profile is returned unchanged.
            if (highest <= Math.Max(y[0], y[n - 1]))
            {
                return channelProfile;
            }
            // A point at the highest y is added above each end. For example, x 0,1,2,3 and y
            // 1,0,3,2 (ends 1 and 2, highest 3) become x 0,0,1,2,3,3 and y 3,1,0,3,2,3.
            List<double> xs = new List<double> { x[0] };
            List<double> ys = new List<double> { highest };
            xs.AddRange(x.Take(n));
            ys.AddRange(y.Take(n));
            xs.Add(x[n - 1]);
            ys.Add(highest);
            // A new profile is built with every other field copied; the parameters, levels and
            // kFactors arrays are the same array objects as in the input.
            return new ChannelProfile
            {
                shapeNumber = channelProfile.shapeNumber,
                unit = channelProfile.unit,
                parameters = channelProfile.parameters,
                xCoordinates = xs.ToArray(),
                yCoordinates = ys.ToArray(),
                xOffset = channelProfile.xOffset,
                yOffset = channelProfile.yOffset,
                levels = channelProfile.levels,
                kFactors = channelProfile.kFactors,
                hasSludge = channelProfile.hasSludge,
                sludgeDepth = channelProfile.sludgeDepth,
                roughness = channelProfile.roughness
            };
        }

        public static bool TryCreateFemProfile(ChannelProfile channelProfile, string unit, double xOffset, double yOffset, out FemProfile profile, out string error, string family = "FX")
        {
            profile = null;
            error = "";
            double scale = UnitScale(unit);
            // A zero scale means UnitScale did not recognise the unit.
            if (scale == 0.0)
            {
                error = "Unsupported length unit.";
                return false;
            }
            // Sensor and sludge are scaled to metres, e.g. a y offset of 150 in "mm" becomes 0.15.
            FemProfile femProfile = new FemProfile
            {
                Family = family,
                Shape = channelProfile.shapeNumber,
                SensorX = xOffset * scale,
                SensorY = yOffset * scale,
                HasSludge = channelProfile.hasSludge,
                Sludge = channelProfile.sludgeDepth * scale
            };
            if (femProfile.Shape == 0)
            {
                // Missing arrays or arrays of unequal length mean there is no usable outline.
                if (channelProfile.xCoordinates == null || channelProfile.yCoordinates == null || channelProfile.xCoordinates.Length != channelProfile.yCoordinates.Length)
                {
                    error = "Warning: k-factors cannot be estimated before the channel geometry is defined!";
                    return false;
                }
                List<FemPoint> points = new List<FemPoint>();
                for (int i = 0; i < channelProfile.xCoordinates.Length; i++)
                {
                    points.Add(new FemPoint(channelProfile.xCoordinates[i] * scale, channelProfile.yCoordinates[i] * scale));
                }
                // A trailing point equal to the first is removed, so the outline is handed on
                // open.
                if (points.Count > 1 && points[0].X == points[points.Count - 1].X && points[0].Y == points[points.Count - 1].Y)
                {
                    points.RemoveAt(points.Count - 1);
                }
                if (points.Count > 1)
                {
                    FemPoint first = points[0];
                    FemPoint last = points[points.Count - 1];
                    // The lower end is raised vertically to the height of the higher one. For
                    // example, first (0, 2) and last (4, 3) gain a new first point (0, 3); equal
                    // heights add nothing.
                    if (first.Y < last.Y)
                    {
                        points.Insert(0, new FemPoint(first.X, last.Y));
                    }
                    else if (last.Y < first.Y)
                    {
                        points.Add(new FemPoint(last.X, first.Y));
                    }
                }
                femProfile.Coordinates = points.ToArray();
            }
            else
            {
                if (channelProfile.parameters == null)
                {
                    error = "Warning: k-factors cannot be estimated before the channel geometry is defined!";
                    return false;
                }
                // For the FX family, shapes 3 and up whose parameter count equals the WL count for
                // that shape get a copy of the first scaled parameter appended.
                List<double> parameters = channelProfile.parameters.Select(v => v * scale).ToList();
                if (family == "FX" && femProfile.Shape >= 3 && parameters.Count == FemGeometry.ParameterCount(femProfile.Shape, "WL"))
                {
                    parameters.Add(parameters[0]);
                }
                femProfile.Parameters = parameters.ToArray();
            }
            // The profile is set only on success; every failure leaves it null with the error
            // filled.
            profile = femProfile;
            return true;
        }
    }
}
