/*
 * Holds a user's body data and derives from it the metric values that the calorie multiplier
 * needs. HeightCM and WeightKG read from Metric or Customary depending on Metric_units. GetAge
 * falls back from Age to BirthDate to a default. CalculateBioAdjust combines the three into a
 * burn-rate multiplier, which BioAdjust returns unless a value was assigned. Birthdate is the
 * stored three-int form behind the BirthDate DateTime view, and missing inputs become 0 or
 * defaults rather than exceptions.
 */
using System;
using System.Collections.Generic;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Bio data for Py BMR compatibility.
    /// Please use 0-failure math for this (nullable type values checked with .HasValue) due to how it's handled in rest of belroria.fit.
    /// Any other type, please cast to it.
    /// </summary>
    public class BioData
    {
        public bool Metric_units { get; set; }

        public long? Last_modified { get; set; }


        public int[] Birthdate { get; set; }

        public string PhotoURL { get; set; }

        public int? Age { get; set; }

        public int? Sex { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Values below 45 or above 110 fall back to 75, so 40 or 120 give 75, while 45 and 110 are
        /// kept.
        /// </summary>
        public float GetRHR()
        {
            if (RestingHeartRate < 45 || RestingHeartRate > 110)
            {
                return DEFAULT_RHR;
            }
            else
            {
                return RestingHeartRate;
            }
        }

        public string Timezone { get; set; }

        const float DEFAULT_RHR = 75;

        float? _bioAdjust = null;
        /// <summary>
        /// While nothing is assigned, every read recomputes CalculateBioAdjust without storing it,
        /// so the value follows later body-data changes; assigning null restores that behavior.
        /// </summary>
        public float? BioAdjust
        {
            get
            {
                if (!_bioAdjust.HasValue) 
                {
                    return CalculateBioAdjust();
                }
                return _bioAdjust;
            }
            set
            {
                _bioAdjust = value;
            }
        }

        public int? Rank { get; set; } = null;

        public int? TotalXP { get; set; } = null;

        /// <summary>
        /// Truncates to whole centimeters. Customary height is treated as inches, e.g. 70 × 2.54 =
        /// 177.8 → 177; a null section or height gives 0.
        /// </summary>
        public int HeightCM
        {
            get
            {
                if (!Metric_units)
                {
                    /* Customary section */
                    if (Customary == null)
                    {
                        return 0;
                    }
                    return (int)((!Customary.height.HasValue) ? 0f : Customary.height.Value * 2.54f);
                }
                else
                {
                    /* Metric section */
                    if (Metric == null)
                    {
                        return 0;
                    }
                    return (int)((!Metric.height.HasValue) ? 0 : Metric.height.Value);
                }
            }
        }

        /// <summary>
        /// Precedence is explicit Age, then whole years since BirthDate against local time (days /
        /// 365.25, truncated), then 29.
        /// </summary>
        private int GetAge()
        {
            if (Age.HasValue)
            {
                return Age.Value;
            }
            else if (BirthDate.HasValue)
            {
                return (int)((DateTime.Now - BirthDate.Value).TotalDays / 365.25);
            }
            return 29;
        }

        /// <summary>
        /// Weight in kg
        /// </summary>
        public float WeightKG
        {
            get
            {
                if (!Metric_units)
                {
                    /* Customary section */
                    if (Customary == null)
                    {
                        return 0f;
                    }
                    // The int cast makes customary weight whole kilograms, e.g. 190 × 0.453592 ≈
                    // 86.18 → 86, whereas metric weight keeps its fraction.
                    return (int)((!Customary.weight.HasValue) ? 0f : Customary.weight.Value * 0.453592f); //Convert to kg
                }
                else
                {
                    /* Metric section */
                    if (Metric == null)
                    {
                        return 0f;
                    }
                    return Metric.weight.HasValue ? Metric.weight.Value : 0f;
                }
            }
        }

        /// <summary>
        /// Reads Birthdate as [year, month, day]. It returns null when the array is missing or not
        /// exactly three long, or when the values form an impossible date such as month 13, because
        /// the DateTime constructor throws and the catch absorbs it. Setting null clears Birthdate.
        /// </summary>
        public DateTime? BirthDate
        {
            get
            {
                if (Birthdate == null)
                {
                    return null;
                }
                if (Birthdate.Length != 3) {
                    return null;
                }
                try
                {
                    int year = Birthdate[0];
                    int month = Birthdate[1];
                    int day = Birthdate[2];
                    return new DateTime(year, month, day);
                }
                catch {
                    return null;
                }
            }
            set
            {
                if (!value.HasValue) {
                    Birthdate = null;
                    return; 
                }
                Birthdate = new int[] { value.Value.Year, value.Value.Month, value.Value.Day };
            }
        }

        /// <summary>
        /// Height and weight in the unit system of the section that holds it; either value may be
        /// null.
        /// </summary>
        public class HeightWeight
        {
            public float? height { get; set; }
            public float? weight { get; set; }
        }

        /// <summary>
        /// BMR Multiplier as launcher calculates it.  Not in use in SDK_UE4.
        /// Most things will be custom or calculated input to an SDK or UE4 Calculation, string bio.
        /// Multiplier for male is ~1.2xBELRORIACoeff.
        /// </summary>
        public float CalculateBioAdjust()
        {
            double bmr;
            // Only an explicit Sex of 0 selects this equation; null and every other value use the
            // second one.
            if (Sex.HasValue && Sex == 0)
            {
                bmr = 655.0955 + (1.8496f * HeightCM) + (9.5634f * WeightKG) - (4.6756f * GetAge());
            }
            else
            {
                bmr = 66.473 + (5.0033f * HeightCM) + (13.7516f * WeightKG) - (6.755f * GetAge());
            }

            // With Stub values (Sex 1, 177 cm, 86 kg, age 29): bmr ≈ 66.473 + 885.58 + 1182.64 −
            // 195.90 ≈ 1938.80. RpmCoeff ≈ 1938.80 / 1440 / 5 / 86 × 1000 ≈ 3.131, and the result
            // ≈ 3.5 / 3.131 ≈ 1.118. With WeightKG 0 and a positive bmr, RpmCoeff is infinite in
            // double arithmetic and the result is 0.
            var RpmCoeff = (bmr / 1440d / 5d) / WeightKG * 1000d;
            var MultiplierForCalBurn = 3.5 / RpmCoeff;
            return (float)MultiplierForCalBurn;
        }

        public List<DailyWheelGoal> DailyGoal { get; set; }

        public bool OverrideDailyGoal { get; set; }

        public List<UserBadge> Badges { get; set; }

        public UserLevelInfo LevelingProgress { get; set; }

        /// <summary>
        /// Fake data to use for testing purposes.
        /// </summary>
        public static BioData Stub
        {
            get
            {
                // Metric_units is set, so the metric 177 cm and 86 kg are used; the customary 70
                // in and 190 lb convert to the same 177 and 86. Age 29 takes precedence over the
                // birthdate.
                BioData ret = new BioData()
                {
                    Customary = new HeightWeight()
                    {
                        weight = 190,
                        height = 70
                    },
                    Metric_units = true,
                    Birthdate = new int[] {
                        1990,
                        01,
                        01
                    },
                    Age = 29,
                    Name = "Unknown",
                    Sex = 1,
                    Metric = new HeightWeight()
                    {
                        height = 177,
                        weight = 86
                    },
                    Rank = 1,
                    TotalXP = 0,
                    DailyGoal = new List<DailyWheelGoal>() {
                        new DailyWheelGoal() { Color = "#18B14C", Goal = 250 },
                        new DailyWheelGoal() { Color = "#2885EB", Goal = 500 },
                        new DailyWheelGoal() { Color = "#792EEB", Goal = 750 },
                        new DailyWheelGoal() { Color = "#FF701C", Goal = 1000 }
                    },
                    LevelingProgress = new UserLevelInfo()
                    {
                        CurrentLevel = 1,
                        CurrentLevelColor = "e2efd9",
                        CurrentLevelRequiredXP = 0,
                        CurrentXP = 0,
                        NextLevel = 2,
                        NextLevelProgressPercent = 0,
                        NextLevelRequiredXP = 1,
                        NextRankColor = "e2efd9"
                    }
                };
                return ret;
            }
        }

        /// <summary>
        /// Both sections start non-null, so the null checks in HeightCM and WeightKG only matter
        /// after a section is set to null.
        /// </summary>
        public HeightWeight Metric { get; set; } = new HeightWeight();
        public HeightWeight Customary { get; set; } = new HeightWeight();

        /// <summary>
        /// If data is valid in this, don't submit it, bioData is usually recent and can't be validated against last submission time.
        /// </summary>
        public bool IsValid { get; set; } = true;

        /// <summary>
        /// Resting heart rate as of initial calibration.
        /// </summary>
        public float RestingHeartRate { get; set; } = DEFAULT_RHR;
    }
}
