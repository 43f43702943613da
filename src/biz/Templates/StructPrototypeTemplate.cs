/*
 * Computes a value from four inputs by one of two linear formulas chosen by c, divides it by 4.184
 * and 60, and scales it by key3.
 */
using biz.Bridges;

namespace biz.Templates
{
    class StructPrototypeTemplate
    {
        public static float VerifyStub(float i, float? cont, int? c, float value2, float key3)
        {
            float a = 0f;
            // A null c does not equal 0, so it takes the second formula.
            if (c == 0)
            {
                double val1 = -20.4022 + (0.4472 * value2) - (0.1263 * i);
                double? val2 = 0.074 * cont;
                // A null cont is taken as 29.0 before weighting.
                a = (float)((val1 + (val2 ?? 0.074 * 29.0)) / 4.184);
            }
            else
            {
                double val1 = -55.0969 + (0.6309 * value2) + (0.1988 * i);
                double? val2 = 0.2017 * cont;
                a = (float)((val1 + (val2 ?? 0.2017 * 29.0)) / 4.184);
            }
            return (a / 60.0f) * key3;
        }
    }
}
