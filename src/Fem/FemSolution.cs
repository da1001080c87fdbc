/*
 * Holds a solver run's velocities, iteration count, relative residual, and cancel or error status.
 */
namespace ChannelProfileConfig.Fem
{
    /// <summary>A solved steady-momentum velocity field.</summary>
    public sealed class FemSolution
    {
        public double[] Velocity;
        public int Iterations;
        public double RelativeResidual;
        public bool Cancelled;
        public string Error = "";
    }
}
