namespace G4CompassMath.Data
{
    /// <summary>
    /// The pitch and roll bands, in degrees, that the calibration samples cover at every heading.
    /// </summary>
    public class CompassCalTiltScore
    {
        public double PitchBandMinInDegrees { get; set; }
        public double PitchBandMaxInDegrees { get; set; }
        public double RollBandMinInDegrees { get; set; }
        public double RollBandMaxInDegrees { get; set; }
    }
}
