namespace G4CompassMath.Data
{
    /// <summary>
    /// Heading, pitch, roll and tilt in degrees. Fields, so that they can be passed by ref.
    /// </summary>
    public class Hpr
    {
        public double HeadingDeg;
        public double PitchDeg;
        public double RollDeg;
        public double TiltDeg;

        public Hpr()
        {
        }

        public Hpr(double headingDeg, double pitchDeg, double rollDeg, double tiltDeg)
        {
            HeadingDeg = headingDeg;
            PitchDeg = pitchDeg;
            RollDeg = rollDeg;
            TiltDeg = tiltDeg;
        }
    }
}
