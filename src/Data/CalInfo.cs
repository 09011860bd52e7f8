namespace G4CompassMath.Data
{
    /// <summary>
    /// Information kept beside a calibration. The library reads none of it.
    /// </summary>
    public class CalInfo
    {
    }
}
