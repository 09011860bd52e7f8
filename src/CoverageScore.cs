namespace G4CompassMath.Calculations
{
    /// <summary>
    /// The band of y, in degrees, that every column of a coverage map covers.
    /// </summary>
    public class CoverageScore
    {
        public double MinTilt { get; set; }
        public double MaxTilt { get; set; }
    }
}
