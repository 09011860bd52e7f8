// Stand-in for DotNumerics.LinearAlgebra.Matrix: the DotNumerics library is served by no registry
// here, so this file holds only the members that G4CompassMath calls and hands the work on to
// MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// A dense matrix of doubles.
    /// </summary>
    public class Matrix
    {
        private readonly Matrix<double> values;

        /// <summary>
        /// A matrix of the given size, filled with zeros.
        /// </summary>
        public Matrix(int rows, int columns)
            : this(Matrix<double>.Build.Dense(rows, columns))
        {
        }

        private Matrix(Matrix<double> values)
        {
            this.values = values;
        }

        public double this[int row, int column]
        {
            get { return values[row, column]; }
            set { values[row, column] = value; }
        }

        /// <summary>
        /// A new matrix that is the transpose of this one.
        /// </summary>
        public Matrix Transpose()
        {
            return new Matrix(values.Transpose());
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            return new Matrix(left.values * right.values);
        }
    }
}
