namespace G4CompassMath.Calculations
{
    /// <summary>
    /// The grid of a coverage analysis, in degrees: column width along x (heading), cell height
    /// along y (0 = one cell per column), and the widest empty strips that are passed over.
    /// </summary>
    public class CoverageSetup
    {
        public double CellWidth { get; set; }
        public double CellHeight { get; set; }
        public double MaxUndefinedVerticalStripInDegrees { get; set; }
        public double MaxUndefinedHorizontalStripInDegrees { get; set; }
    }
}
