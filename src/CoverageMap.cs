namespace G4CompassMath.Calculations
{
    /// <summary>
    /// The result of a coverage analysis.
    /// </summary>
    public class CoverageMap
    {
        public CoverageScore Score { get; set; } = new CoverageScore();
    }
}
