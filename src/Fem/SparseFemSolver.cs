/*
 * Assembles a sparse linear-triangle system for a scalar field with zero values at fixed nodes and
 * solves it by Jacobi-preconditioned conjugate gradients. It also integrates a node-valued field
 * over the mesh area or along surface edges, and answers nearest-wall queries. Solve builds
 * per-row entry lists triangle by triangle, merges them into compressed rows, and then iterates,
 * checking cancellation per triangle and per iteration. Validation and convergence failures are
 * reported through FemSolution.Error or Cancelled. WallDistance builds its box tree once in the
 * constructor, and every later query descends that tree with pruning.
 */
namespace ChannelProfileConfig.Fem;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>Jacobi-preconditioned conjugate gradients on a sparse linear-triangle stiffness matrix.</summary>
public static class SparseFemSolver
{
    /// <summary>
    /// Solves -div(k grad v)=forcing with zero speeds at fixed nodes using a cancellable conjugate gradient.
    /// </summary>
    public static FemSolution Solve(FemMesh mesh,Func<FemPoint,double> coefficient,double forcing,CancellationToken cancel,
        int maxIterations=6000,double tolerance=1e-8) =>
        Solve(mesh,(triangle,q) => coefficient(q),forcing,cancel,maxIterations,tolerance);

