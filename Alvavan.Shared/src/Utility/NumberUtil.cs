/*
 * Turns a double into a fraction by taking off the whole part and searching the Stern-Brocot tree
 * between 0/1 and 1/1. At each step it takes the mediant and moves whichever bound rules it out,
 * until the mediant lies within accuracy. For 0.75 with 0.01, it goes 1/2 (too low), then 2/3 (too
 * low), then 3/4 (within 0.01).
 */
namespace Alvavan.Shared.Utility;

public static class NumberUtil
{
    public struct Fraction
    {
        public int N;
        public int D;

        public Fraction(int n, int d)
        {
            N = n;
            D = d;
        }
    }

    /// <summary>
    /// The fraction with the smallest denominator within <paramref name="accuracy"/> of
    /// <paramref name="value"/>, found by a Stern-Brocot search (0.75 gives 3/4; 0.01 is one hundredth).
    /// </summary>
    public static Fraction RealToFraction(double value, double accuracy)
    {
        int sign = value < 0 ? -1 : 1;
        value = Math.Abs(value);
        double maxError = accuracy;
        int whole = (int)Math.Floor(value);
        value -= whole;
        // When the fraction part is within accuracy of 0 or 1, the result is a whole number over
        // 1.
        if (value < maxError) return new Fraction(sign * whole, 1);
        if (1 - maxError < value) return new Fraction(sign * (whole + 1), 1);

        int lowerN = 0, lowerD = 1, upperN = 1, upperD = 1;
        while (true)
        {
            int middleN = lowerN + upperN, middleD = lowerD + upperD;
            if (middleD * (value + maxError) < middleN)
            {
                upperN = middleN;
                upperD = middleD;
            }
            else if (middleN < (value - maxError) * middleD)
            {
                lowerN = middleN;
                lowerD = middleD;
            }
            else
            {
                // The whole part is added back as whole·D + N, then the sign is applied to the
                // numerator only.
                return new Fraction((whole * middleD + middleN) * sign, middleD);
            }
        }
    }
}
