namespace BELRORIA.ML.Core
{

    class MLCommon
    {
        /// <summary>
        /// A null age replaces the whole age term with 29, not the age itself. A null or non-zero
        /// sex uses the male formula.
        /// </summary>
        public static float HRToCals(float weightKG, float? age, int? sex, float heartRate, float durationSeconds)
        {
            float calsMin = 0;

            if (sex == 0) // Female
            {
                //M = (-20.4022 + (0.4472 x HR) - (0.1263 x Wt) + (0.074 x Age))/4.184
                calsMin = (float)((-20.4022d + (0.4472d * heartRate) - (0.1263d * weightKG) + (0.074d * (age ?? 29d))) / 4.184);

            }
            else
            {
                //    M = (-55.0969 + (0.6309 x HR) + (0.1988 x Wt) + (0.2017 x Age))/4.184
                calsMin = (float)((-55.0969d + (0.6309d * heartRate) + (0.1988d * weightKG) + (0.2017d * (age ?? 29d))) / 4.184);
            }

            return (calsMin / 60) * durationSeconds;

        }
    }
}
