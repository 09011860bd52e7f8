/*
 * Holds one compass configuration: the compass orientation, the system orientation and a 3x3
 * alignment matrix. The full constructor stores the given values, and the empty constructor
 * applies Reset's defaults.
 */
using G4CompassMath.Enums;

namespace G4CompassMath.Calculations
{
    public class CompassSetup
    {
        public CompassSetup( CompassOrientation compassOrientation, SystemOrientation systemOrientation, double[,] alignmentMatrix )
        {
            CompassOrientation = compassOrientation;
            SystemOrientation = systemOrientation;
            // The array is kept by reference, so later changes the caller makes to it show here.
            AlignmentMatrix = alignmentMatrix;
        }
        public CompassSetup()
        {
            Reset();
        }

        public CompassOrientation CompassOrientation { get; set; }
        public SystemOrientation SystemOrientation { get; set; }
        public double[,] AlignmentMatrix { get; set; }

        public void Reset()
        {
            CompassOrientation = CompassOrientation.kCompassOrientation_Up;
            SystemOrientation = SystemOrientation.kSystemOrientationDown;
            // Each Reset builds a new identity matrix.
            AlignmentMatrix = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        }
    }
}
