/*
 * Fits and evaluates polynomials. CalculateALCQuad solves a closed form from exactly three (D, P)
 * points. Curvefit does a least-squares fit with X scaled by its largest magnitude and Y scaled to
 * 0..1, then undoes both scalings. Curvefit returns coefficients in ascending power order, with
 * index 0 as the constant term. Evaluate reads that same order, so a Curvefit result can be passed
 * straight to it.
 */
using System;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{
    public class SGMeasurementHelpers
    {
        /// <summary>
        /// Returns r such that D - r*(D-2048)^2 changes linearly with P across the three points.
        /// Points that already lie on a straight line give num = 0, so the result is 0.
        /// </summary>
        public double CalculateALCQuad(double D1, double D2, double D3, double P1, double P2, double P3)
        {
            double ModCenter = 2048.0; //12-bit word
            double denom = 0.0;
            double num = 0.0;
            double retval = 0.0;

            num = (((P3 - P2) * (D2 - D1)) - ((P2 - P1) * (D3 - D2)));
            denom = ((P2 - P1) * (Math.Pow((D3 - ModCenter), 2) - Math.Pow((D2 - ModCenter), 2))) - ((P3 - P2) * (Math.Pow((D2 - ModCenter), 2) - Math.Pow((D1 - ModCenter), 2)));

            // A zero denominator returns 0 instead of dividing, so callers cannot tell this case
            // apart from a collinear result.
            if (denom != 0.0)
            {
                retval = -num/denom;
            }
            else
            {
                retval = 0.0;
            }
            return retval;
        }
        /// <summary>
        /// This function uses least-squares curve fitting technique to determine the
        /// coefficients of an nth order curve fit on the input data points.
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="order"></param>
        /// <param name="N"></param>
        /// <returns></returns>
        public double[] Curvefit(double[] X, double[] Y, int order, int N)
        {
            MatrixMath Matrx = new MatrixMath();
            double det = 0.0;
            double temp2 = 0.0;
            double accuracy = 0.0;
            double xmax = 0.0;
            double xmin = 0.0;
            double ymax = 0.0;
            double ymin = 0.0;
            int j = 0, k = 0, i = 0;

            // Holds order+1 coefficients, constant first.
            double[] yOut = new double[order + 1];
            double[] Answer = new double[order + 1];
            double[] SumY = new double[order + 1];
            double[] Cjs = new double[2 * (order + 1)];
            double[] Pj = new double[2 * (order + 1)];
            double[] yIn = new double[N];

            double[,] D_Matrix = new double[order + 1, order + 1];
            double[,] I_Matrix = new double[order + 1, order + 1];
            double[,] A_Matrix = new double[N, order + 1];
            double[,] B_Matrix = new double[N, order + 1];
            double[,] prod = new double[order + 1, order + 1];
            double[,] idMatrx = new double[order + 1, order + 1];
            double[,] aMatrx = new double[N, 2 * (order + 1)];

            Matrx.InitializeVector(yOut, 0.0);

            // At least order+1 points are needed for the normal equations to have a unique
            // solution.
            if (N < (order + 1))
            {
                throw new System.ArgumentOutOfRangeException("N", N, "N must be < order+1.  Not enough data points for Curvefit order");
            }

            if (order > 6)
            {
                throw new System.ArgumentOutOfRangeException("order", order, "order must be <= 6.  Curvefit order out of program range");
            }

            xmax = Matrx.GetMaxVectorValue(X);
            xmin = Matrx.GetMinVectorValue(X);
            ymax = Matrx.GetMaxVectorValue(Y);
            ymin = Matrx.GetMinVectorValue(Y);

            // When Y is constant, the result is the constant polynomial [ymin, 0, ...]. This is
            // returned before the X spread is checked.
            if (ymax == ymin)
            {
                yOut[0] = ymin;
                return yOut;
            }
            if (xmax == xmin)
            {
                throw new System.ArgumentOutOfRangeException("X", xmax, "Maximum X value cannot equal Minimum X value.  No solution in Curvefit.");
            }
            
            // xmax becomes the largest |X|. Dividing each power of X by xmax^j keeps scaled values
            // within [-1, 1].
            xmax = Math.Max(Math.Abs(xmax), Math.Abs(xmin));
            Matrx.InitializeMatrix(aMatrx, 1.0);
            Pj[0] = 1.0;

            // Column j of aMatrx holds X[i]^j, and Pj[j] = xmax^j. For order 2 this fills powers 0
            // through 5, enough for every j+k product in the normal equations.
            for (j = 1; j <= ((2 * (order + 1)) - 1); j++)
            {
                Pj[j] = Pj[j - 1] * xmax;
                for (i = 0; i <= (N - 1); i++)
                {
                    aMatrx[i, j] = aMatrx[i, j - 1] * X[i];
                }
            }

            Cjs = Matrx.ComputeCsum(aMatrx);

            // Builds the scaled normal equations: D[j,k] = Cjs[j+k]/xmax^(j+k), and SumY[k] sums
            // normalized Y times (X/xmax)^k. yIn is recomputed on each k pass with identical
            // values.
            for (k = 0; k <= (order); k++)
            {
                for (i = 0; i <= (N - 1); i++)
                {
                    A_Matrix[i, k] = aMatrx[i, k];
                    B_Matrix[i, k] = A_Matrix[i, k] / Pj[k];
                    yIn[i] = (Y[i] - ymin) / (ymax - ymin);
                    SumY[k] = SumY[k] + (yIn[i] * B_Matrix[i, k]);
                }
                for (j = 0; j <= (order); j++)
                {
                    D_Matrix[j, k] = Cjs[j + k] / Pj[j + k];
                    D_Matrix[k, j] = D_Matrix[j, k];
                }
            }

            
            I_Matrix = Matrx.ComputeInverseMatrix(D_Matrix);
            // The inverse is computed before the determinant is tested.
            det = Matrx.ComputeDeterminant(D_Matrix);

            if (det == 0.0)
            {
                throw new System.ArgumentOutOfRangeException("Singular matrix in Curvefit routine");
            }

            // Checks the inverse: (inverse*D - identity) and its negation are both examined, so a
            // large deviation of either sign counts. Anything over 0.1 is treated as
            // ill-conditioned.
            prod = Matrx.MultiplyMatrices(I_Matrix, D_Matrix);
            idMatrx = Matrx.GetIdentityMatrix(prod);
            D_Matrix = Matrx.SubtractMatrices(prod, idMatrx);
            prod = Matrx.MultiplyMatrixScalar(D_Matrix, -1);
            temp2 = Matrx.GetMaxMatrixValue(D_Matrix);
            accuracy = Matrx.GetMaxMatrixValue(prod);
            accuracy = Math.Max(temp2, accuracy);

            if (accuracy > 0.1)
            {
                throw new System.ArgumentOutOfRangeException("Ill-conditioned matrix in Curvefit routine");
            }

            Answer = Matrx.MultiplyMatrixVector(I_Matrix, SumY);

            // Undoes the scaling: coefficient j is multiplied by (ymax-ymin)/xmax^j. Example:
            // X={0,2}, Y={1,5} gives scaled Answer {0,1}, so yOut[1] = 1*4/2 = 2.
            for (j = 0; j <= (order); j++)
            {
                yOut[j] = Answer[j] * (ymax - ymin) / Pj[j];
            }

            // Adding ymin restores the offset. In the example yOut becomes {1,2}, meaning y = 1 +
            // 2x.
            yOut[0] = yOut[0] + ymin;

            return yOut;            
        }

        /// <summary>
        /// This function returns nth-order polynomial value (polyVal(dim)) that
        /// fits a set of points. The evaluation of the nth-order polynomial value(polyVal(dim))
        /// is computed using Horners'rule for evaluating polynomials.
        /// </summary>
        /// <param name="dataArray"></param>
        /// <param name="evaluationPoint"></param>
        /// <returns></returns>
        public double Evaluate(double[] dataArray, double evaluationPoint)
        {
            double polyValue;
            int uBound = dataArray.GetUpperBound(0);
            int lBound = dataArray.GetLowerBound(0);
            // Horner's rule starts from the highest index, the leading coefficient. An empty array
            // has upper bound -1, so this indexing throws.
            polyValue = dataArray[uBound];

            for (int i = uBound - 1; i >= lBound; i--)
            {
                // Example: {1,2} at 3 gives 2, then 1 + 3*2 = 7.
                polyValue = dataArray[i] + (evaluationPoint * polyValue);
            }
            return polyValue;
        }
    }
}
