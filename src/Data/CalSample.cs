namespace G4CompassMath.Data
{
    /// <summary>
    /// One raw sample: magnetometer M in raw counts and accelerometer A in g.
    /// </summary>
    public class CalSample
    {
        public CalPoint M;
        public CalPoint A;
    }
}
