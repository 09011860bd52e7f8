namespace G4CompassMath.Data
{
    /// <summary>
    /// One point of the magnetic error line: a heading and its error, both in degrees.
    /// </summary>
    public class CheckPlotPoint
    {
        public int HeadingInDegrees { get; set; }
        public double ErrorInDegrees { get; set; }
    }
}
