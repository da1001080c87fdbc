/*
 * Holds one channel cross-section as plain settable properties with no logic of its own. The
 * geometry page fills shapeNumber, parameters and unit, then passes the object on to the Y-offset
 * page.
 */
namespace ChannelProfileConfig
{
    public class ChannelProfile
    {
        public double[] parameters { get; set; }
        public int shapeNumber { get; set; }
        public string unit { get; set; }
        public double[] xCoordinates { get; set; }
        public double[] yCoordinates { get; set; }
        public double xOffset { get; set; }
        public double yOffset { get; set; }
        public double[] levels { get; set; }
        public double[] kFactors { get; set; }
        public bool hasSludge { get; set; }
        public double sludgeDepth { get; set; }
        public ManningRoughness roughness { get; set; }
        public ChannelProfile()
        {

        }
    }
}
