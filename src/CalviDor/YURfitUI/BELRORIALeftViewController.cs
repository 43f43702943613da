/*
 * Builds, once, the left panel of a biometrics settings screen and wires each control to fields of
 * Plugin.userData.userBiometrics. DidActivateLeft copies existing game buttons by name and places
 * every control with one anchor helper. It then attaches click handlers that open an on-screen
 * keyboard or step a value, check it, write it back and redraw the button text. The static units
 * flag mirrors Metric_Units, and GetHeight and SetHeight read that stored flag to choose between
 * metric and customary height. The three birth-date buttons share the string array BirthDate, and
 * each change recomputes Age through CalculateNewAge before the age label is updated.
 */
using System;
using System.Linq;
using CustomUI.BeatSaber;
using CustomUI.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VRUI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CalviDor.YURfitUI
{
    /// <summary>
    /// Holds every control in static fields so the click handlers, which are lambdas created inside
    /// a static method, can reach one another; the handler of one button often rewrites the text of
    /// others.
    /// </summary>
    public class BELRORIALeftViewController : CustomViewController
    {
        /// <summary>
        /// Set by the constructor and read by DidActivateLeft, so an instance must exist before
        /// activation runs; the finalizer clears it again.
        /// </summary>
        static BELRORIALeftViewController _this;
        static SubMenu container;
        static TextMeshProUGUI settingsTitleText;
        public static Button switchUnits;
        static Button setUserWeight;
        static Button setUserHeight;
        static ListViewController setUserSex;
        static Button BirthYear;
        static Button BirthMonth;
        static Button BirthDay;
        static TextMeshProUGUI BirthYearLabel;
        static TextMeshProUGUI BirthMonthLabel;
        static TextMeshProUGUI BirthDayLabel;
        static TextMeshProUGUI Age;
        public static Button BackButton;
        public static RectTransform rect;
        /// <summary>
        /// Local copy of Metric_Units: true selects kilograms and centimeters, false selects pounds
        /// and inches. The unit button flips both together, so the handlers here and GetHeight
        /// agree on the unit.
        /// </summary>
        static bool units;

        private BELRORIALeftViewController()
        {
            _this = this;
        }

        ~BELRORIALeftViewController()
        {
            _this = null;
        }


        /// <summary>
        /// Builds only on the first activation, so the controls and their listeners are created
        /// once and later activations keep them.
        /// </summary>
        public static void DidActivateLeft(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {
            if (!firstActivation) return;
            rect = _this.rectTransform;


            container = new SubMenu(_this.rectTransform);


            // Stretches a RectTransform over the anchor box from (x, y) to (x + w, y + h) in
            // parent-relative units. Zero sizeDelta and zero position make it fill that box
            // exactly, with the pivot on the top edge. For example the title uses 0, 0.87, 1,
            // 0.166, spanning the full width from 87% to about 104% of the parent height.
            Action<RectTransform, float, float, float, float, float> setRect = (rt, x, y, w, h, pivotx) =>
            {
                rt.anchorMin = new Vector2(x, y);
                rt.anchorMax = new Vector2(x + w, y + h);
                rt.pivot = new Vector2(pivotx, 1);
                rt.sizeDelta = Vector2.zero;
                rt.anchoredPosition = Vector2.zero;
            };

            settingsTitleText =
                CustomUI.BeatSaber.BeatSaberUI.CreateText(_this.rectTransform, $@"Biometrics", new Vector2());
            settingsTitleText.fontSize = 6;
            settingsTitleText.alignment = TextAlignmentOptions.Top;


            setRect(settingsTitleText.rectTransform, 0, 0.87f, 1, 0.166f, 0.5f);
            (settingsTitleText.transform as RectTransform).AddHintText(@"Select the User from list and then edit their settings from here");

            //Button Others
            switchUnits = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"),
                rect,
                false);

            // The button is a copy of the game's button named PlayButton, picked from all loaded
            // Button objects; First throws if no button has that name. It is parented to rect
            // without keeping its world position, and the other buttons below are made the same
            // way.
            setRect(switchUnits.transform as RectTransform, 0.25f, 0.77f, 0.5f, 0.1f, 0);


            units = Plugin.userData.userBiometrics.Metric_Units;

            switchUnits.SetButtonText(units ? "Metric" : "customary");
            (switchUnits.transform as RectTransform).AddHintText(
                "Switch between unit types of Metric(kg, cm) \n and Customary(lbs, inch)");
            switchUnits.interactable = true;
            // Toggles the unit system, saves it, then rewrites the weight and height buttons and
            // their hover hints in the new unit. Weight is shown straight from the stored metric
            // or customary value, while metric height goes through GetHeight to turn stored meters
            // into centimeters.
            switchUnits.onClick.AddListener(() =>
            {
                if (units)
                {
                    units = false;
                    Plugin.userData.userBiometrics.Metric_Units = false;
                    setUserWeight.SetButtonText($"Weight in Pounds: {Plugin.userData.userBiometrics.customary.Weight}");
                    setUserWeight.gameObject.GetComponentInChildren<HoverHint>().text = "Enter belroria weight in pounds";
                    setUserHeight.SetButtonText($"Height in inches: {Plugin.userData.userBiometrics.customary.Height}");
                    setUserHeight.gameObject.GetComponentInChildren<HoverHint>().text = "Enter belroria height in inches";
                    switchUnits.SetButtonText("customary");
                }
                else
                {
                    units = true;
                    Plugin.userData.userBiometrics.Metric_Units = true;
                    setUserWeight.SetButtonText($"Weight in Kilograms: {Plugin.userData.userBiometrics.metric.Weight}");
                    setUserWeight.gameObject.GetComponentInChildren<HoverHint>().text = "Enter belroria weight in kilograms";
                    setUserHeight.SetButtonText($"Height in centimeters: {GetHeight()}");
                    setUserHeight.gameObject.GetComponentInChildren<HoverHint>().text = "Enter belroria height in centimeters";
                    switchUnits.SetButtonText("Metric");
                }
            });


            setUserWeight = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(
                    x => x.name == "BeatmapEditorButton"),
                rect,
                false);

            setRect(setUserWeight.transform as RectTransform, 0.25f, 0.62f, 0.5f, 0.125f, 0);
            // The starting text uses the stored value for the current unit, for example "Weight in
            // kgs: 70" when units is true.
            setUserWeight.SetButtonText("Weight in " + (units
                                            ? "kgs: " +
                                              Plugin.userData.userBiometrics.metric.Weight.ToString()
                                            : "lbs: " +
                                              Plugin.userData.userBiometrics.customary.Weight
                                                  .ToString()));
            (setUserWeight.transform as RectTransform).AddHintText("Enter belroria weight as " + (units ? "Kilograms" : "Pounds"));
            setUserWeight.interactable = true;
            // Stored weights under a floor are replaced with defaults: metric below 15 becomes 60
            // and customary below 50 becomes 132.
            if (Plugin.userData.userBiometrics.metric.Weight < 15.0f)
                Plugin.userData.userBiometrics.metric.Weight = 60;
            if (Plugin.userData.userBiometrics.customary.Weight < 50.0f)
                Plugin.userData.userBiometrics.customary.Weight = 132;
            // Opens the keyboard in the current unit with the stored weight as its starting text.
            // A failed parse leaves val at 0, which lies outside both accepted ranges (5 to 600
            // kg, 25 to 750 lb), so the button shows the INVALID INPUT text with the unchanged
            // stored weight and nothing is saved.
            setUserWeight.onClick.AddListener(() =>
            {
                if (units)
                {
                    BeatSaberUI.DisplayKeyboard("Enter Weight in Kilograms",
                        Plugin.userData.userBiometrics.metric.Weight.ToString(), null,
                        (str) =>
                        {
                            var result = int.TryParse(str, out var val);
                            if (val >= 5 && val <= 600)
                            {
                                Plugin.userData.userBiometrics.metric.Weight = val;
                                setUserWeight.SetButtonText("Weight in kgs: " + val.ToString());
                            }
                            else
                                setUserWeight.SetButtonText("INVALID INPUT! Weight in kgs: " +
                                                            Plugin.userData.userBiometrics.metric.Weight);
                        });
                }
                else
                {
                    BeatSaberUI.DisplayKeyboard("Enter Weight in Pounds (lbs)",
                        Plugin.userData.userBiometrics.customary.Weight.ToString(), null,
                        (str) =>
                        {
                            var result = int.TryParse(str, out var val);
                            if (val >= 25 && val <= 750)
                            {
                                Plugin.userData.userBiometrics.customary.Weight = val;
                                setUserWeight.SetButtonText("Weight in lbs: " + val.ToString());
                            }
                            else
                                setUserWeight.SetButtonText("INVALID INPUT! Weight in lbs: " +
                                                            Plugin.userData.userBiometrics.customary.Weight);
                        });
                }

            });

            //BUTTON HEIGHT
            setUserHeight = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(
                    x => x.name == "BeatmapEditorButton"),
                rect,
                false);

            setRect(setUserHeight.transform as RectTransform, 0.25f, 0.48f, 0.5f, 0.125f, 0);
            setUserHeight.SetButtonText("Height in " +
                                        (units ? "centimeters: " : "inches: ") +
                                        GetHeight().ToString());
            (setUserHeight.transform as RectTransform).AddHintText($"Enter belroria Height as {(units ? "Centimeters" : "Inches")}");
            setUserHeight.interactable = true;

            // A negative metric height becomes 0.6 and a customary height under 30 becomes 55.
            if (Plugin.userData.userBiometrics.metric.Height < 0.00)
                Plugin.userData.userBiometrics.metric.Height = (float) 0.6;
            if (Plugin.userData.userBiometrics.customary.Height < 30)
                Plugin.userData.userBiometrics.customary.Height = 55;
            // Height input must be a whole number: 5 to 600 centimeters or 24 to 750 inches.
            // SetHeight stores it in the unit that Metric_Units selects, and the button is redrawn
            // from GetHeight, so 175 entered in metric is saved as 1.75 and shown again as 175.
            setUserHeight.onClick.AddListener(() =>
            {
                if (units)
                {
                    BeatSaberUI.DisplayKeyboard("Enter Height in Centimeters",
                        GetHeight().ToString(), null,
                        (str) =>
                        {
                            var result = int.TryParse(str, out var val);
                            if (val >= 5 && val <= 600)
                            {
                                SetHeight(val);
                                setUserHeight.SetButtonText("Height in centimeters: " + GetHeight().ToString());
                            }
                            else
                                setUserHeight.SetButtonText("INVALID INPUT! Height in centermeters: " +
                                                            Plugin.userData.userBiometrics.metric.Height);
                        });
                }
                else
                {
                    BeatSaberUI.DisplayKeyboard("Enter Height in Inches: ",
                        GetHeight().ToString(), null,
                        (str) =>
                        {
                            var result = int.TryParse(str, out var val);
                            if (val >= 24 && val <= 750)
                            {
                                SetHeight(val);
                                setUserHeight.SetButtonText("Height in inches: " + GetHeight().ToString());
                            }
                            else
                                setUserHeight.SetButtonText("INVALID INPUT! Height in inches: " +
                                                            Plugin.userData.userBiometrics.customary.Height);
                        });
                }
            });

            //SET BIOLOGICAL SEX
            setUserSex = container.AddList("Biological Sex",
                new[] {(float) 0, (float) 1, (float) 2});
            setUserSex.applyImmediately = true;
            (setUserSex.transform as RectTransform).AddHintText("Specify Biological sex that you most similarly represent physiologically");
            // Value 1 is female, 2 is male, and anything else, including 0, is unspecified;
            // GetValue and SetValue below use the same mapping against the lowercase strings kept
            // in Sex.
            setUserSex.GetTextForValue = (value) =>
            {
                switch (value)
                {
                    case 1:
                        return "Female";
                    case 2:
                        return "Male";
                    default:
                        return "unspecified";
                }
            };
            // Any Sex string other than exactly "female" or "male" reads as 0, so an unknown
            // stored value shows as unspecified.
            setUserSex.GetValue = () =>
            {
                switch (Plugin.userData.userBiometrics.Sex)
                {
                    case "female":
                        return (float) 1;
                    case "male":
                        return (float) 2;
                    default:
                        return (float) 0;
                }
            };
            setUserSex.SetValue = (value) =>
            {
                switch (value)
                {
                    case 1:
                        Plugin.userData.userBiometrics.Sex = "female";
                        break;
                    case 2:
                        Plugin.userData.userBiometrics.Sex = "male";
                        break;
                    default:
                        Plugin.userData.userBiometrics.Sex = "unspecified";
                        break;
                }
            };
            setRect(setUserSex.transform as RectTransform, 0.1f, 0.32f, 0.8f, 0.166f, 0);
            setUserSex.Init();

            //SET AGE
            BirthYear = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(
                    x => x.name == "PlayButton"),
                rect,
                false);
            BirthMonth = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(
                    x => x.name == "PlayButton"),
                rect,
                false);
            BirthDay = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(
                    x => x.name == "PlayButton"),
                rect,
                false);
            // The date buttons sit left to right as month, day, year, across 0.4 to 0.94 of the
            // panel width.
            setRect(BirthYear.transform as RectTransform, 0.74f, 0.22f, 0.2f, 0.1f, 0);
            setRect(BirthMonth.transform as RectTransform, 0.4f, 0.22f, 0.17f, 0.1f, 0);
            setRect(BirthDay.transform as RectTransform, 0.57f, 0.22f, 0.17f, 0.1f, 0);
            // BirthDate holds year, month and day as strings at indexes 0, 1 and 2, and the
            // buttons show them as stored.
            BirthYear.SetButtonText(Plugin.userData.userBiometrics.BirthDate[0]);
            BirthMonth.SetButtonText(Plugin.userData.userBiometrics.BirthDate[1]);
            BirthDay.SetButtonText(Plugin.userData.userBiometrics.BirthDate[2]);
            BirthYear.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));
            BirthMonth.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));
            BirthDay.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));

            // Accepts a typed year only if it parses and lies from 1900 to 2011. It then saves the
            // typed text, recomputes the age and redraws the age label.
            BirthYear.onClick.AddListener(() =>
            {
                BeatSaberUI.DisplayKeyboard("Enter BELRORIA Birth YEAR",
                    Plugin.userData.userBiometrics.BirthDate[0], null,
                    (newYear) =>
                    {
                        var result = int.TryParse(newYear, out var yearVal);
                        if (yearVal > 1899 && yearVal < 2012)
                        {
                            Plugin.userData.userBiometrics.BirthDate[0] = newYear;
                            BirthYear.SetButtonText(newYear);
                            CalculateNewAge();
                            Age.text = Plugin.userData.userBiometrics.Age + " Years Old";
                            BirthYearLabel.text = "Year";
                        }
                        else
                        {
                            var resultM = int.TryParse(Plugin.userData.userBiometrics.BirthDate[0], out var testyearVal);
                            // The 1900 default is stored when the current stored year is
                            // below 1899 or fails to parse. This replaces a bad saved year with
                            // the default.
                            if (testyearVal < 1899)
                            {
                                yearVal = 1900;
                                Plugin.userData.userBiometrics.BirthDate[0] = yearVal.ToString();
                                BirthYear.SetButtonText(yearVal.ToString());
                                CalculateNewAge();
                                Age.text = Plugin.userData.userBiometrics.Age + " Years Old";
                                BirthYearLabel.text = "Year";
                            }
                        }
                    });
            });
            // Steps the month forward by one and wraps 12 back to 1; a stored month that fails to
            // parse reads as 0 and becomes 1.
            BirthMonth.onClick.AddListener(() =>
            {
                var resultM = int.TryParse(Plugin.userData.userBiometrics.BirthDate[1], out var monthVal);
                if (monthVal < 12)
                {
                    monthVal++;
                }
                else
                {
                    monthVal = 1;
                }

                Plugin.userData.userBiometrics.BirthDate[1] = monthVal.ToString();
                BirthMonth.SetButtonText(monthVal.ToString());
                // Changing the month alone can make the stored day invalid for that month, for
                // example day 31 in April. In that case the day is moved to the last day of the
                // month.
                var resultD = int.TryParse(Plugin.userData.userBiometrics.BirthDate[2], out var dayVal);
                var resultY = int.TryParse(Plugin.userData.userBiometrics.BirthDate[0], out var yearVal);
                // The 1 to 9999 check keeps DaysInMonth inside the range it accepts, so a year
                // that fails to parse (0) skips the clamp. Example: year 2001, month stepped to 2,
                // stored day 30 becomes 28.
                if (yearVal >= 1 && yearVal <= 9999 && dayVal > DateTime.DaysInMonth(yearVal, monthVal))
                {
                    dayVal = DateTime.DaysInMonth(yearVal, monthVal);
                    Plugin.userData.userBiometrics.BirthDate[2] = dayVal.ToString();
                    BirthDay.SetButtonText(dayVal.ToString());
                }
                CalculateNewAge();
                Age.text = Plugin.userData.userBiometrics.Age + " Years Old";
            });
            // Steps the day forward and wraps after the last day of the stored month and year. In
            // February 2000, which has 29 days, day 28 goes to 29 and day 29 goes to 1.
            BirthDay.onClick.AddListener(() =>
            {
                var resultD = int.TryParse(Plugin.userData.userBiometrics.BirthDate[2], out var dayVal);
                var resultM = int.TryParse(Plugin.userData.userBiometrics.BirthDate[1], out var monthVal);
                var resultY = int.TryParse(Plugin.userData.userBiometrics.BirthDate[0], out var yearVal);

                var daysInMonth = DateTime.DaysInMonth(yearVal, monthVal);
                if (dayVal < daysInMonth)
                {
                    dayVal++;
                }
                else
                {
                    dayVal = 1;
                }

                Plugin.userData.userBiometrics.BirthDate[2] = dayVal.ToString();
                BirthDay.SetButtonText(dayVal.ToString());
                CalculateNewAge();
                Age.text = Plugin.userData.userBiometrics.Age + " Years Old";
            });
            BirthYearLabel = CustomUI.BeatSaber.BeatSaberUI.CreateText(_this.rectTransform,
                $@"Year", new Vector2());
            BirthYearLabel.fontSize = 4.5f;
            BirthYearLabel.alignment = TextAlignmentOptions.TopLeft;

            // Each label starts 0.03 to the right of its button and sits lower, at 0.145 against
            // the buttons' 0.22.
            setRect(BirthYearLabel.rectTransform, 0.77f, 0.145f, 0.2f, 0.1f, 0);
            (BirthYearLabel.transform as RectTransform).AddHintText(@"Use the buttons to enter BELRORIA age");
            BirthMonthLabel = CustomUI.BeatSaber.BeatSaberUI.CreateText(_this.rectTransform,
                $@"Month", new Vector2());
            BirthMonthLabel.fontSize = 4.5f;
            BirthMonthLabel.alignment = TextAlignmentOptions.TopLeft;

            setRect(BirthMonthLabel.rectTransform, 0.43f, 0.145f, 0.17f, 0.1f, 0);
            (BirthMonthLabel.transform as RectTransform).AddHintText(@"Use the buttons to enter BELRORIA age");
            BirthDayLabel = CustomUI.BeatSaber.BeatSaberUI.CreateText(_this.rectTransform,
                $@"Day", new Vector2());
            BirthDayLabel.fontSize = 4.5f;
            BirthDayLabel.alignment = TextAlignmentOptions.TopLeft;

            setRect(BirthDayLabel.rectTransform, 0.6f, 0.145f, 0.17f, 0.1f, 0);
            (BirthDayLabel.transform as RectTransform).AddHintText(@"Use the buttons to enter BELRORIA age");
            // Shows the stored Age as it is when the panel is built; the birth-date handlers
            // rewrite this text after each recalculation.
            Age = CustomUI.BeatSaber.BeatSaberUI.CreateText(_this.rectTransform,
                $@"{Plugin.userData.userBiometrics.Age + " Years Old"}", new Vector2());
            Age.fontSize = 6;
            Age.alignment = TextAlignmentOptions.TopLeft;

            setRect(Age.rectTransform, 0.08f, 0.145f, 0.3f, 0.166f, 0);
            (Age.transform as RectTransform).AddHintText(@"Use the buttons to enter BELRORIA age");

            // A copy of the game's QuitButton, placed in the bottom-left corner.
            BackButton = Object.Instantiate(
                Resources.FindObjectsOfTypeAll<Button>().First(
                    x => x.name == "QuitButton"),
                rect,
                false);
            setRect(BackButton.transform as RectTransform, 0.03f, 0.03f, 0.25f, 0.1f, 0);
            BackButton.SetButtonText("Back");
            BackButton.interactable = true;

            // Back is not handled here and goes through the central view controller's
            // backButtonPressed event.
            BackButton.onClick.AddListener(() =>
            {
                BELRORIACentralViewController.viewControllerCentral.backButtonPressed.Invoke();
            });
        }

        /// <summary>
        /// Builds a DateTime from the three stored strings and divides the elapsed hours by 8766,
        /// the hours in a 365.25-day year. The cast applies before the division, so the whole hours
        /// go through integer division and the result is truncated. Example: about 176,800 hours /
        /// 8766 is about 20.17, stored as 20.
        /// </summary>
        public static void CalculateNewAge()
        {
            var resultD = int.TryParse(Plugin.userData.userBiometrics.BirthDate[2], out var dayVal);
            var resultM = int.TryParse(Plugin.userData.userBiometrics.BirthDate[1], out var monthVal);
            var resultY = int.TryParse(Plugin.userData.userBiometrics.BirthDate[0], out var yearVal);
            var birthDate = new DateTime(yearVal, monthVal, dayVal);
            var age = DateTime.UtcNow - birthDate;
            Plugin.userData.userBiometrics.Age = (int) age.TotalHours / 8766;
        }

        public static void RefreshSettings()
        {
        }

        /// <summary>
        /// Returns height as a whole number in the unit that Metric_Units selects. Metric height is
        /// kept in meters and multiplied by 100 with rounding, so 1.756 gives 176, while customary
        /// inches are truncated. A negative metric height is first replaced with 1.00, and a
        /// customary height under 30 with 55. Any exception is written to the console and yields 0.
        /// </summary>
        public static int GetHeight()
        {
            try
            {
                if (Plugin.userData.userBiometrics.Metric_Units)
                {
                    if (Plugin.userData.userBiometrics.metric.Height >= 0.00f)
                        return (int) Math.Round(Plugin.userData.userBiometrics.metric.Height * 100, 0);
                    else
                        Plugin.userData.userBiometrics.metric.Height = 1.00f;
                    return (int) Math.Round(Plugin.userData.userBiometrics.metric.Height * 100, 0);
                }
                if (Plugin.userData.userBiometrics.customary.Height >= 30.0f)
                    return (int) Plugin.userData.userBiometrics.customary.Height;
                Plugin.userData.userBiometrics.customary.Height = 55;
                return (int) Plugin.userData.userBiometrics.customary.Height;
            }
            catch (Exception e)
            {
                Console.WriteLine("Get Value: " + e);
                return 0;
            }
        }

        /// <summary>
        /// Stores a whole-number height in the unit that Metric_Units selects. Metric input is
        /// centimeters converted to meters, so 180 becomes 1.8, and customary input is kept as
        /// inches. Exceptions are written to the console and not rethrown.
        /// </summary>
        public static void SetHeight(int value)
        {
            try
            {
                if (Plugin.userData.userBiometrics.Metric_Units)
                {
                    Plugin.userData.userBiometrics.metric.Height = value * 0.01f;
                }
                else
                    Plugin.userData.userBiometrics.customary.Height = value;
            }
            catch (Exception e)
            {
                Console.WriteLine("Set Value: " + e);
            }
        }
    }
}
