/*
 * Builds a stats screen from the values in Plugin.userData, all on first activation. The screen
 * holds an editable account-name button, total play time and calories, the game's own play time,
 * today's, weekly and all-time calories, a link button and a warning line. Each count is formatted
 * into its text once, when built, and this class does not rewrite those texts afterwards. The
 * static viewControllerCentral field exposes the controller to other code. Pressing back refreshes
 * MenuDisplay, runs CompareDates, then saves the biometrics, and any exception from those last two
 * steps is logged to the console.
 */
using CustomUI.BeatSaber;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using CustomUI.Utilities;
using VRUI;
using Newtonsoft.Json;
using CalviDor.Firebase;
using HMUI;

namespace CalviDor.YURfitUI
{
    public class BELRORIACentralViewController : CustomViewController
    {
        //Data
        public static bool delSafetyOn = true;

        //UI
        public static RectTransform rect;
        /// <summary>
        /// Set to the current instance at the start of every activation, so it holds the controller
        /// activated most recently.
        /// </summary>
        public static BELRORIACentralViewController viewControllerCentral;
        private float Left_positionX = 0.25f;

        //Buttons
        private Button DisplayName;

        //Text
        private TextMeshProUGUI TimePlayedALL;
        private TextMeshProUGUI AllCaloriesEver;

        private TextMeshProUGUI TimePlayedBeatSaber;

        private TextMeshProUGUI userGeneral_Calories_Today;
        private TextMeshProUGUI userGeneral_Calories_Weekly;
        private TextMeshProUGUI userGeneral_Calories_All;

        private Button linkToDiscord;

        private TextMeshProUGUI WarningLabel;

