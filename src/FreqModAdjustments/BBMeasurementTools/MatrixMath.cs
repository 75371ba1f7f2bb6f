/*
 * Dense double-matrix helpers: column sums, elementwise and scalar arithmetic, products, min/max
 * scans, fills and column copying, plus a determinant and an inverse built on a private in-place
 * LU decomposition with row pivoting. ComputeDeterminant and ComputeInverseMatrix each clone their
 * input, let LUDecomp factor the clone and record its row swaps in an index array, then either
 * multiply the diagonal or solve one identity column at a time through LUBksb. The class keeps no
 * state, so each call stands alone. Several methods take every loop bound from dimension 0 and so
 * expect square matrices.
 */
namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{

    public class MatrixMath
    {
        //*********************************************************
        public double[] ComputeCsum(double[,] matrix)
        {
            // Adds down each column, giving one entry per column: [[1,2],[3,4]] gives [4,6].
            // Indexing CSum with i relies on the usual zero lower bound.
            var colSum = 0.0;
            var lobRow = matrix.GetLowerBound(0);
            var lobCol = matrix.GetLowerBound(1);
            var uobRow = matrix.GetUpperBound(0);
            var uobCol = matrix.GetUpperBound(1);
            var cols = matrix.GetLength(1);

            var CSum = new double[cols];

            for (var i = lobCol; i <= uobCol; i++)
            {
                colSum = 0.0;
                for (var j = lobRow; j <= uobRow; j++)
                    colSum = colSum + matrix[j, i];
                CSum[i] = colSum;
            }

            return CSum;
        }

        //*********************************************************
        public double ComputeDeterminant(double[,] matrix)
        {
            // The input is cloned and left unchanged; LUDecomp sets det to +1 or -1 by the parity
            // of its row swaps, and the loop multiplies in the U diagonal. For [[0,1],[1,0]] one
            // swap gives -1, the diagonal is 1 and 1, so the result is -1. A zero pivot stays
            // zero, making the result 0.
            var det = 0.0;
            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);
            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);

            var index = new double[rows];
            var LUMatrix = (double[,])matrix.Clone();

            LUDecomp(LUMatrix, index, ref det);

            for (var i = lob; i <= uob; i++)
                det = det * LUMatrix[i, i];

            return det;
        }

        //*********************************************************
        public double[,] ComputeInverseMatrix(double[,] matrix)
        {
            // Solves A x = e_i for each identity column e_i from a single factorization, and each
            // solution becomes column i of the inverse; det is filled by LUDecomp but not
            // returned.
            var det = 1.0;
            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);
            var index = new double[rows];
            var LUMatrix = (double[,])matrix.Clone();
            var inverse = new double[rows, cols];

            // GetIdentityMatrix returns a new clone, so the zero matrix built above is replaced
            // rather than filled in place.
            inverse = GetIdentityMatrix(inverse);

            LUDecomp(LUMatrix, index, ref det);
            for (var i = lob; i <= uob; i++)
            {
                // LUBksb overwrites the copied column with the solution, which PutMatrixColumn
                // then writes back into the same column.
                var column = GetMatrixColumn(inverse, i);
                LUBksb(LUMatrix, index, column);
                PutMatrixColumn(inverse, column, i);
            }

            return inverse;
        }

        //*********************************************************
        public double[,] GetIdentityMatrix(double[,] matrix)
        {
            int j;

            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);

            // diag moves in step with i, so 1.0 lands where j equals the row index; the input is
            // not changed. Both loops use the row bounds, so a square matrix is expected.
            var diag = lob;

            var identityMatrix = (double[,])matrix.Clone();

            for (var i = lob; i <= uob; i++)
            {
                for (j = lob; j <= uob; j++)
                {
                    if (diag == j)
                    {
                        identityMatrix[i, j] = 1.0;
                    }
                    else
                    {
                        identityMatrix[i, j] = 0.0;
                    }
                }
                diag = diag + 1;
            }

            return identityMatrix;
        }

        //*********************************************************
        public double[] GetMatrixColumn(double[,] matrix, int colPos)
        {
            // The result is sized by the column count but filled once per row, so a square matrix
            // is expected; the matrix itself is not changed.
            var cols = matrix.GetLength(1);
            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);

            var column = new double[cols];

            for (var i = lob; i <= uob; i++)
                column[i] = matrix[i, colPos];

            return column;
        }

        //*********************************************************
        public void InitializeMatrix(double[,] matrix, double initValue)
        {
            // Overwrites every element in place with initValue; nothing is returned.
            int j, lobCol;

            var lobRows = matrix.GetLowerBound(0);
            var uobRows = matrix.GetUpperBound(0);
            var lobCols = matrix.GetLowerBound(1);
            var uobCols = matrix.GetUpperBound(1);

            for (var i = lobRows; i <= uobRows; i++)
            {
                lobCol = lobCols;
                for (j = lobCol; j <= uobCols; j++)
                    matrix[i, j] = initValue;
            }
        }
        //*********************************************************
        public void InitializeVector(double[] vector, double initValue)
        {
            // Fills the vector in place across its own bounds.
            var lob = vector.GetLowerBound(0);
            var uob = vector.GetUpperBound(0);
            for (var i = lob; i <= uob; i++)
                vector[i] = initValue;
        }

        //*********************************************************
        public double GetMaxMatrixValue(double[,] matrix)
        {
            // Starts from the first element, so an empty matrix throws on that read, and a NaN
            // first element is never replaced because comparisons with NaN are false.
            int j;

            var lobRows = matrix.GetLowerBound(0);
            var uobRows = matrix.GetUpperBound(0);
            var lobCols = matrix.GetLowerBound(1);
            var uobCols = matrix.GetUpperBound(1);

            var max = matrix[lobRows, lobCols];

            for (var i = lobRows; i <= uobRows; i++)
                for (j = lobCols; j <= uobCols; j++)
                    if (matrix[i, j] > max) max = matrix[i, j];

            return max;
        }

        //*********************************************************
        public double GetMaxVectorValue(double[] vector)
        {
            // Same scan for a vector: [3, 7, 5] gives 7; an empty vector throws on vector[lob].
            var lob = vector.GetLowerBound(0);
            var uob = vector.GetUpperBound(0);
            var max = vector[lob];

            for (var i = lob; i <= uob; i++)
                if (vector[i] > max) max = vector[i];

            return max;
        }

        //*********************************************************
        public double GetMinMatrixValue(double[,] matrix)
        {
            // Mirror of GetMaxMatrixValue using <, so the smallest element wins and ties keep the
            // earliest one.
            int j;

            var lobRows = matrix.GetLowerBound(0);
            var uobRows = matrix.GetUpperBound(0);
            var lobCols = matrix.GetLowerBound(1);
            var uobCols = matrix.GetUpperBound(1);

            var min = matrix[lobRows, lobCols];

            for (var i = lobRows; i <= uobRows; i++)
                for (j = lobCols; j <= uobCols; j++)
                    if (matrix[i, j] < min) min = matrix[i, j];

            return min;
        }

        //*********************************************************
        public double GetMinVectorValue(double[] vector)
        {
            // [3, 7, 5] gives 3; an empty vector throws on vector[lob].
            var lob = vector.GetLowerBound(0);
            var uob = vector.GetUpperBound(0);
            var min = vector[lob];

            for (var i = lob; i <= uob; i++)
                if (vector[i] < min) min = vector[i];

            return min;
        }

        //*********************************************************
        public double[,] MultiplyMatrices(double[,] matrixA, double[,] matrixB)
        {
            // Computes C[i,j] as the sum over k of A[i,k]*B[k,j]. All three loops run over A's row
            // bounds, so A and B are expected square and of the same size: [[1,2],[3,4]] times
            // [[0,1],[1,0]] gives [[2,1],[4,3]].
            int j, k;
            double value;

            var rows = matrixA.GetLength(0);
            var cols = matrixA.GetLength(1);
            var lob = matrixA.GetLowerBound(0);
            var uob = matrixA.GetUpperBound(0);

            var matrixC = new double[rows, cols];

            for (var i = lob; i <= uob; i++)
            {
                j = lob;
                while (j <= uob)
                {
                    value = 0.0;
                    for (k = lob; k <= uob; k++)
                        value = value + (matrixA[i, k] * matrixB[k, j]);
                    matrixC[i, j] = value;
                    j = j + 1;
                }
            }
            return matrixC;
        }

        //*********************************************************
        public double[,] MultiplyMatrixScalar(double[,] matrix, double scalar)
        {
            // Builds a new scaled matrix over both dimensions and leaves the input unchanged:
            // [[1,2],[3,4]] times 2 gives [[2,4],[6,8]].
            int j;

            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            var lobRows = matrix.GetLowerBound(0);
            var uobRows = matrix.GetUpperBound(0);
            var lobCols = matrix.GetLowerBound(1);
            var uobCols = matrix.GetUpperBound(1);

            var dummyMatrix = new double[rows, cols];

            for (var i = lobRows; i <= uobRows; i++)
            {
                j = lobCols;
                while (j <= uobCols)
                {
                    dummyMatrix[i, j] = matrix[i, j] * scalar;
                    j = j + 1;
                }
            }

            return dummyMatrix;
        }

        //*********************************************************
        public double[] MultiplyMatrixVector(double[,] matrix, double[] vector)
        {
            // Entry i is the dot product of row i with the vector: [[1,2],[3,4]] times [1,1] gives
            // [3,7]. Loops use the row bounds while the result is sized by column count, so a
            // square matrix is expected.
            int j, k;
            double value;

            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);

            var vectorC = new double[cols];

            for (var i = lob; i <= uob; i++)
            {
                for (j = lob; j <= uob; j++)
                {
                    value = 0.0;
                    for (k = lob; k <= uob; k++)
                        value = value + (matrix[i, k] * vector[k]);
                    vectorC[i] = value;
                }
            }
            return vectorC;
        }

        //*********************************************************
        public double[] MultiplyVectorScalar(double[] vector, double scalar)
        {
            // Returns a new scaled vector: [1, -2] times 3 gives [3, -6].
            int i;

            var rows = vector.Length;
            var lob = vector.GetLowerBound(0);
            var uob = vector.GetUpperBound(0);

            var vectorC = new double[rows];

            for (i = lob; i <= uob; i++)
                vectorC[i] = vector[i] * scalar;

            return vectorC;
        }

        //*********************************************************
        public void PutMatrixColumn(double[,] matrix, double[] vector, int colPos)
        {
            // Writes the vector into column colPos in place, one entry per row, so the vector
            // needs at least as many entries as the matrix has rows.
            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);
            var i = lob;

            while (i <= uob)
            {
                matrix[i, colPos] = vector[i];
                i = i + 1;
            }
        }

        //*********************************************************
        public double[,] SubtractMatrices(double[,] matrixA, double[,] matrixB)
        {
            // Elementwise A minus B into a new matrix sized rows by rows from A, so A and B are
            // expected square and of the same shape: [[5,5],[5,5]] minus [[1,2],[3,4]] gives
            // [[4,3],[2,1]].
            int j;

            var lobRows = matrixA.GetLowerBound(0);
            var uobRows = matrixA.GetUpperBound(0);
            var lobCols = matrixA.GetLowerBound(1);
            var uobCols = matrixA.GetUpperBound(1);

            var rank = matrixA.GetLength(0);
            var dummyMatrix = new double[rank, rank];

            for (var i = lobRows; i <= uobRows; i++)
            {
                j = lobCols;
                while (j <= uobCols)
                {
                    dummyMatrix[i, j] = matrixA[i, j] - matrixB[i, j];
                    j = j + 1;
                }
            }
            return dummyMatrix;
        }

        //*********************************************************
        private void LUBksb(double[,] matrix, double[] index, double[] vector)
        {
            // Solves A x = b in place using the LU factors and pivot record from LUDecomp: vector
            // holds b on entry and x on return.
            int ll;
            double sum;

            var lob = matrix.GetLowerBound(0);
            var uob = matrix.GetUpperBound(0);
            // ii_index stays -1 until the first nonzero entry of the permuted b, so forward
            // substitution skips leading zeros that cannot change the sum.
            var ii_index = -1;

            for (var i = lob; i <= uob; i++)
            {
                // Replays the row swaps recorded by LUDecomp in the order they were made, moving
                // each swapped entry into place before it is used.
                ll = (int)index[i];
                sum = vector[ll];
                vector[ll] = vector[i];

                if (ii_index != -1)
                {
                    for (var j = ii_index; j <= i - 1; j++)
                    {
                        sum = sum - matrix[i, j] * vector[j];
                    }
                }
                else if (sum != 0.0)
                {
                    ii_index = i;
                }
                vector[i] = sum;
            }

            // Back substitution against the upper triangle, from the last row up, dividing by each
            // diagonal pivot.
            for (var i2 = uob; i2 >= lob; i2--)
            {
                sum = vector[i2];
                for (var j = i2 + 1; j <= uob; j++)
                {
                    sum = sum - matrix[i2, j] * vector[j];
                }
                vector[i2] = sum / matrix[i2, i2];
            }
        }

        //*********************************************************
        private void LUDecomp(double[,] matrix, double[] index, ref double det)
        {
            // Crout's method with implicit partial pivoting: the matrix is overwritten with L
            // below the diagonal, its unit diagonal not stored, and U on and above it. index[j]
            // records the row swapped with row j, and det ends as +1 or -1 for an even or odd
            // number of swaps. Loops start at 0, so zero-based arrays are assumed.
            det = 1.0;
            double big, dum, sum;
            int i, j;
            var tiny = 0.0;
            var imaxIndex = 0;
            const int order = 100;
            // vv holds one scale factor per row, 1 over that row's largest magnitude, so pivots
            // are compared as if every row were scaled to a largest element of 1; its fixed length
            // caps the matrix at 100 rows.
            var vv = new double[order];
            var uob = matrix.GetUpperBound(0);

            for (i = 0; i <= uob; i++)
            {
                big = 0.0;
                for (j = 0; j <= uob; j++)
                {
                    if (System.Math.Abs(matrix[i, j]) > big)
                    {
                        big = System.Math.Abs(matrix[i, j]);
                    }
                }

                if (big == 0.0) /*If big = 0 then matrix is sigular*/
                {
                    break;
                }

                vv[i] = 1.0 / big;
            }

            // For each column j, first finish the U entries above the diagonal, then the candidate
            // entries on and below it, tracking which scaled candidate is largest.
            for (j = 0; j <= uob; j++)
            {
                for (i = 0; i <= j - 1; i++)
                {
                    sum = matrix[i, j];
                    for (var k = 0; k <= i - 1; k++)
                    {
                        sum = sum - matrix[i, k] * matrix[k, j];
                    }
                    matrix[i, j] = sum;
                }
                big = 0.0;
                for (i = j; i <= uob; i++)
                {
                    sum = matrix[i, j];
                    for (var k = 0; k <= j - 1; k++)
                    {
                        sum = sum - matrix[i, k] * matrix[k, j];
                    }
                    matrix[i, j] = sum;
                    dum = vv[i] * System.Math.Abs(sum);
                    if (dum >= big)
                    {
                        imaxIndex = i;
                        big = dum;
                    }
                }

                // Swaps the best pivot row into row j, flips det's sign, and carries the
                // swapped-away row's scale factor along with it.
                if (j != imaxIndex)
                {
                    for (var k = 0; k <= uob; k++)
                    {
                        dum = matrix[imaxIndex, k];
                        matrix[imaxIndex, k] = matrix[j, k];
                        matrix[j, k] = dum;
                    }
                    det = -det;
                    vv[imaxIndex] = vv[j];
                }

                index[j] = imaxIndex;
                // A zero pivot is replaced by tiny. Because tiny is zero, the column below it is
                // left unscaled rather than divided by it.
                if (matrix[j, j] == 0.0)
                {
                    matrix[j, j] = tiny;
                }

                // Divides the entries below the pivot by it to give L's multipliers; the last
                // column has nothing below it.
                if (j != uob && matrix[j, j] != 0.0)
                {
                    dum = 1.0 / matrix[j, j];
                    i = j + 1;
                    while (i <= uob)
                    {
                        matrix[i, j] = matrix[i, j] * dum;
                        i = i + 1;
                    }
                }
            }
        }
    }
}