    /// <summary>Solves the same equation with a per-triangle coefficient.</summary>
    public static FemSolution Solve(FemMesh mesh,Func<int,FemPoint,double> coefficient,double forcing,CancellationToken cancel,
        int maxIterations=6000,double tolerance=1e-8)
    {
        var solution=new FemSolution();
        int n=mesh.Nodes.Count;
        // Rejects an empty mesh, a fixed-flag array of the wrong length, forcing that is
        // non-finite or not positive, and a tolerance that is not positive.
        if(n==0||mesh.Fixed.Length!=n||double.IsNaN(forcing)||double.IsInfinity(forcing)||forcing<=0||tolerance<=0)
        {
            solution.Error="Invalid FEM system.";return solution;
        }

        // Sorted unique sparse rows, required Dirichlet rows, and a positive Jacobi diagonal.
        var rows=new List<KeyValuePair<int,double>>[n];for(int row=0;row<n;row++) rows[row]=new();
        var rhs=new double[n];var g=new FemPoint[3];var gradients=new FemPoint[3];
        for(int triangleIndex=0;triangleIndex<mesh.Triangles.Count;triangleIndex++)
        {
            var triangle=mesh.Triangles[triangleIndex];
            if(cancel.IsCancellationRequested){solution.Cancelled=true;return solution;}
            g[0]=mesh.Nodes[triangle.N0];g[1]=mesh.Nodes[triangle.N1];g[2]=mesh.Nodes[triangle.N2];
            // The signed doubled area divides each perpendicular edge vector, so the basis
            // gradients come out correct for either vertex order.
            double twice=FemPoint.Cross(g[1]-g[0],g[2]-g[0]);
            gradients[0]=new((g[1].Y-g[2].Y)/twice,(g[2].X-g[1].X)/twice);
            gradients[1]=new((g[2].Y-g[0].Y)/twice,(g[0].X-g[2].X)/twice);
            gradients[2]=new((g[0].Y-g[1].Y)/twice,(g[1].X-g[0].X)/twice);
            // Samples the coefficient at three interior points, each two thirds of one vertex plus
            // one sixth of each other vertex, and averages them. For vertices (0,0),(3,0),(0,3),
            // the first point is (0.5,0.5).
            double nu=0;for(int i=0;i<3;i++) nu+=coefficient(triangleIndex,g[i]*(2.0/3)+(g[(i+1)%3]+g[(i+2)%3])/6)/3;
            if(double.IsNaN(nu)||double.IsInfinity(nu)||nu<=0){solution.Error="Invalid turbulent diffusivity.";return solution;}
            for(int i=0;i<3;i++)
            {
                // Fixed rows and columns are dropped. Because fixed values are zero, removing
                // their columns needs no right-hand-side correction.
                int ni=triangle[i];if(mesh.Fixed[ni])continue;
                // Lumped load: each free vertex receives one third of forcing times the triangle
                // area.
                rhs[ni]+=forcing*triangle.Area/3;
                for(int j=0;j<3;j++)
                {
                    int nj=triangle[j];if(mesh.Fixed[nj])continue;
                    // Entries are appended unmerged. Shared edges produce duplicate columns that
                    // are summed during compression.
                    rows[ni].Add(new(nj,nu*triangle.Area*FemPoint.Dot(gradients[i],gradients[j])));
                }
            }
        }
        // Convert row lists to compact CSR storage.
        var rowOffsets=new int[n+1];var columns=new List<int>();var values=new List<double>();var diagonal=new double[n];
        for(int row=0;row<n;row++)
        {
            // A fixed node gets an identity row, and its right-hand side stays zero, so the solver
            // returns zero there.
            if(mesh.Fixed[row]) rows[row]=new(){new(row,1)};
            var item=rows[row];item.Sort((a,b)=>a.Key.CompareTo(b.Key));rowOffsets[row]=values.Count;
            for(int index=0;index<item.Count;)
            {
                // After sorting, runs of equal columns are summed. For example, (5,0.2) and
                // (5,0.3) become one entry (5,0.5).
                int column=item[index].Key;double v=0;while(index<item.Count&&item[index].Key==column)v+=item[index++].Value;
                columns.Add(column);values.Add(v);if(column==row)diagonal[row]=v;
            }
            // The Jacobi step divides by the diagonal, so a diagonal that is missing or not
            // positive aborts here.
            if(diagonal[row]<=0){solution.Error="Singular FEM stiffness matrix.";return solution;}
            // Frees each list once its row is copied into the compressed arrays.
            rows[row]=null!;
        }
        rowOffsets[n]=values.Count;
        int[] columnArray=columns.ToArray();double[] valueArray=values.ToArray();
        // Compressed-row product: each output row sums values times input entries over its slice
        // from rowOffsets[row] to rowOffsets[row+1].
        void Apply(double[] v,double[] output)
        {
            for(int row=0;row<n;row++)
            {
                double total=0;for(int index=rowOffsets[row];index<rowOffsets[row+1];index++) total+=valueArray[index]*v[columnArray[index]];
                output[row]=total;
            }
        }
        static double Dot(double[] a,double[] b){double total=0;for(int i=0;i<a.Length;i++)total+=a[i]*b[i];return total;}
        // The initial guess is zero, so the starting residual equals the right-hand side.
        var velocity=new double[n];var residual=(double[])rhs.Clone();var z=new double[n];var direction=new double[n];var applied=new double[n];
        // A zero right-hand side would leave the relative residual undefined, so the solve stops
        // here.
        double initial=Math.Sqrt(Dot(rhs,rhs));if(initial<=0){solution.Error="The FEM section has no unconstrained flow nodes.";return solution;}
        // The preconditioned residual is the residual divided elementwise by the diagonal, and it
        // also serves as the first search direction.
        for(int i=0;i<n;i++)z[i]=residual[i]/diagonal[i];Array.Copy(z,direction,n);double rz=Dot(residual,z);
        for(int iteration=0;iteration<maxIterations;iteration++)
        {
            if(cancel.IsCancellationRequested){solution.Cancelled=true;return solution;}
            Apply(direction,applied);double denominator=Dot(direction,applied);
            // For a symmetric positive definite matrix this curvature is positive. Any other value
            // ends the solve.
            if(double.IsNaN(denominator)||double.IsInfinity(denominator)||denominator<=0){solution.Error="FEM conjugate-gradient breakdown.";return solution;}
            double step=rz/denominator;
            for(int i=0;i<n;i++){velocity[i]+=step*direction[i];residual[i]-=step*applied[i];}
            // The residual norm is measured relative to the right-hand-side norm.
            solution.Iterations=iteration+1;solution.RelativeResidual=Math.Sqrt(Dot(residual,residual))/initial;
            bool recomputed=false;
            if(solution.RelativeResidual<tolerance)
            {
                // The updated residual can drift from the true one, so convergence is confirmed
                // against rhs minus the matrix times the velocity, with twice the tolerance
                // allowed.
                Apply(velocity,applied);for(int i=0;i<n;i++)residual[i]=rhs[i]-applied[i];
                solution.RelativeResidual=Math.Sqrt(Dot(residual,residual))/initial;
                if(solution.RelativeResidual<tolerance*2){solution.Velocity=velocity;return solution;}
                recomputed=true;
            }
            for(int i=0;i<n;i++)z[i]=residual[i]/diagonal[i];
            // If the recomputed residual did not pass, beta is zero, which restarts from a
            // preconditioned steepest-descent direction.
            double nextRz=Dot(residual,z);double beta=recomputed?0:nextRz/rz;
            for(int i=0;i<n;i++)direction[i]=z[i]+beta*direction[i];
            rz=nextRz;
        }
        // Reached only after maxIterations steps without an accepted residual.
        solution.Error="FEM solver did not converge. Reduce the mesh aspect ratio or revise the geometry.";return solution;
    }

