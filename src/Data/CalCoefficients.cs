namespace G4CompassMath.Data
{
    /// <summary>
    /// The coefficients of one calibration: a raw point p is corrected as
    /// Rᵀ · diag(SoftIronScales) · R · (p + HardIronOffsets), with R the RotationMatrix, whose rows
    /// are the principal axes of the fit. RsSoftIronMatrix3X3 holds Rᵀ · diag(S) · R row-major.
    /// </summary>
    public class CalCoefficients
    {
        public CalPoint HardIronOffsets;
        public CalPoint SoftIronScales;
        public double[,] RotationMatrix;
        public double[] RsSoftIronMatrix3X3;

        public CalCoefficients()
        {
            Reset();
        }

        /// <summary>
        /// Copies the arrays, so the new coefficients share nothing with the given ones.
        /// </summary>
        public CalCoefficients(CalPoint hardIronOffsets, CalPoint softIronScales, double[,] rotationMatrix, double[] rsSoftIronMatrix3X3)
        {
            HardIronOffsets = hardIronOffsets;
            SoftIronScales = softIronScales;
            RotationMatrix = (double[,])rotationMatrix.Clone();
            RsSoftIronMatrix3X3 = (double[])rsSoftIronMatrix3X3.Clone();
        }

        /// <summary>
        /// No correction: offsets 0, scales 1, rotation and Rs identity.
        /// </summary>
        public void Reset()
        {
            HardIronOffsets = new CalPoint(0.0, 0.0, 0.0);
            SoftIronScales = new CalPoint(1.0, 1.0, 1.0);
            RotationMatrix = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            RsSoftIronMatrix3X3 = new double[9] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        }
    }
}