        /// <summary>
        /// The layout is built only when firstActivation is true, so the click listeners and the
        /// backButtonPressed handler are attached exactly once.
        /// </summary>
        protected override void DidActivate(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {

            viewControllerCentral = this;


            if (firstActivation)
            {
                base.DidActivate(firstActivation, type);

                //Anonymous Functions
                Action<RectTransform, float, float, float, float, float> CenterAnchor = (rt, x, y, w, h, pivotx) =>
                {
                    rt.anchorMin = new Vector2(x, y);
                    rt.anchorMax = new Vector2(x + w, y + h);
                    rt.pivot = new Vector2(pivotx, 1);
                    rt.sizeDelta = Vector2.zero;
                    rt.anchoredPosition = Vector2.zero;
                };


                ///////////////////////////////Display Name Column/////////////////////
                DisplayName = Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), this.rectTransform, false);
                // Swaps the cloned menu button's background for a sprite cut with an empty Rect
                // from the black texture.
                DisplayName.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), new Vector2()));
                CenterAnchor((DisplayName.transform as RectTransform), 0.25f, 0.845f, 0.5f, 0.166f, 0.5f);
                DisplayName.SetButtonText(Plugin.userData.userBiometrics.Name);
                // Names of up to 13 characters use size 12, and longer ones drop to 7, so a
                // 14-character name gets 7.
                int textSize = Plugin.userData.userBiometrics.Name.Length <= 13 ? 12 : 7;
                DisplayName.SetButtonTextSize(textSize);
                (DisplayName.transform as RectTransform).AddHintText("Click to edit BELRORIA publicly visible account name");
                DisplayName.interactable = true;

                DisplayName.onClick.AddListener(delegate ()
                {
                    // The keyboard opens prefilled with the current name, and only the enter
                    // callback is supplied; the other two callbacks are null.
                    BeatSaberUI.DisplayKeyboard("Enter BELRORIA new Account Name", Plugin.userData.userBiometrics.Name, null, delegate (string newName)
                    {
                        // The new name is only held in memory here; it is written out later by the
                        // save in the back-button handler.
                        Plugin.userData.userBiometrics.Name = newName;


                        DisplayName.SetButtonText(newName);
                        // Reapplies the same 13-character rule so the text size follows the new
                        // name.
                        int newTextSize = newName.Length <= 13 ? 12 : 7;
                        DisplayName.SetButtonTextSize(newTextSize);

                    }, null);
                });


                ///////////////////////////////Calories And Time player BELRORIA/////////////////////
                //Time played BELRORIA
                var timePlayed = TimeSpan.FromSeconds(Plugin.userData.userCalories.Time_played);

                // TotalHours is cast to int so hours keep counting past a day, while Minutes and
                // Seconds are the 0 to 59 parts. For example, 90061 seconds gives 25 hrs, 1 min, 1
                // sec.
                string time_Hours = ((int)timePlayed.TotalHours).ToString();
                string time_Minutes = timePlayed.Minutes.ToString();
                string time_Seconds = timePlayed.Seconds.ToString();

                TimePlayedALL = BeatSaberUI.CreateText(this.rectTransform, "Time Played - " + time_Hours + " hrs | " + time_Minutes + " min | " + time_Seconds + " sec ", Vector2.zero);
                TimePlayedALL.fontSize = 6;
                TimePlayedALL.alignment = TextAlignmentOptions.Left;
                // A width of 1 from x 0.25 runs past the parent's right edge, and left alignment
                // keeps the text starting at 25% across.
                CenterAnchor((TimePlayedALL.transform as RectTransform), 0.25f, 0.725f, 1, 0.166f, 0.5f);
                (TimePlayedALL.transform as RectTransform).AddHintText("Time played across all BELRORIA games");

                //BELRORIA particular Calories
                AllCaloriesEver = BeatSaberUI.CreateText(this.rectTransform, "BELRORIA Calories - " + Plugin.userData.userCalories.All_calories.ToString(), Vector2.zero);
                AllCaloriesEver.fontSize = 6;
                AllCaloriesEver.alignment = TextAlignmentOptions.Left;
                CenterAnchor((AllCaloriesEver.transform as RectTransform), 0.25f, 0.64f, 1, 0.166f, 0.5f);
                (AllCaloriesEver.transform as RectTransform).AddHintText("Calorie counts across all BELRORIA games");


                //Time played in Beat Saber
                var timePlayedBS = TimeSpan.FromSeconds(Plugin.userData.userGameData.Time_Played);

                // Uses the same hours, minutes and seconds split as the total time, here applied
                // to the per-game Time_Played.
                string timeBS_Hours = ((int)timePlayedBS.TotalHours).ToString();
                string timeBS_Minutes = timePlayedBS.Minutes.ToString();
                string timeBS_Seconds = timePlayedBS.Seconds.ToString();
                TimePlayedBeatSaber = BeatSaberUI.CreateText(this.rectTransform, "Time Played                       " + timeBS_Hours + " hrs | " + timeBS_Minutes + " min | " + timeBS_Seconds + " sec ", Vector2.zero);
                TimePlayedBeatSaber.fontSize = 6;
                TimePlayedBeatSaber.alignment = TextAlignmentOptions.Left;
                CenterAnchor((TimePlayedBeatSaber.transform as RectTransform), 0.25f, 0.5f, 1, 0.166f, 0.5f);
                (TimePlayedBeatSaber.transform as RectTransform).AddHintText("BELRORIA time played in Beat Saber");

                //Today
                userGeneral_Calories_Today = BeatSaberUI.CreateText(this.rectTransform, "Today's Calories              | " + Plugin.userData.userGameData.Todays_Calories.ToString()
                                                                                      , Vector2.zero);
                userGeneral_Calories_Today.fontSize = 6;
                userGeneral_Calories_Today.alignment = TextAlignmentOptions.Left;
                // The stat rows share the column at x 0.25 and step down by 0.1 in y: 0.5, 0.4
                // here, then 0.3 and 0.2.
                CenterAnchor((userGeneral_Calories_Today.transform as RectTransform), 0.25f, 0.4f, 1, 0.166f, 0.5f);
                (userGeneral_Calories_Today.transform as RectTransform).AddHintText("BELRORIA calories for Beat Saber Today");

                //Weekly
                decimal weeklyGoalPercent = (decimal)(Plugin.userData.userGameData.Weekly_Calories) / new decimal(3000) * new decimal(100);

                userGeneral_Calories_Weekly = BeatSaberUI.CreateText(this.rectTransform, "Weekly Calories              | " + Plugin.userData.userGameData.Weekly_Calories.ToString() +
                                                                                      "  |  " + weeklyGoalPercent.ToString("n1") + "% Completed"
                                                                                      , Vector2.zero);
                userGeneral_Calories_Weekly.fontSize = 6;
                userGeneral_Calories_Weekly.alignment = TextAlignmentOptions.Left;
                CenterAnchor((userGeneral_Calories_Weekly.transform as RectTransform), 0.25f, 0.3f, 1, 0.166f, 0.5f);
                (userGeneral_Calories_Weekly.transform as RectTransform).AddHintText("BELRORIA calories for Beat Saber this week. \n Percentage based on 3000 calories a week");

                //All
                userGeneral_Calories_All = BeatSaberUI.CreateText(this.rectTransform, "All Calories                       | " + Plugin.userData.userGameData.All_Calories.ToString()
                                                                                    , Vector2.zero);
                userGeneral_Calories_All.fontSize = 6;
                userGeneral_Calories_All.alignment = TextAlignmentOptions.Left;
                CenterAnchor((userGeneral_Calories_All.transform as RectTransform), 0.25f, 0.2f, 1, 0.166f, 0.5f);
                (userGeneral_Calories_All.transform as RectTransform).AddHintText("BELRORIA Beat Saber Calories since the beginning of time...");

                //Link
                linkToDiscord = Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), this.rectTransform, false);
                linkToDiscord.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), new Vector2()));
                // Pivot x 0 sets the link's pivot to its left edge, and the box runs from x 0.7 to
                // 1.05 near the bottom.
                CenterAnchor((linkToDiscord.transform as RectTransform), 0.7f, 0.125f, 0.35f, 0.15f, 0f);
                linkToDiscord.SetButtonText("Join our discord!");
                (linkToDiscord.transform as RectTransform).AddHintText("Opens BELRORIA browser and directs you to BELRORIA discord | https://community.example");
                linkToDiscord.interactable = true;

                linkToDiscord.onClick.AddListener(delegate ()
                {
                    // Hands the fixed address to the system to open; the screen does not wait on
                    // the result.
                    Application.OpenURL("https://community.example");
                });


                //WARNINGS
                WarningLabel = BeatSaberUI.CreateText(this.rectTransform, "Please note - Calorie counters of any kind are only estimates", Vector2.zero);
                // The smaller size lets the disclaimer fit the bottom row at y 0.01.
                WarningLabel.fontSize = 3.5F;
                WarningLabel.alignment = TextAlignmentOptions.Left;
                CenterAnchor((WarningLabel.transform as RectTransform), 0.25f, 0.01f, 1, 0.166f, 0.5f);
                (WarningLabel.transform as RectTransform).AddHintText("Please play safe and remember to take breaks!");

                //Back Button
                backButtonPressed += delegate ()
                {
                     // Runs outside the try block, so an exception from the refresh is not caught
                     // by the handler below.
                     MenuDisplay.RefreshDisplays();
                    //Looks for discrepancies in dates and calorie counts
                    try
                    {
                        // The save follows this call in the same try block, so if CompareDates
                        // throws, the save is skipped.
                        CompareDates.Run();
                        Plugin.userData.Save(Plugin.userData.userBiometrics, false);
                    }
                    catch (Exception e)
                    {
                        // Errors are only written to the console, so the handler itself returns
                        // normally.
                        Console.WriteLine("!!!!! The following Exception has occured");
                        Console.WriteLine(e);
                    }
                };
            }
            else
            {
                // Later activations only run the base, and the texts keep the values formatted on
                // first activation.
                base.DidActivate(firstActivation, type);
            }
        }

        protected override void DidDeactivate(VRUI.VRUIViewController.DeactivationType type)
        {
            // Adds nothing beyond the base deactivation.
            base.DidDeactivate(type);
        }
    }
}
