using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using G4CompassMath.Enums;

namespace G4CompassMath.EllipsoidMath
{
    /// <summary>
    /// The ellipsoid (3D), ellipse (2D) and tilted ellipse (2.5D) fits. Each gives coefsOut[3, 2]
    /// (column 0 the hard iron offset per raw axis, column 1 the scale per principal axis) and
    /// rotMatOut[3, 3] (the principal axes as rows). Scales keep the field's size: the scale of
    /// a fitted axis is r / a, with a its semi-axis and r the geometric mean of the fitted
    /// semi-axes; an axis that the fit does not see keeps scale 1.
    /// </summary>
    public static class CompassFlatCal
    {
        /// <summary>
        /// Singular values below this share of the largest count as zero.
        /// </summary>
        private const double RankTolerance = 1e-4;

        /// <summary>
        /// Least-squares general ellipsoid with cross terms. A quadric that is not an ellipsoid,
        /// or that the points do not fix (points in one plane), gives NaN scales.
        /// </summary>
        public static void EllipsoidFit(EllipsoidFitType fitType, double[] mx, double[] my, double[] mz, int n, ref double[,] coefsOut, ref double[,] rotMatOut)
        {
            double[] centre;
            double[,] axes;
            double[] scales;
            FitQuadric(new double[][] { mx, my, mz }, n, null, out centre, out axes, out scales);
            for (int k = 0; k < 3; k++)
            {
                coefsOut[k, 0] = -centre[k];
                coefsOut[k, 1] = scales[k];
                for (int j = 0; j < 3; j++)
                    rotMatOut[k, j] = axes[k, j];
            }
        }

        /// <summary>
        /// Least-squares ellipse in x–y, for a level turn. z is not seen: its offset is
        /// -offsets[2] and its scale 1. With keepCentre, offsets[0] and offsets[1] are taken as
        /// the centre and only the shape is fitted.
        /// </summary>
        public static void Ellipsoid2DFit(double[] mx, double[] my, double[] mz, int n, double[] offsets, ref double[,] coefsOut, ref double[,] rotMatOut, bool keepCentre)
        {
            double[] centre;
            double[,] axes;
            double[] scales;
            FitQuadric(new double[][] { mx, my }, n, keepCentre ? new double[] { offsets[0], offsets[1] } : null, out centre, out axes, out scales);
            SetPlanarResult(centre[0], centre[1], -offsets[2], axes, scales, (x, y, z) => new double[] { x, y, z }, ref coefsOut, ref rotMatOut);
        }

        /// <summary>
        /// Fits a plane to the points (its normal the direction of least spread, turned to
        /// positive z), then rotates every point in place about centre by the rotation that
        /// turns that normal onto +z. Returns the plane's tilt in degrees and the rotation.
        /// </summary>
        public static void Fit2dPlaneAndRotateAroundCenter(ref double[] mx, ref double[] my, ref double[] mz, int n, double[] centre, ref double deltaAngle, ref double[,] rotation)
        {
            double[][] points = { mx, my, mz };
            double[] mean = points.Select(axis => axis.Take(n).Average()).ToArray();
            Matrix<double> spread = Matrix<double>.Build.Dense(3, 3, (j, k) => Enumerable.Range(0, n).Sum(i => (points[j][i] - mean[j]) * (points[k][i] - mean[k])));
            // Eigenvalues of a symmetric matrix come in ascending order.
            Vector<double> normal = spread.Evd(Symmetricity.Symmetric).EigenVectors.Column(0);
            if (normal[2] < 0.0)
                normal = -normal;
            // Rotation of normal onto +z: I + [v]× + [v]×² / (1 + cos), with v = normal × z.
            Matrix<double> cross = Matrix<double>.Build.DenseOfArray(new double[,]
            {
                { 0.0, 0.0, -normal[0] },
                { 0.0, 0.0, -normal[1] },
                { normal[0], normal[1], 0.0 }
            });
            Matrix<double> turn = Matrix<double>.Build.DenseIdentity(3) + cross + cross * cross / (1.0 + normal[2]);
            for (int i = 0; i < n; i++)
            {
                Vector<double> p = turn * Vector<double>.Build.Dense(3, k => points[k][i] - centre[k]);
                for (int k = 0; k < 3; k++)
                    points[k][i] = centre[k] + p[k];
            }
            deltaAngle = Math.Acos(normal[2]) * 180.0 / Math.PI;
            rotation = turn.ToArray();
        }

