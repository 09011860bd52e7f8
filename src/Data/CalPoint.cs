using System;

namespace G4CompassMath.Data
{
    /// <summary>
    /// A point or vector in three axes, such as one magnetometer or accelerometer reading. A
    /// struct, so an assignment copies it.
    /// </summary>
    public struct CalPoint
    {
        public double X;
        public double Y;
        public double Z;

        public CalPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static CalPoint operator +(CalPoint a, CalPoint b)
        {
            return new CalPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static CalPoint operator -(CalPoint a, CalPoint b)
        {
            return new CalPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static CalPoint operator *(CalPoint a, double factor)
        {
            return new CalPoint(a.X * factor, a.Y * factor, a.Z * factor);
        }

        public double Magnitude()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        /// <summary>
        /// Corrects a raw point: Rᵀ · diag(S) · R · (raw + H), with H the hard iron offsets, S the
        /// soft iron scales and R the rotation matrix of the coefficients.
        /// </summary>
        public CalPoint CorrectRawPoint(CalPoint raw, CalCoefficients c)
        {
            return Transform(raw + c.HardIronOffsets, c.RotationMatrix, c.SoftIronScales);
        }

        /// <summary>
        /// The exact inverse of CorrectRawPoint: Rᵀ · diag(1 / S) · R · corrected - H.
        /// </summary>
        public CalPoint GetRawPointFromCorrectedPoint(CalPoint corrected, CalCoefficients c)
        {
            CalPoint inverseScales = new CalPoint(1.0 / c.SoftIronScales.X, 1.0 / c.SoftIronScales.Y, 1.0 / c.SoftIronScales.Z);
            return Transform(corrected, c.RotationMatrix, inverseScales) - c.HardIronOffsets;
        }

        /// <summary>
        /// Rᵀ · diag(scales) · R · p.
        /// </summary>
        private static CalPoint Transform(CalPoint p, double[,] r, CalPoint scales)
        {
            double u = scales.X * (r[0, 0] * p.X + r[0, 1] * p.Y + r[0, 2] * p.Z);
            double v = scales.Y * (r[1, 0] * p.X + r[1, 1] * p.Y + r[1, 2] * p.Z);
            double w = scales.Z * (r[2, 0] * p.X + r[2, 1] * p.Y + r[2, 2] * p.Z);
            return new CalPoint(r[0, 0] * u + r[1, 0] * v + r[2, 0] * w,
                                r[0, 1] * u + r[1, 1] * v + r[2, 1] * w,
                                r[0, 2] * u + r[1, 2] * v + r[2, 2] * w);
        }
    }
}
