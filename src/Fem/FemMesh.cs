/*
 * Data holders for a triangulated section: triangles that index into Nodes, pools with an
 * area-and-perimeter conveyance, and a mesh whose lists and arrays start empty rather than null.
 */
namespace ChannelProfileConfig.Fem
{
    public struct FemTriangle
    {
        public int N0, N1, N2;
        public double Area;
        /// <summary>
        /// Index 0 gives N0 and 1 gives N1; any other index gives N2.
        /// </summary>
        public int this[int k] => k == 0 ? N0 : k == 1 ? N1 : N2;
    }

    public sealed class FemPool
    {
        public double Area, Perimeter;
        /// <summary>
        /// Area times (Area / Perimeter) to the 2/3 power.
        /// </summary>
        public double Conveyance => Area * System.Math.Pow(Area / Perimeter, 2d / 3d);
    }

    public sealed class FemMesh
    {
        public System.Collections.Generic.List<FemPoint> Nodes = new System.Collections.Generic.List<FemPoint>();
        public System.Collections.Generic.List<FemTriangle> Triangles = new System.Collections.Generic.List<FemTriangle>();
        public System.Collections.Generic.List<FemEdge> Boundary = new System.Collections.Generic.List<FemEdge>();
        public bool[] Fixed = new bool[0];
        public System.Collections.Generic.List<FemPool> Pools = new System.Collections.Generic.List<FemPool>();
        public int[] TrianglePool = new int[0];
        public FemRect Bounds;
        public double Area, Perimeter;
    }
}
