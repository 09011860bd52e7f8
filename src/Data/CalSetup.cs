using G4CompassMath.Enums;

namespace G4CompassMath.Data
{
    /// <summary>
    /// The settings of a calibration or of one pass: the fit type, the cell size used to bin the
    /// points (0 = no binning) and whether points are transformed through the matrix.
    /// </summary>
    public class CalSetup
    {
        public CalSetup()
        {
            Reset();
        }

        public CalType CalType { get; set; }
        public double NominalCellSizeDeg { get; set; }
        public bool UseMatrixPointTransformation { get; set; }

        public void Reset()
        {
            CalType = CalType.kCompassCal_Auto;
            NominalCellSizeDeg = 0.0;
            UseMatrixPointTransformation = false;
        }
    }
}
