using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using G4CompassMath.Enums;

namespace G4CompassMath.EllipsoidMath
{
    /// <summary>
    /// Tilt-compensated heading, pitch and roll, and the hard iron (sphere) fit.
    /// </summary>
    public static class CompassG2Math
    {
        private const double DegreesPerRadian = 180.0 / Math.PI;

        /// <summary>
        /// Heading, pitch, roll and tilt in degrees from one accelerometer and magnetometer
        /// sample. Body axes are x forward, y right, z down, and a level, still sensor reads
        /// a = (0, 0, 1). Both vectors are first multiplied by the alignment matrix, then turned
        /// 180 degrees about x when systemOrientation is up (1). Heading is in [0, 360).
        /// </summary>
        public static void ComputeHPR_withTilt(double ax, double ay, double az, double mx, double my, double mz,
            double[,] alignment, byte systemOrientation, ref double heading, ref double pitch, ref double roll, ref double tilt)
        {
            double[] a = Align(alignment, systemOrientation, ax, ay, az);
            double[] m = Align(alignment, systemOrientation, mx, my, mz);
            double phi = Math.Atan2(a[1], a[2]);
            double theta = Math.Atan2(-a[0], Math.Sqrt(a[1] * a[1] + a[2] * a[2]));
            double xh = m[0] * Math.Cos(theta) + m[1] * Math.Sin(theta) * Math.Sin(phi) + m[2] * Math.Sin(theta) * Math.Cos(phi);
            double yh = m[1] * Math.Cos(phi) - m[2] * Math.Sin(phi);
            heading = (Math.Atan2(-yh, xh) * DegreesPerRadian + 360.0) % 360.0;
            pitch = theta * DegreesPerRadian;
            roll = phi * DegreesPerRadian;
            tilt = Math.Acos(a[2] / Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2])) * DegreesPerRadian;
        }

        /// <summary>
        /// Least-squares sphere through the points: offsets (column 0) are minus its centre, and
        /// scales (column 1) are 1. Points in one plane leave the centre free along the plane's
        /// normal; the solution of smallest norm then puts it in the plane of the points.
        /// </summary>
        public static void Compute_Hard_Iron_Calibration_Coeffs_V2(double[] mx, double[] my, double[] mz, int n, ref double[,] coefsOut)
        {
            double[][] axes = { mx, my, mz };
            double[] mean = axes.Select(axis => axis.Take(n).Average()).ToArray();
            double scale;
            double[][] q = CompassFlatCal.Normalise(axes, n, mean, out scale);
            // |q|² = 2 c·q + d, with c the centre of the normalised points.
            Matrix<double> a = Matrix<double>.Build.Dense(n, 4, (i, k) => k < 3 ? 2.0 * q[k][i] : 1.0);
            Vector<double> b = Vector<double>.Build.Dense(n, i => q[0][i] * q[0][i] + q[1][i] * q[1][i] + q[2][i] * q[2][i]);
            int rank;
            double[] solution = CompassFlatCal.SolveLeastSquares(a, b, out rank);
            for (int k = 0; k < 3; k++)
            {
                coefsOut[k, 0] = -(mean[k] + scale * solution[k]);
                coefsOut[k, 1] = 1.0;
            }
        }

        /// <summary>
        /// alignment · v, turned 180 degrees about x (y and z negated) for systemOrientation 1.
        /// </summary>
        private static double[] Align(double[,] alignment, byte systemOrientation, double x, double y, double z)
        {
            double sign = systemOrientation == (byte)SystemOrientation.kSystemOrientationUp ? -1.0 : 1.0;
            return new double[]
            {
                alignment[0, 0] * x + alignment[0, 1] * y + alignment[0, 2] * z,
                sign * (alignment[1, 0] * x + alignment[1, 1] * y + alignment[1, 2] * z),
                sign * (alignment[2, 0] * x + alignment[2, 1] * y + alignment[2, 2] * z)
            };
        }
    }
}