        /// <summary>
        /// Least-squares ellipse in the x–y of points that Fit2dPlaneAndRotateAroundCenter
        /// rotated. The centre (ellipse centre, centre[2]) and the ellipse axes are taken back to
        /// raw axes about centre; the plane's normal keeps scale 1.
        /// </summary>
        public static void FitEllipse2d(double[] mx, double[] my, int n, double[] centre, double[,] rotation, ref double[,] coefsOut, ref double[,] rotMatOut)
        {
            double[] ellipseCentre;
            double[,] axes;
            double[] scales;
            FitQuadric(new double[][] { mx, my }, n, null, out ellipseCentre, out axes, out scales);
            // Rᵀ · v takes a vector of the rotated frame back to raw axes.
            Func<double, double, double, double[]> toRaw = (x, y, z) =>
                Enumerable.Range(0, 3).Select(i => rotation[0, i] * x + rotation[1, i] * y + rotation[2, i] * z).ToArray();
            double[] shift = toRaw(ellipseCentre[0] - centre[0], ellipseCentre[1] - centre[1], 0.0);
            SetPlanarResult(centre[0] + shift[0], centre[1] + shift[1], centre[2] + shift[2], axes, scales, toRaw, ref coefsOut, ref rotMatOut);
        }

        /// <summary>
        /// Least-squares solution of a · x = b of smallest norm. Singular values of a below
        /// RankTolerance of the largest count as zero; rank is how many are kept.
        /// </summary>
        internal static double[] SolveLeastSquares(Matrix<double> a, Vector<double> b, out int rank)
        {
            // The eigenvalues of aᵀa are the squared singular values of a.
            Evd<double> evd = a.TransposeThisAndMultiply(a).Evd(Symmetricity.Symmetric);
            Vector<double> atb = a.TransposeThisAndMultiply(b);
            double largest = evd.EigenValues.Max(value => value.Real);
            Vector<double> x = Vector<double>.Build.Dense(a.ColumnCount);
            rank = 0;
            for (int k = 0; k < a.ColumnCount; k++)
            {
                double eigenvalue = evd.EigenValues[k].Real;
                if (eigenvalue <= RankTolerance * RankTolerance * largest)
                    continue;
                Vector<double> v = evd.EigenVectors.Column(k);
                x += v * (v.DotProduct(atb) / eigenvalue);
                rank++;
            }
            return x.ToArray();
        }

        /// <summary>
        /// The points of each axis moved by origin and divided by their root mean square distance
        /// from it, which is returned as scale, so that raw counts stay well conditioned.
        /// </summary>
        internal static double[][] Normalise(double[][] axes, int n, double[] origin, out double scale)
        {
            double[][] moved = axes.Select((axis, k) => axis.Take(n).Select(v => v - origin[k]).ToArray()).ToArray();
            double rms = Math.Sqrt(moved.Sum(axis => axis.Sum(v => v * v)) / n);
            scale = rms;
            return moved.Select(axis => axis.Select(v => v / rms).ToArray()).ToArray();
        }

