namespace G4CompassMath.Data
{
    /// <summary>
    /// A sample taken to check the calibration, with the heading it should give (NaN = none) and
    /// the results that CompassCheck.RecomputeAll fills in.
    /// </summary>
    public class CheckPoint
    {
        public double ReferenceHeading { get; set; } = double.NaN;
        public CalSample RawSample { get; set; } = new CalSample();
        public Hpr CorrectedHpr { get; set; } = new Hpr();
        public double CorrectedFieldStrength { get; set; }
        /// <summary>
        /// Corrected heading minus reference heading, in (-180, 180]; NaN without a reference.
        /// </summary>
        public double HeadingErrorInDegrees { get; set; } = double.NaN;
    }
}
