/*
 * Provides dense double matrix and vector helpers: column sums, minimum and maximum, element-wise
 * and scalar arithmetic, products, copying a column in and out, and a determinant and inverse
 * built on an in-place LU decomposition. ComputeDeterminant and ComputeInverseMatrix both clone
 * their input before calling LUDecomp, which overwrites the copy with packed L and U factors and
 * fills a pivot index array. ComputeDeterminant then multiplies the U diagonal by the swap sign,
 * while ComputeInverseMatrix solves each identity column through LUBksb. Methods that return
 * arrays allocate new ones, while InitializeMatrix, InitializeVector and PutMatrixColumn write
 * into the array passed in. Results are allocated zero-based and indexed with the input's bounds,
 * so zero-based input is assumed, and square input for the products, the inverse and the
 * determinant.
 */
namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools
{
    /// <summary>
    /// Utility class that offers matrix operations
    /// </summary>
    public class MatrixMath
    {
        //computes the column sums of a matrix
        public double[] ComputeCsum(double[,] matrix)
        {
            double temp;
            int row, col;

            // The outer loop runs over columns and the inner over rows; indexing csum by column
            // assumes zero-based arrays.
            int i = matrix.GetLowerBound(0);
            int j = matrix.GetUpperBound(0);
            int k = matrix.GetLowerBound(1);
            int l = matrix.GetUpperBound(1);

            // csum has one slot per column; for example, [[1,2],[3,4]] gives {4, 6}.
            int n = matrix.GetLength(1);

            double[] csum = new double[n];
            for (col = k; col <= l; col++)
            {
                temp = 0;
                for (row = i; row <= j; row++)
                {
                    temp = temp + (double)matrix.GetValue(row, col);
                }

                csum[col] = temp;
            }

            return csum;
        }

        /// <summary>
        /// LUDecomp leaves det at +1 or -1 by the parity of its row swaps, and multiplying by U's
        /// diagonal then gives the determinant. For [[0,1],[1,0]], one swap makes det -1 and the
        /// diagonal is 1, 1, so the result is -1. For [[2,0],[0,3]] there is no swap, giving 1*2*3
        /// = 6.
        /// </summary>
        public double ComputeDeterminant(double[,] matrix)
        {
            int i;
            double det = 0;

            int lowerBound = matrix.GetLowerBound(0);
            int upperBound = matrix.GetUpperBound(0);

            //Initializing variables to pass to matrix functions

            int row2 = matrix.GetLength(0);

            double[] indx = new double[row2];
            // Working on a clone keeps the caller's matrix intact, because LUDecomp overwrites its
            // argument with the factors.
            double[,] temp = (double[,])matrix.Clone();

            LUDecomp(temp, indx, ref det);

            // An exactly zero pivot left on the diagonal by LUDecomp makes this product 0.
            for (i = lowerBound; i <= upperBound; i++)
            {
                det = det * temp[i, i];
            }

            return det;
        }

        /// <summary>
        /// Solves A x = e_i for each identity column e_i using one shared LU factorization, so
        /// column i of the result is column i of the inverse.
        /// </summary>
        public double[,] ComputeInverseMatrix(double[,] matrix)
        {
            double d = 1.0;

            int m_row = matrix.GetLength(0);
            int m_col = matrix.GetLength(1);
            int indx0 = matrix.GetLowerBound(0);
            int limit1 = matrix.GetUpperBound(0);

            double[] index = new double[m_row];

            double[,] temp = (double[,])matrix.Clone();

            double[,] y = new double[m_row, m_col];
            // GetIdentityMatrix uses y only for its shape and returns a new array, which is why
            // the result is reassigned.
            y = GetIdentityMatrix(y);

            LUDecomp(temp, index, ref d);

            for (int i = indx0; i <= limit1; i++)
            {
                // Each column is read, solved in place by LUBksb and written back to the same
                // position, so the columns do not depend on each other or on loop order.
                double[] col = GetMatrixColumn(y, i);
                LUBksb(temp, index, col);

                PutMatrixColumn(y, col, i);
            }

            return y;
        }

        public double[,] GetIdentityMatrix(double[,] matrix)
        {
            int j, i;

            int indx0 = matrix.GetLowerBound(0);
            int indx1 = matrix.GetUpperBound(0);
            // indxval tracks the diagonal column for row i; it starts at the lower bound and
            // advances by one per row.
            int indxval = indx0;

            // Cloning gives a result of the same shape without touching the input; every value of
            // the clone is then overwritten.
            double[,] temp = (double[,])matrix.Clone();


            for (i = indx0; i <= indx1; i++)
            {
                for (j = indx0; j <= indx1; j++)
                {
                    if (indxval == j)
                    {
                        temp[i, j] = 1.0;
                    }
                    else
                    {
                        temp[i, j] = 0.0;
                    }
                }
                indxval++;
            }

            return temp;
        }

        public double[] GetMatrixColumn(double[,] matrix, int colPos)
        {
            int columnSize = matrix.GetLength(1);

            int indx0 = matrix.GetLowerBound(0);
            int indx1 = matrix.GetUpperBound(0);

            // The vector is sized by the column count but filled once per row index, so the row
            // and column counts must match and start at zero.
            double[] vec = new double[columnSize];

            for (int row = indx0; row <= indx1; row++)
                vec[row] = (double)matrix.GetValue(row, colPos);

            return vec;
        }

        public void InitializeMatrix(double[,] matrix, double initValue)
        {
            int j, i;

            int indx_row0 = matrix.GetLowerBound(0);
            int indx_col0 = matrix.GetLowerBound(1);
            int indx_row1 = matrix.GetUpperBound(0);
            int indx_col1 = matrix.GetUpperBound(1);

            for (i = indx_row0; i <= indx_row1; i++)
            {
                for (j = indx_col0; j <= indx_col1; j++)
                {
                    matrix[i, j] = initValue;
                }
            }
        }

        public void InitializeVector(double[] vector, double initValue)
        {
            int row;

            int indx0 = vector.GetLowerBound(0);
            int indx1 = vector.GetUpperBound(0);

            for (row = indx0; row <= indx1; row++)
            {
                vector[row] = initValue;
            }
        }

        public double GetMaxMatrixValue(double[,] matrix)   
        {
            int row, col;

            int indx_row0 = matrix.GetLowerBound(0);
            int indx_row1 = matrix.GetUpperBound(0);

            int indx_col0 = matrix.GetLowerBound(1);
            int indx_col1 = matrix.GetUpperBound(1);

            // Seeding from the first element means an empty matrix throws IndexOutOfRangeException
            // at this read. Because the comparison is strict, ties keep the earlier value.
            double maxVal = (double)matrix.GetValue(indx_row0, indx_col0);

            for (row = indx_row0; row <= indx_row1; row++)
                for (col = indx_col0; col <= indx_col1; col++)
                {
                    if ((double)matrix.GetValue(row, col) > maxVal)
                        maxVal = (double)matrix.GetValue(row, col);
                }
            return maxVal;
        }

        public double GetMaxVectorValue(double[] vector)
        {
            int row;

            int indx_row0 = vector.GetLowerBound(0);
            int indx_row1 = vector.GetUpperBound(0);

            // As with the matrix version, an empty vector throws at this first read.
            double maxVal = (double)vector.GetValue(indx_row0);

            for (row = indx_row0; row <= indx_row1; row++)
            {
                if ((double)vector.GetValue(row) > maxVal)
                    maxVal = (double)vector.GetValue(row);
            }

            return maxVal;
        }

        public double GetMinMatrixValue(double[,] matrix)  
        {
            int row, col;

            int indx_row0 = matrix.GetLowerBound(0);
            int indx_row1 = matrix.GetUpperBound(0);

            int indx_col0 = matrix.GetLowerBound(1);
            int indx_col1 = matrix.GetUpperBound(1);

            // Seeded from the first element like GetMaxMatrixValue, with the same empty-input
            // behaviour.
            double minVal = (double)matrix.GetValue(indx_row0, indx_col0);

            for (row = indx_row0; row <= indx_row1; row++)
                for (col = indx_col0; col <= indx_col1; col++)
                {
                    if ((double)matrix.GetValue(row, col) < minVal)
                        minVal = (double)matrix.GetValue(row, col);
                }
            return minVal;
        }

        public double GetMinVectorValue(double[] vector)
         {
            int row;

            int indx_row0 = vector.GetLowerBound(0);
            int indx_row1 = vector.GetUpperBound(0);

            // An empty vector throws here, and strict comparison keeps the first of equal minima.
            double minVal = (double)vector.GetValue(indx_row0);

            for (row = indx_row0; row <= indx_row1; row++)
            {
                if ((double)vector.GetValue(row) < minVal)
                    minVal = (double)vector.GetValue(row);
            }

            return minVal;
        }

        public double[,] MultiplyMatrices(double[,] matrixA, double[,] matrixB)
        {
            double temp;
            int row, col, i;

            // All three loops run over A's row range, so this forms the product of two n-by-n
            // matrices, where n is A's row count. result[row, col] is reassigned after each term,
            // so its last value is the full dot product.
            int rowSize = matrixA.GetLength(0); //size of first matrix row
            int colSize = matrixA.GetLength(1); //size of first matrix column

            int indx0 = matrixA.GetLowerBound(0);
            int indx1 = matrixA.GetUpperBound(0);

            double[,] result = new double[rowSize, colSize];

            for (row = indx0; row <= indx1; row++)
            {
                for (col = indx0; col <= indx1; col++)
                {
                    temp = 0;
                    for (i = indx0; i <= indx1; i++)
                    {
                        temp = temp + ((double)matrixA.GetValue(row, i) * (double)matrixB.GetValue(i, col));
                        result[row, col] = temp;
                    }
                }
            }

            return result;
        }

        public double[,] MultiplyMatrixScalar(double[,] matrix, double scalar)
        {
            int row, col;

            int rowSize = matrix.GetLength(0); //size of first matrix row
            int colSize = matrix.GetLength(1); //size of first matrix column

            int indx_row0 = matrix.GetLowerBound(0);
            int indx_row1 = matrix.GetUpperBound(0);

            int indx_col0 = matrix.GetLowerBound(1);
            int indx_col1 = matrix.GetUpperBound(1);

            double[,] result = new double[rowSize, colSize];

            for (row = indx_row0; row <= indx_row1; row++)
            {
                for (col = indx_col0; col <= indx_col1; col++)
                {
                    result[row, col] = (double)matrix.GetValue(row, col) * scalar;
                }
            }
            return result;
        }

        public double[] MultiplyMatrixVector(double[,] matrix, double[] vector)
        {
            double temp;
            int row, col, i;

            int rowSize = matrix.GetLength(0); //size of first matrix row
            int colSize = matrix.GetLength(1); //size of first matrix column

            int indx0 = matrix.GetLowerBound(0);
            int indx1 = matrix.GetUpperBound(0);

            // Each result[row] ends as the dot product of that matrix row with vector; for
            // example, [[1,2],[3,4]] times {1,1} gives {3, 7}.
            double[] result = new double[colSize];

            for (row = indx0; row <= indx1; row++)
            {
                for (col = indx0; col <= indx1; col++)
                {
                    temp = 0;
                    for (i = indx0; i <= indx1; i++)
                    {
                        temp = temp + ((double)matrix.GetValue(row, i) * (double)vector.GetValue(i));
                        result[row] = temp;
                    }
                }
            }

            return result;
        }

        public double[] MultiplyVectorScalar(double[] vector, double scalar)
        {
            int row;

            int rowSize = vector.Length; //size of vector
            int indx_row0 = vector.GetLowerBound(0);
            int indx_row1 = vector.GetUpperBound(0);

            double[] result = new double[rowSize];

            for (row = indx_row0; row <= indx_row1; row++)
            {
                result[row] = (double)vector.GetValue(row) * scalar;
            }

            return result;
        }

        public void PutMatrixColumn(double[,] matrix, double[] vector, int colPos)
        {
            int indx_row0 = matrix.GetLowerBound(0);
            int indx_row1 = matrix.GetUpperBound(0);

            // Writes in place into matrix and indexes vector by row, so vector needs an entry for
            // every row index.
            for (int row = indx_row0; row <= indx_row1; row++)
                matrix[row, colPos] = vector[row];
        }

        public double[,] SubtractMatrices(double[,] matrixA, double[,] matrixB)
        {
            int row, col;

            int indx_row0 = matrixA.GetLowerBound(0);
            int indx_row1 = matrixA.GetUpperBound(0);

            int indx_col0 = matrixA.GetLowerBound(1);
            int indx_col1 = matrixA.GetUpperBound(1);

            int rowSize = matrixA.GetLength(0);
            int colSize = matrixA.GetLength(1);

            double[,] result = new double[rowSize, colSize];

            for (row = indx_row0; row <= indx_row1; row++)
            {
                for (col = indx_col0; col <= indx_col1; col++)
                {
                    // matrixB must cover every index of matrixA; any extra entries of B are
                    // ignored.
                    result[row, col] = (double)matrixA.GetValue(row, col) - (double)matrixB.GetValue(row, col);
                }
            }

            return result;
        }

        //From Numerical Recipes
        private void LUBksb(double[,] matrix, double[] index, double[] vector)
        {
            double sum;
            int i, j, ii, ll;

            int indx0 = matrix.GetLowerBound(0);
            int indx1 = matrix.GetUpperBound(0);

            // ii marks the first nonzero entry of the permuted right-hand side. Until one appears
            // the forward sum is skipped, since the earlier entries would only add zeros.
            ii = -1;

            for (i = indx0; i <= indx1; i++)
            {
                // index[i] names the row swapped in at step i by LUDecomp, so the same interchange
                // is replayed on vector as it is consumed.
                ll = (int)index[i];
                sum = vector[ll];
                vector[ll] = vector[i];
                if (ii != -1)
                {
                    // Forward substitution with L, whose unit diagonal is implied rather than
                    // stored.
                    for (j = ii; j <= i - 1; j++)
                    {
                        sum -= matrix[i, j] * vector[j];
                    }
                }
                else if (sum != 0)
                {
                    ii = i;
                }

                vector[i] = sum;
            }

            // Back substitution with U, from the last row upward. A zero diagonal entry yields
            // infinity or NaN through double division rather than an exception.
            for (i = indx1; i >= indx0; i--)
            {
                sum = vector[i];
                for (j = i + 1; j <= indx1; j++)
                {
                    sum -= matrix[i, j] * vector[j];
                }
                vector[i] = sum / matrix[i, i];
            }
        }
        //From Numerical Recipes 
        private void LUDecomp(double[,] matrix, double[] index, ref double det)
        {
            // det starts at +1 and flips sign on each row interchange, so on return it holds only
            // the permutation sign.
            det = 1.0;

            double big, dum, sum, temp;
            int i, j, k;
            int itmp = 0;
            double tiny = 0.0;
            // vv holds the reciprocal of each row's largest magnitude, so pivot candidates are
            // compared relative to their own row's scale. It is sized for at most 100 rows.
            int n = 100;
            double[] vv = new double[n];

            int indx_row1 = matrix.GetUpperBound(0);


            // The loops start at 0 regardless of the lower bound, so the matrix is taken as
            // zero-based and square.
            for (i = 0; i <= indx_row1; i++)
            {
                big = 0;
                for (j = 0; j <= indx_row1; j++)
                {
                    if (System.Math.Abs(matrix[i, j]) > big)
                    {
                        big = System.Math.Abs(matrix[i, j]);
                    }
                }

                // An all-zero row ends the scaling pass, so it and any later rows keep a scale of
                // 0.
                if (big == 0)
                {
                    break;
                }
                vv[i] = 1.0 / big;
            }

            // Crout's method, column by column: rows above the diagonal receive U entries, and
            // rows on and below it receive unscaled candidates for the pivot. The factors are
            // stored in place, with L below the diagonal and U on and above it.
            for (j = 0; j <= indx_row1; j++)
            {
                for (i = 0; i <= j - 1; i++)
                {
                    sum = matrix[i, j];
                    for (k = 0; k <= i - 1; k++)
                    {
                        sum -= matrix[i, k] * matrix[k, j];
                    }
                    matrix[i, j] = sum;
                }

                big = 0.0;

                for (i = j; i <= indx_row1; i++)
                {
                    sum = matrix[i, j];
                    for (k = 0; k <= j - 1; k++)
                    {
                        sum -= matrix[i, k] * matrix[k, j];
                    }
                    matrix[i, j] = sum;

                    // Because big starts at 0 and the test is >=, itmp is always set by the first
                    // candidate, and on a tie the later row wins.
                    dum = vv[i] * System.Math.Abs(sum);
                    if (dum >= big)
                    {
                        itmp = i;
                        big = dum;
                    }
                }

                // Whole rows are swapped so that earlier L entries stay with their rows. vv is
                // copied in one direction only because vv[j] is not read again once column j is
                // done.
                if (j != itmp)
                {
                    for (k = 0; k <= indx_row1; k++)
                    {
                        dum = matrix[itmp, k];
                        matrix[itmp, k] = matrix[j, k];
                        matrix[j, k] = dum;
                    }

                    det = -det;
                    vv[itmp] = vv[j];
                }
                // The pivot row is stored as a double and cast back to int in LUBksb.
                index[j] = itmp;

                if (matrix[j, j] == 0.0)
                {
                    // tiny is zero here, so a zero pivot stays zero and the column below it is
                    // left unscaled rather than divided by it.
                    matrix[j, j] = tiny;
                }

                // Divides the subdiagonal of column j by the pivot, turning it into L multipliers;
                // the last column has no subdiagonal entries.
                if (j != indx_row1 && matrix[j, j] != 0.0)
                {
                    temp = 1.0 / matrix[j, j];
                    for (i = j + 1; i <= indx_row1; i++)
                    {
                        matrix[i, j] = matrix[i, j] * temp;
                    }
                }
            }
        }
    }
}