    /// <summary>Returns the exact integral of the piecewise-linear scalar field over the area mesh.</summary>
    public static double Integral(FemMesh mesh,double[] values)
    {
        // For a linear field, the exact integral over a triangle is its area times the mean of its
        // vertex values.
        double total=0;foreach(var t in mesh.Triangles)total+=t.Area*(values[t.N0]+values[t.N1]+values[t.N2])/3;return total;
    }

    /// <summary>
    /// Integrates only boundary segments explicitly marked as surface boundaries between two stations.
    /// Returns zero covered length when the station has no free-surface segment.
    /// </summary>
    public static double SurfaceMean(FemMesh mesh,double[] values,double left,double right,out double covered)
    {
        double total=0;covered=0;
        foreach(var edge in mesh.Boundary)if(edge.Surface)
        {
            var a=mesh.Nodes[edge.A];var b=mesh.Nodes[edge.B];double av=values[edge.A],bv=values[edge.B];
            // Orders the endpoints so that a.X is at most b.X and the clipping below works left to
            // right.
            if(a.X>b.X){(a,b)=(b,a);(av,bv)=(bv,av);}
            // Clips the edge to [left,right]. Edges with no overlap or no horizontal extent are
            // skipped.
            double cutLeft=Math.Max(left,a.X),cutRight=Math.Min(right,b.X);if(cutRight<=cutLeft||b.X<=a.X)continue;
            // Interpolates linearly to the clipped ends. With a.X=0, b.X=4, av=1, bv=3, left=1 and
            // right=3, this gives 1.5 and 2.5, adding 4 to total and 2 to covered.
            double cutAv=av+(bv-av)*(cutLeft-a.X)/(b.X-a.X),cutBv=av+(bv-av)*(cutRight-a.X)/(b.X-a.X);
            total+=(cutAv+cutBv)*0.5*(cutRight-cutLeft);covered+=cutRight-cutLeft;
        }
        // Returns a length-weighted mean over the covered part.
        return covered>0?total/covered:0;
    }
}

/// <summary>Exact nearest-point search over wall segments.</summary>
public sealed class WallDistance
{
    /// <summary>
    /// Caches each segment's start, delta, squared length and box. Top is the smaller Y. Index
    /// keeps the original wall position because Build reorders the array.
    /// </summary>
    private struct Segment
    {
        public FemPoint Start;public FemPoint Delta;public double LengthSquared;
        public double Left;public double Right;public double Top;public double Bottom;
        public int Index;
        public double CenterX => Left*0.5+Right*0.5;
        public double CenterY => Top*0.5+Bottom*0.5;
    }
    /// <summary>
    /// A box over segments[First..First+Count). A node is a leaf when ChildLeft is negative.
    /// </summary>
    private struct Node{public double Left;public double Right;public double Top;public double Bottom;public int First;public int Count;public int ChildLeft;public int ChildRight;}
    private readonly Segment[] segments;private readonly List<Node> nodes;

    /// <summary>Builds a static bounding-volume tree over all wall segments.</summary>
    public WallDistance(IList<FemPoint[]> walls)
    {
        segments=new Segment[walls.Count];
        for(int i=0;i<walls.Count;i++)
        {
            // Each wall uses only its first two points.
            var a=walls[i][0];var b=walls[i][1];var delta=b-a;
            segments[i]=new Segment{Start=a,Delta=delta,LengthSquared=FemPoint.Dot(delta,delta),Left=Math.Min(a.X,b.X),Right=Math.Max(a.X,b.X),
                Top=Math.Min(a.Y,b.Y),Bottom=Math.Max(a.Y,b.Y),Index=i};
        }
        // With no walls no node is built, and Distance returns double.MaxValue with wall -1.
        nodes=new(2*walls.Count);if(segments.Length!=0)Build(0,segments.Length);
    }