        /// <summary>
        /// Least-squares quadric (p - centre)ᵀ Q (p - centre) = 1 with cross terms through the
        /// points, given as one array per axis (2 or 3). It is fitted on the points moved to their
        /// mean, or to fixedCentre, which is then kept, and scaled. Gives its centre, its
        /// principal axes as rows and a scale per axis; the scales are NaN where the quadric is
        /// not an ellipse or ellipsoid, or the points do not fix it.
        /// </summary>
        private static void FitQuadric(double[][] points, int n, double[] fixedCentre, out double[] centre, out double[,] principalAxes, out double[] scales)
        {
            int d = points.Length;
            double[] origin = fixedCentre ?? points.Select(axis => axis.Take(n).Average()).ToArray();
            double scale;
            double[][] q = Normalise(points, n, origin, out scale);
            // Columns: every product q_j q_k with j <= k, then q_k unless the centre is fixed.
            int[][] products = (from j in Enumerable.Range(0, d) from k in Enumerable.Range(j, d - j) select new[] { j, k }).ToArray();
            int linearCount = fixedCentre == null ? d : 0;
            Matrix<double> a = Matrix<double>.Build.Dense(n, products.Length + linearCount,
                (i, c) => c < products.Length ? q[products[c][0]][i] * q[products[c][1]][i] : q[c - products.Length][i]);
            int rank;
            double[] solution = SolveLeastSquares(a, Vector<double>.Build.Dense(n, 1.0), out rank);
            if (rank < a.ColumnCount)
            {
                centre = origin;
                principalAxes = Matrix<double>.Build.DenseIdentity(d).ToArray();
                scales = Enumerable.Repeat(double.NaN, d).ToArray();
                return;
            }
            // qᵀ M q + 2 gᵀ q = 1 is (q - c)ᵀ M (q - c) = 1 + cᵀ M c, with c = -M⁻¹ g.
            Matrix<double> m = Matrix<double>.Build.Dense(d, d);
            for (int c = 0; c < products.Length; c++)
            {
                int j = products[c][0];
                int k = products[c][1];
                m[j, k] = j == k ? solution[c] : solution[c] / 2.0;
                m[k, j] = m[j, k];
            }
            Vector<double> g = Vector<double>.Build.Dense(d, k => linearCount > 0 ? solution[products.Length + k] / 2.0 : 0.0);
            Vector<double> shift = -m.Solve(g);
            Evd<double> evd = (m / (1.0 + shift.DotProduct(m * shift))).Evd(Symmetricity.Symmetric);
            // A negative eigenvalue gives a NaN semi-axis, and so NaN scales.
            double[] semiAxes = evd.EigenValues.Select(value => scale / Math.Sqrt(value.Real)).ToArray();
            double meanSemiAxis = Math.Pow(semiAxes.Aggregate(1.0, (product, value) => product * value), 1.0 / d);
            scales = semiAxes.Select(value => meanSemiAxis / value).ToArray();
            centre = Enumerable.Range(0, d).Select(k => origin[k] + scale * shift[k]).ToArray();
            principalAxes = evd.EigenVectors.Transpose().ToArray();
        }

        /// <summary>
        /// Fills the result of an ellipse fit: offsets minus the centre (cx, cy, cz), the two
        /// ellipse axes and the plane's normal (0, 0, 1) as rows through toRaw, scale 1 for the
        /// normal.
        /// </summary>
        private static void SetPlanarResult(double cx, double cy, double cz, double[,] axes, double[] scales,
            Func<double, double, double, double[]> toRaw, ref double[,] coefsOut, ref double[,] rotMatOut)
        {
            double[] centre = { cx, cy, cz };
            double[][] rows = { toRaw(axes[0, 0], axes[0, 1], 0.0), toRaw(axes[1, 0], axes[1, 1], 0.0), toRaw(0.0, 0.0, 1.0) };
            for (int k = 0; k < 3; k++)
            {
                coefsOut[k, 0] = -centre[k];
                coefsOut[k, 1] = k < 2 ? scales[k] : 1.0;
                for (int j = 0; j < 3; j++)
                    rotMatOut[k, j] = rows[k][j];
            }
        }
    }
}
