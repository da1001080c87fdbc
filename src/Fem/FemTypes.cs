namespace ChannelProfileConfig.Fem
{
    /// <summary>An immutable 2-D point or vector in metres, y up.</summary>
    public readonly struct FemPoint
    {
        public double X { get; }
        public double Y { get; }

        public FemPoint(double x, double y) { X = x; Y = y; }

        public static FemPoint operator +(FemPoint a, FemPoint b) => new FemPoint(a.X + b.X, a.Y + b.Y);
        public static FemPoint operator -(FemPoint a, FemPoint b) => new FemPoint(a.X - b.X, a.Y - b.Y);
        public static FemPoint operator *(FemPoint p, double s) => new FemPoint(p.X * s, p.Y * s);
        public static FemPoint operator *(double s, FemPoint p) => new FemPoint(p.X * s, p.Y * s);
        public static FemPoint operator /(FemPoint p, double s) => new FemPoint(p.X / s, p.Y / s);

        /// <summary>
        /// Positive when b lies counter-clockwise of a; Cross((1,0),(0,1)) is 1.
        /// </summary>
        public static double Cross(FemPoint a, FemPoint b) => a.X * b.Y - a.Y * b.X;
        public static double Dot(FemPoint a, FemPoint b) => a.X * b.X + a.Y * b.Y;
        public static double Distance(FemPoint a, FemPoint b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>An axis-aligned box; the default is the all-zero box.</summary>
    public struct FemRect
    {
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        /// <summary>The lower-left corner.</summary>
        public FemPoint Origin => new FemPoint(MinX, MinY);
    }

    /// <summary>
    /// Channel geometry in metres: either a free coordinate outline (Shape 0) or a template
    /// (Shape 1-9) with Parameters, plus the sensor position and the sludge layer.
    /// </summary>
    public sealed class FemProfile
    {
        public string Family { get; set; } = "FX";
        public int Shape { get; set; }
        public double[] Parameters { get; set; } = new double[0];
        public FemPoint[] Coordinates { get; set; } = new FemPoint[0];
        public double SensorX { get; set; }
        public double SensorY { get; set; }
        public bool HasSludge { get; set; }
        public double Sludge { get; set; }
        /// <summary>The most coordinates a device of the family stores.</summary>
        public int PointLimit => Family == "WL" ? 128 : 2048;
    }

    /// <summary>Names of the shape numbers in FemProfile.Shape.</summary>
    public static class ProfileShape
    {
        /// <summary>The closed circle or ellipse.</summary>
        public const int Culvert = 3;
    }
}