    /// <summary>
    /// Adds the node before recursing, so the root is index 0. Ranges larger than 8 are split at
    /// the median center along the box's longer axis, giving children contiguous halves.
    /// </summary>
    private int Build(int first,int count)
    {
        var start=segments[first];
        var box=new Node{Left=start.Left,Right=start.Right,Top=start.Top,Bottom=start.Bottom,First=first,Count=count,ChildLeft=-1,ChildRight=-1};
        for(int i=first+1;i<first+count;i++)
        {
            var segment=segments[i];box=box with
            {
                Left=Math.Min(box.Left,segment.Left),Right=Math.Max(box.Right,segment.Right),
                Top=Math.Min(box.Top,segment.Top),Bottom=Math.Max(box.Bottom,segment.Bottom)
            };
        }
        int index=nodes.Count;nodes.Add(box);
        if(count>8)
        {
            bool splitX=box.Right-box.Left>=box.Bottom-box.Top;int mid=first+count/2;
            Array.Sort(segments,first,count,Comparer<Segment>.Create((a,b)=>splitX?a.CenterX.CompareTo(b.CenterX):a.CenterY.CompareTo(b.CenterY)));
            int leftChild=Build(first,mid-first);int rightChild=Build(mid,first+count-mid);
            // Node is a struct held by value in a list, so the updated copy must be written back.
            box=box with{ChildLeft=leftChild,ChildRight=rightChild};nodes[index]=box;
        }
        return index;
    }

    /// <summary>
    /// Returns the point-to-box distance reduced by a small margin scaled by coordinate magnitude.
    /// This keeps rounding from making the bound exceed a true distance and wrongly pruning a box.
    /// </summary>
    private static double LowerBound(Node node,FemPoint point)
    {
        double dx=Math.Max(Math.Max(node.Left-point.X,0),point.X-node.Right);
        double dy=Math.Max(Math.Max(node.Top-point.Y,0),point.Y-node.Bottom);
        double scale=Math.Max(Math.Max(Math.Max(1,Math.Abs(point.X)),Math.Max(Math.Abs(point.Y),Math.Abs(node.Left))),
            Math.Max(Math.Max(Math.Abs(node.Right),Math.Abs(node.Top)),Math.Abs(node.Bottom)));
        return Math.Max(0,Math.Sqrt(dx*dx+dy*dy)-7.105427357601002e-15*scale);
    }

    private void Nearest(int index,FemPoint point,ref double best,ref int bestWall)
    {
        var node=nodes[index];
        if(node.ChildLeft<0)
        {
            for(int i=node.First;i<node.First+node.Count;i++)
            {
                // Projects the point onto the segment, clamped to the segment. A zero-length
                // segment uses its start.
                var segment=segments[i];double t=segment.LengthSquared==0?0:
                    FemGeometry.Clamp(FemPoint.Dot(point-segment.Start,segment.Delta)/segment.LengthSquared,0,1);
                double distance=FemPoint.Distance(point,segment.Start+t*segment.Delta);
                if(distance<best){best=distance;bestWall=segment.Index;}
            }
            return;
        }
        int a=node.ChildLeft;int b=node.ChildRight;
        double da=LowerBound(nodes[a],point);double db=LowerBound(nodes[b],point);
        // Visits the nearer child first, so best shrinks early and the farther child is more often
        // pruned.
        if(db<da){(da,db)=(db,da);(a,b)=(b,a);}
        // Uses <= so that children whose bound ties the current best are still searched.
        if(da<=best)Nearest(a,point,ref best,ref bestWall);
        if(db<=best)Nearest(b,point,ref best,ref bestWall);
    }

    /// <summary>Returns the Euclidean distance from a point to the nearest defined wall segment.</summary>
    public double Distance(FemPoint point)
    {
        // Discards the wall index and returns only the distance.
        return Distance(point,out _);
    }

    /// <summary>Returns the nearest wall segment and its Euclidean distance.</summary>
    public double Distance(FemPoint point,out int wall)
    {
        double best=double.MaxValue;wall=-1;
        if(nodes.Count>0)Nearest(0,point,ref best,ref wall);
        return best;
    }
}

/// <summary>One FEM boundary segment with its surface flag and pool.</summary>
public struct FemEdge{public int A;public int B;public bool Surface;public int Pool;}
