/*
 * Simplifies a polyline by recursively dropping points that lie within epsilon of the chord
 * between the ends of each sub-run. pointToLineDistance measures each point's offset from that
 * chord, and douglasPeucker splits and recurses on the farthest one.
 */
using Clipper2Lib;
using System;
using System.Linq;
using System.Windows.Media;

namespace ChannelProfileConfig
{
    internal class DouglasPeucker
    {
        /// <summary>
        /// Keeps the first and last points and, when the farthest interior point is more than
        /// epsilon away, keeps that point and repeats on both halves.
        /// </summary>
        public static PointCollection douglasPeucker(PointCollection pointCollection, double epsilon)
        {
            PointCollection pcDP = new PointCollection(); // Return array with only first and last, if the rest are left out.
            // Starting at -1 means any interior point, even one at distance 0, becomes the
            // candidate; with two points the loop never runs.
            double dMax = -1;
            int index = -1;
            for (int i = 1; i < pointCollection.Count - 1; i++) // Start from second element to second last.
            {
                double d = pointToLineDistance(pointCollection[i], pointCollection[0], pointCollection[pointCollection.Count - 1]);
                if (d > dMax)
                {
                    dMax = d;
                    index = i;
                }
            }
            if (dMax > epsilon)
            {
                PointCollection pc1 = new PointCollection();
                PointCollection pc2 = new PointCollection();
                for (int i = 0; i <= index; i++)
                {
                    pc1.Add(pointCollection[i]);
                }
                // The split point ends pc1 and also starts pc2.
                for (int i = index; i < pointCollection.Count; i++)
                {
                    pc2.Add(pointCollection[i]);
                }
                PointCollection pcDP1;
                PointCollection pcDP2;
                pcDP1 = douglasPeucker(pc1, epsilon);
                pcDP2 = douglasPeucker(pc2, epsilon);
                for (int i = 0; i < pcDP1.Count; i++)
                {
                    pcDP.Add(pcDP1[i]);
                }
                // Starts at 1 so the split point, already added from pcDP1, is not added twice.
                for (int i = 1; i < pcDP2.Count; i++)
                {
                    pcDP.Add(pcDP2[i]);
                }
            }
            else
            {
                pcDP.Add(pointCollection[0]); // Add only index 0 and index len-1 if the rest are left out.
                pcDP.Add(pointCollection[pointCollection.Count - 1]);
            }
            return pcDP;
        }

        public static double pointToLineDistance(System.Windows.Point p0, System.Windows.Point p1, System.Windows.Point p2) // From https://mathworld.wolfram.com/Point-LineDistance2-Dimensional.html
        {
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            double denominator = Math.Sqrt(dx * dx + dy * dy);
            // Coincident ends give no line, so the distance to p1 itself is used.
            if (denominator == 0)
            {
                return Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y)); // Distance to line ~ distance to point for a point-line.
            }
            // Example: p1 (0,0), p2 (4,0), p0 (2,3) gives |0·2 − 4·3 + 0 − 0| / 4 = 3.
            return (Math.Abs(dy * p0.X - dx * p0.Y + p2.X * p1.Y - p2.Y * p1.X) / denominator);
        }
    }
}
