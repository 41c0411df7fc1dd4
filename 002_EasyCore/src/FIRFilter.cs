/*
 * Smooths or shapes a stream of values with a finite impulse response filter. Each Sample call
 * writes into a circular history of cTaps slots and returns the coefficient-weighted sum of the
 * latest cTaps inputs; with no coefficients, every weight is 1/cTaps, which gives a moving
 * average.
 */
using System;

namespace EasyCore
{
    public class FIRFilter
    {
        private int N;
        private double[] h; // Filter coefficients
        private double[] x; // Filter history
        private int oldest;

        public FIRFilter(int cTaps)
        {
            Init(cTaps, null);
        }

        public FIRFilter(int cTaps, double[] coefficients)
        {
            Init(cTaps, coefficients);
        }

        public double Sample(double val)
        {
            // Place new sample in history
            x[oldest] = val;
            // Perform discrete convolution
            double output = 0;
            for (int i = 0; i < N; ++i)
            {
                // h[0] weights the newest sample and h[i] the one from i calls back; with N = 3
                // and oldest = 1, i = 2 reads x[2].
                output += h[i] * x[(oldest - i + N) % N];
            }
            oldest = (oldest + 1) % N;
            return output;
        }

        private void Init(int cTaps, double[] coefficients)
        {
            N = cTaps;
            x = new double[N];
            oldest = 0;
            h = new double[N];
            if (coefficients != null)
            {
                // coefficients must hold at least cTaps values; any extra values are ignored.
                Array.Copy(coefficients, h, N);
            }
            else
            {
                // Use a simple average
                for (int i = 0; i < N; ++i)
                {
                    h[i] = 1.0f / N;
                }
            }
        }
    }
}
