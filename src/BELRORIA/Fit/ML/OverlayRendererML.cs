/*
 * Draws a fixed 1200×320 status overlay with SkiaSharp into one reused bitmap. RenderOverlay wraps
 * that bitmap in a canvas stored in _overlayCanvas, and DrawOverlay then records the latest
 * heart-rate samples. After that it paints either a full-frame notification or, in order, the
 * background bands, the calorie ring with rank and XP bar, the header and footer text, and the
 * side statistics. The drawing steps share _overlayCanvas and two rolling sample lists, so they
 * only work while RenderOverlay's canvas is alive. Typefaces, paints and colour tables are static
 * and shared by every instance, while bitmaps are decoded per instance and the
 * estimated-heart-rate switch follows the "Overlay" setting.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.ML
{
    public class OverlayRendererML : IOverlayRenderer
    {
        private readonly ISettingsProvider _settings;
        public event EventHandler OverlayResourcesUpdated;
        /// <summary>
        /// Cached copy of the overlay setting's ShowEstHr; it is read in the constructor and
        /// refreshed by OnSettingChanged so that DrawStats never queries settings per frame.
        /// </summary>
        private bool _showEstHr = true;
        /// <summary>
        /// Most layout coordinates below are hard-coded against this size; for example, x = 600
        /// used for every circle centre is half of this width.
        /// </summary>
        public const float OVERLAY_WIDTH = 1200;
        public const float OVERLAY_HEIGHT = 320;

        /// <summary>
        /// Static typefaces are loaded once, when the type is first used, from embedded manifest
        /// resources whose full names must match the resource names exactly.
        /// </summary>
        private static readonly SKTypeface TogonyGrotesk = CreateTypefaceFromResource(System.Reflection.Assembly.GetExecutingAssembly(), "BELRORIA.Fit.ML.Resources.TogonyGrotesk-Bold.ttf");
        private static readonly SKTypeface ProductSans = CreateTypefaceFromResource(System.Reflection.Assembly.GetExecutingAssembly(), "BELRORIA.Fit.ML.Resources.ProductSans-Bold.ttf");
        private static readonly SKTypeface Brannboll = CreateTypefaceFromResource(System.Reflection.Assembly.GetExecutingAssembly(), "BELRORIA.Fit.ML.Resources.Brannboll.ttf");
        private static readonly SKPaint PaintFill = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        private static readonly SKPaint PaintBackground = new SKPaint { Color = SKColor.Parse("#353535") };
        /// <summary>
        /// This and PaintHr are blurred paints stacked in DrawChart to produce a soft glow around
        /// the end cap of the progress arc.
        /// </summary>
        private static readonly SKPaint PaintHrHigh = new SKPaint { Color = SKColor.Parse("#EB4646"), ImageFilter = SKImageFilter.CreateBlur(2.6f, 2.6f) , IsAntialias = true };
        private static readonly SKPaint PaintHr = new SKPaint { Color = SKColor.Parse("#FB5D4E"), ImageFilter = SKImageFilter.CreateBlur(4.6f, 4.6f), IsAntialias = true };
        private static readonly SKPaint PaintAccent = new SKPaint { Color = SKColor.Parse("#FB5D4E"), Typeface = ProductSans, IsAntialias = true, TextSize = 24f, DeviceKerningEnabled = false, FilterQuality = SKFilterQuality.High };

        /// <summary>
        /// Indexed 0–4 by the calorie segment computed in DrawChart: index 0 is only used as a
        /// track colour, and indices 1–4 are used for progress.
        /// </summary>
        private Dictionary<int, SKColor> _segmentColors = new()
        {
            {0, SKColor.Parse("#0080FF")},
            {1, SKColor.Parse("#00FF00")},
            {2, SKColor.Parse("#FFFF00")},
            {3, SKColor.Parse("#FF8000")},
            {4, SKColor.Parse("#FF0000")}
        };

        /// <summary>
        /// Indexed by (int)ActivityLevel, so only levels 0–4 have entries; any other value makes
        /// the lookup throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<int, SKColor> ActivityColors = new()
        {
            {0, SKColor.Parse("#0080FF")},
            {1, SKColor.Parse("#00FF00")},
            {2, SKColor.Parse("#FFFF00")},
            {3, SKColor.Parse("#FF8000")},
            {4, SKColor.Parse("#FF0000")}
        };
        private static Dictionary<int, string> ActivityLevelsText = new()
        {
            {0, "SEDENTARY DETECTED"},
            {1, "RESTING DETECTED"},
            {2, "LIGHT DETECTED"},
            {3, "MODERATE DETECTED"},
            {4, "VIGOROUS DETECTED"}
        };

        /// <summary>
        /// Built from ActivityColors, which works because static field initialisers run in textual
        /// order and ActivityColors is declared above.
        /// </summary>
        private static Dictionary<int, SKPaint> LineGraphSegmentPaints = new()
        {
            {0, new SKPaint {Color = ActivityColors[0], StrokeWidth = 2f}},
            {1, new SKPaint {Color = ActivityColors[1], StrokeWidth = 2f}},
            {2, new SKPaint {Color = ActivityColors[2], StrokeWidth = 2f}},
            {3, new SKPaint {Color = ActivityColors[3], StrokeWidth = 2f}},
            {4, new SKPaint {Color = ActivityColors[4], StrokeWidth = 2f}}
        };

        private static SKPaint PaintBand = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        private static SKPaint PaintInnerCircle = new SKPaint { Color = SKColor.Parse("#808080"), IsAntialias = true };
        private static SKPaint PaintHeart = new SKPaint { Color = SKColor.Parse("#FB5D4E"), IsAntialias = true };
        /// <summary>
        /// The stroke width of this paint and of PaintXpArc is used in DrawBackground to shrink the
        /// radii, so that each stroke's outer edge lands on the intended radius.
        /// </summary>
        private static SKPaint PaintOuterRing = new SKPaint { Color = SKColors.White, IsAntialias = true, StrokeWidth = 4, IsStroke = true };
        private static SKPaint PaintXpArc = new SKPaint { Color = SKColors.White, IsAntialias = true, StrokeWidth = 30, IsStroke = true };
        private static SKPaint PaintCaloriesLabel = new SKPaint { Color = SKColors.White, Typeface = ProductSans, IsAntialias = true, TextSize = 26f, DeviceKerningEnabled = false, FilterQuality = SKFilterQuality.High };
        private static SKPaint PaintCaloriesValue = new SKPaint { Color = SKColors.White, Typeface = TogonyGrotesk, IsAntialias = true, TextSize = 80f, DeviceKerningEnabled = false, FilterQuality = SKFilterQuality.High };
        private static SKPaint PaintBandTop = new SKPaint { Color = SKColor.Parse("#353535"), Typeface = TogonyGrotesk, IsAntialias = true, TextSize = 48f };
        private static SKPaint PaintBandBottom = new SKPaint { Color = SKColor.Parse("#353535"), Typeface = TogonyGrotesk, IsAntialias = true, TextSize = 48f };
        private static SKPaint PaintRank = new SKPaint { Typeface = TogonyGrotesk, IsAntialias = true, TextSize = 38f };
        /// <summary>
        /// The SrcIn blend keeps the bitmap's alpha but replaces its colour, turning any icon into
        /// a solid silhouette of the given colour.
        /// </summary>
        private static readonly SKPaint PaintTintEst = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(SKColor.Parse("#FB5D4E"), SKBlendMode.SrcIn), IsAntialias = true, FilterQuality = SKFilterQuality.High };
        private static readonly SKPaint PaintTintHr = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(SKColor.Parse("#FB5D4E"), SKBlendMode.SrcIn), IsAntialias = true, FilterQuality = SKFilterQuality.High };
        private static SKPaint PaintWhite = new SKPaint { Color = SKColors.White, IsAntialias = true };
        private static SKPaint PaintSegmentStat = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 30 };
        private static SKPaint PaintSegmentHeader = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 40, FakeBoldText = true };
        private static SKPaint PaintNotification = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 34 };
        private static SKPaint PaintWhite24 = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = ProductSans, TextSize = 24 };
        private static SKPaint PaintWhite34 = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = ProductSans, TextSize = 34 };
        private static SKPaint PaintActivity = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = ProductSans, TextSize = 24 };
        private static SKPaint PaintXpText = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 34 };
        private static SKPaint PaintXpTextGreen = new SKPaint { Color = SKColor.Parse("#FB5D4E"), IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 34 };
        private static SKPaint PaintHrText = new SKPaint { Color = SKColor.Parse("#FB5D4E"), IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 34 };
        private static SKPaint PaintWarningText = new SKPaint { Color = SKColors.Red, IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 24 };
        private static SKPaint PaintNotificationBody = new SKPaint { Color = SKColors.White, IsAntialias = true, Typeface = TogonyGrotesk, TextSize = 32 };

        /// <summary>
        /// Decoded once per instance in the constructor and reused on every frame.
        /// </summary>
        private SKBitmap _heartBitmap;
        private SKBitmap _trophyBitmap;
        private SKBitmap _templateBitmap;
        private SKBitmap _headphonesBitmap;
        /// <summary>
        /// Created lazily on the first render and then kept, so every RenderOverlay call returns
        /// and overwrites this same bitmap.
        /// </summary>
        private SKBitmap _overlayBitmap;
        /// <summary>
        /// Reassigned on each render and disposed when RenderOverlay returns; the private draw
        /// methods depend on it being the current canvas.
        /// </summary>
        private SKCanvas _overlayCanvas;
        private SKPath _ringPath;
        /// <summary>
        /// Rolling history of (measured heart rate, activity level) samples, one per render. A
        /// value of 0 means there was no reading; it is skipped when plotting and ignored by the
        /// presence checks.
        /// </summary>
        private List<(float, ActivityLevel)> _graphData;
        /// <summary>
        /// The same kind of history as _graphData, but it holds the estimated heart rate instead of
        /// the measured one.
        /// </summary>
        private List<(float, ActivityLevel)> _graphDataEst;

        public OverlayRendererML(ISettingsProvider settings)
        {
            _ringPath = new SKPath();
            _graphData = new List<(float, ActivityLevel)>();
            _graphDataEst = new List<(float, ActivityLevel)>();
            _settings = settings;
            // The subscription keeps _showEstHr in sync with later changes, and the next line
            // loads the initial value.
            _settings.SettingChanged += OnSettingChanged;
            _heartBitmap = DecodeEmbeddedResource("BELRORIA.Fit.ML.Resources.heart.png");
            _trophyBitmap = DecodeEmbeddedResource("BELRORIA.Fit.ML.Resources.trophy.png");
            _templateBitmap = DecodeEmbeddedResource("BELRORIA.Fit.ML.Resources.tmpl-default.png");
            _headphonesBitmap = DecodeEmbeddedResource("BELRORIA.Fit.ML.Resources.headphones.png");
            _showEstHr = _settings.GetSetting("Overlay", new OverlaySettings()).ShowEstHr;
        }

        void OnSettingChanged(object _, string settingName)
        {
            // Other setting names are ignored because only the overlay settings affect rendering
            // here.
            if (settingName == "Overlay")
            {
                _showEstHr = _settings.GetSetting("Overlay", new OverlaySettings()).ShowEstHr;
            }
        }

        private static SKTypeface CreateTypefaceFromResource(System.Reflection.Assembly resources, string source)
        {
            return SKTypeface.FromStream(GetStreamFromFile(resources, source));
        }
        /// <summary>
        /// GetManifestResourceStream returns null when no resource has that name, so a misspelt
        /// name reaches the SkiaSharp decoders as a null stream.
        /// </summary>
        private static System.IO.Stream GetStreamFromFile(System.Reflection.Assembly resources, string file)
        {
            return resources.GetManifestResourceStream(file);
        }
        private static SKBitmap DecodeEmbeddedResource(string resource)
        {
            return SKBitmap.Decode(GetStreamFromFile(System.Reflection.Assembly.GetExecutingAssembly(), resource));
        }

        /// <summary>
        /// Entry point for one frame. It ensures the bitmap exists, binds a fresh canvas to it,
        /// draws, and returns the bitmap as an object.
        /// </summary>
        public object RenderOverlay(OverlayStatusUpdate statusUpdate, OverlayNotification notification = null)
        {
            if (_overlayBitmap == null)
            {
                _overlayBitmap = new SKBitmap((int)OVERLAY_WIDTH, (int)OVERLAY_HEIGHT);
            }
            // The using disposes only the canvas at the end of this method; the bitmap survives
            // and is returned, and _overlayCanvas keeps pointing at the disposed canvas until the
            // next call.
            using var canvas = _overlayCanvas = new SKCanvas(_overlayBitmap);
            DrawOverlay(statusUpdate, notification);
            return _overlayBitmap;
        }

        private void DrawOverlay(OverlayStatusUpdate statusUpdate, OverlayNotification notification = null)
        {

            // Drops the oldest sample so the list keeps at most 100 entries before the new one is
            // appended.
            if (_graphData.Count >= 100)
            {
                _graphData.RemoveAt(0);
            }

            // A missing heart rate becomes 0, which later code treats as "no reading".
            _graphData.Add((statusUpdate.HeartRate.GetValueOrDefault(), statusUpdate.CalculationMetrics.ActivityLevel));


            if (_graphDataEst.Count >= 100)
            {
                _graphDataEst.RemoveAt(0);
            }

            // Samples are recorded before the notification check, so the history keeps advancing
            // even while a body notification hides the normal overlay.
            _graphDataEst.Add((statusUpdate.CalculationMetrics?.EstHeartRate ?? 0, statusUpdate.CalculationMetrics.ActivityLevel));

            // Clearing to transparent is needed because the bitmap is reused, and regions not
            // painted this frame must not show the previous frame.
            _overlayCanvas.Clear(SKColors.Transparent);
            // A notification flagged with Body replaces the whole overlay for this frame; header
            // or footer flags alone only change texts inside the normal layout.
            if (notification != null && (notification.Type & NotificationType.Body) != 0)
            {
                DrawNotification(notification);
                return;
            }
            // Order matters: the background goes first so that the ring, texts and statistics
            // paint over it.
            DrawBackground();
            DrawChart(statusUpdate);
            DrawHeaderAndFooter(statusUpdate, notification);
            DrawStats(statusUpdate, notification);
        }

        /// <summary>
        /// Draws a dark panel that is inset 5 px on each side, with an optional coloured header
        /// line and the body text below it, one line per '\n'.
        /// </summary>
        private void DrawNotification(OverlayNotification overlayNotification)
        {
            float headerHeight = 60;
            float headerTop = 14;
            float bodyTop = 70;

            _overlayCanvas.DrawRect(SKRect.Create(5, 5, 1190, 310), PaintBackground);
            _overlayCanvas.DrawRect(SKRect.Create(5, 5, 1190, headerHeight), PaintBackground);

            var paint = PaintSegmentHeader;
            var header = "";

            // Without a Header flag the header string stays empty, so nothing visible is drawn on
            // the header line.
            if (overlayNotification != null && (overlayNotification.Type & NotificationType.Header) != 0)
            {
                paint = paint.Clone();
                paint.Color = SKColor.Parse(overlayNotification.HeaderColor);
                header = overlayNotification.HeaderText.ToUpper();
            }

            var headerBounds = new SKRect();
            // The header is measured with the shared paint rather than the clone; only the clone's
            // colour differs, so the bounds are the same.
            PaintSegmentHeader.MeasureText(header, ref headerBounds);
            // The header text's top sits at headerTop, because text is drawn at its baseline and
            // the measured height is added to get that baseline.
            _overlayCanvas.DrawText(header, 7, headerTop + headerBounds.Height, paint);

            var body = overlayNotification.Body ?? "";
            string[] lines = body.Split('\n');
            var lineBounds = new SKRect();
            // A sample string with tall and descending letters is measured so that every body line
            // gets the same fixed line height, whatever its own glyphs are.
            PaintNotificationBody.MeasureText("!LfXygq", ref lineBounds);
            // The first baseline is bodyTop plus one line height, and each following line moves
            // down by exactly that height with no extra spacing.
            float yOffset = lineBounds.Height + bodyTop;
            foreach (var line in lines)
            {
                _overlayCanvas.DrawText(line, 8, yOffset, PaintNotificationBody);
                yOffset += lineBounds.Height;
            }
        }

        /// <summary>
        /// Fills the side columns. The workout values are centred on x = 280 and today's values on
        /// x = 902, and the far right holds burn rate, heart rate with its mini graph, and a squat
        /// counter on the left.
        /// </summary>
        private void DrawStats(OverlayStatusUpdate statusUpdate, OverlayNotification notification = null)
        {
            float labelY = 104;
            float leftX = 280;
            float rightX = 902;
            float todayCaloriesY = 148;
            float todayTimeY = 198;
            float currentCaloriesY = 166;
            float workoutTimeY = 206;
            float activityY = 130;

            string workoutLabel = "WORKOUT";
            var workoutLabelBounds = new SKRect();
            PaintWhite24.MeasureText(workoutLabel, ref workoutLabelBounds);
            // Every text here is centred on its column by subtracting half its measured width, and
            // its top is placed at the given y by adding the measured height.
            _overlayCanvas.DrawText(workoutLabel, leftX - workoutLabelBounds.Width / 2, labelY + workoutLabelBounds.Height, PaintWhite24);

            // Today's totals are shown only for a logged-in user; otherwise a three-line red
            // warning takes their place in the same column.
            if (statusUpdate.IsLoggedIn)
            {
                string todayLabel = "TODAY";
                var todayLabelBounds = new SKRect();
                PaintWhite24.MeasureText(todayLabel, ref todayLabelBounds);
                _overlayCanvas.DrawText(todayLabel, rightX - todayLabelBounds.Width / 2, labelY + todayLabelBounds.Height, PaintWhite24);

                float todayCalories = statusUpdate.TodayCalories;
                string todayCaloriesText = todayCalories.ToString("0") + " CAL";
                string todayTime = FormatTime(statusUpdate.SecondsToday);
                var todayCaloriesBounds = new SKRect();
                var todayTimeBounds = new SKRect();
                PaintWhite34.MeasureText(todayCaloriesText, ref todayCaloriesBounds);
                PaintWhite34.MeasureText(todayTime, ref todayTimeBounds);
                _overlayCanvas.DrawText(todayCaloriesText, rightX - todayCaloriesBounds.Width / 2, todayCaloriesY + todayCaloriesBounds.Height, PaintWhite34);
                _overlayCanvas.DrawText(todayTime, rightX - todayTimeBounds.Width / 2, todayTimeY + todayTimeBounds.Height, PaintWhite34);
            }
            else
            {
                float y = labelY + 16;
                var bounds = new SKRect();
                PaintWarningText.MeasureText("LOG IN!", ref bounds);
                _overlayCanvas.DrawText("LOG IN!", rightX - bounds.Width / 2, y + bounds.Height, PaintWarningText);
                // Each warning line moves down by its own height plus 8 px, so the three lines
                // stack without overlapping.
                y += bounds.Height + 8;
                PaintWarningText.MeasureText("TO SAVE", ref bounds);
                _overlayCanvas.DrawText("TO SAVE", rightX - bounds.Width / 2, y + bounds.Height, PaintWarningText);
                y += bounds.Height + 8;
                PaintWarningText.MeasureText("PROGRESS", ref bounds);
                _overlayCanvas.DrawText("PROGRESS", rightX - bounds.Width / 2, y + bounds.Height, PaintWarningText);
            }

            float currentCalories = statusUpdate.CurrentCalories;
            string currentCaloriesText = currentCalories.ToString("0") + " CAL";
            string workoutTime = FormatTime(statusUpdate.SecondsInWorkout);

            var activityPaint = PaintActivity.Clone();
            // The activity level picks both the colour and the label, so both dictionaries must
            // contain that level.
            var activityColor = ActivityColors[(int)statusUpdate.CalculationMetrics.ActivityLevel];
            activityPaint.Color = new SKColor(activityColor.Red, activityColor.Green, activityColor.Blue, 255);
            string activityText = ActivityLevelsText[(int)statusUpdate.CalculationMetrics.ActivityLevel];

            var currentCaloriesBounds = new SKRect();
            var workoutTimeBounds = new SKRect();
            var activityBounds = new SKRect();
            PaintWhite34.MeasureText(currentCaloriesText, ref currentCaloriesBounds);
            PaintWhite34.MeasureText(workoutTime, ref workoutTimeBounds);
            activityPaint.MeasureText(activityText, ref activityBounds);

            var caloriesPaint = PaintWhite34.Clone();
            // Alpha grows with the activity level as 100 + 154·level/5, so level 0 gives 100 and
            // level 4 gives 223 after the byte cast truncates 223.2.
            caloriesPaint.Color = new SKColor(PaintWhite34.Color.Red, PaintWhite34.Color.Green, PaintWhite34.Color.Blue, (byte)(100f + 154f * ((int)statusUpdate.CalculationMetrics.ActivityLevel / 5f)));

            _overlayCanvas.DrawText(currentCaloriesText, leftX - currentCaloriesBounds.Width / 2, currentCaloriesY + currentCaloriesBounds.Height, caloriesPaint);
            _overlayCanvas.DrawText(workoutTime, leftX - workoutTimeBounds.Width / 2, workoutTimeY + workoutTimeBounds.Height, PaintWhite34);
            _overlayCanvas.DrawText(activityText, leftX - activityBounds.Width / 2, activityY + activityBounds.Height, activityPaint);

            // This tint paint is created per frame because its colour follows the current activity
            // level, and it is not disposed here.
            var iconPaint = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(activityColor, SKBlendMode.SrcIn), IsAntialias = true, FilterQuality = SKFilterQuality.High };
            _overlayCanvas.DrawBitmap(_headphonesBitmap, SKRect.Create(1080, 150, 26, 36), iconPaint);

            float burnRateX = 1156;
            float burnRateY = 158;
            // The burn rate is rounded to one decimal and always shows that decimal, for example
            // 7.25 rounds to 7.2 and shows "7.2".
            double burnRate = Math.Round(statusUpdate.CalculationMetrics.BurnRate, 1);
            string burnRateText = burnRate.ToString("0.0");
            var burnRateBounds = new SKRect();
            var burnRatePaint = PaintWhite34.Clone();
            burnRatePaint.Color = new SKColor(activityColor.Red, activityColor.Green, activityColor.Blue);
            burnRatePaint.MeasureText(burnRateText, ref burnRateBounds);
            _overlayCanvas.DrawText(burnRateText, burnRateX - burnRateBounds.Width / 2, burnRateY + burnRateBounds.Height, burnRatePaint);

            // Presence is judged over the whole stored history, not only the current update, so
            // the heart-rate block stays visible while any recent sample was non-zero.
            bool hasHeartRate = _graphData.Any(x => x.Item1 > 0);
            bool hasEstHeartRate = _graphDataEst.Any(x => x.Item1 > 0) && _showEstHr;

            bool showHeartRate = false;
            bool estimated = false;
            SKPaint iconTint = null;
            SKPaint hrPaint = null;
            string heartrate = "";

            // Measured heart rate takes priority; the estimate is shown only when no measured
            // sample exists and the ShowEstHr setting is on.
            if (hasHeartRate)
            {
                iconTint = PaintTintHr;
                hrPaint = PaintXpTextGreen;
                showHeartRate = true;
                // The number shown is the current update's value, which is 0 when this update has
                // none, even though the block is shown because of earlier samples.
                heartrate = statusUpdate.HeartRate.GetValueOrDefault().ToString("");
            }
            else if (hasEstHeartRate && _showEstHr)
            {
                iconTint = PaintTintEst;
                hrPaint = PaintHrText;
                estimated = true;
                showHeartRate = true;
                heartrate = statusUpdate.CalculationMetrics.EstHeartRate.ToString("");
            }

            if (showHeartRate)
            {
                float iconX = 1066;
                float iconY = 100;
                float iconWidth = 50;
                float iconHeight = 50;
                float hrX = 1156;
                float hrY = 114;

                var hrBounds = new SKRect();
                // Both heart-rate paints use the same typeface and size, so measuring with
                // PaintXpTextGreen also fits the estimated case.
                PaintXpTextGreen.MeasureText(heartrate, ref hrBounds);
                _overlayCanvas.DrawBitmap(_trophyBitmap, SKRect.Create(iconX, iconY, iconWidth, iconHeight), iconTint);

                if (estimated)
                {
                    var estBounds = new SKRect();
                    PaintAccent.MeasureText("EST", ref estBounds);
                    // "EST" is right-aligned to the icon box, with its baseline 3 px above the
                    // box's bottom edge.
                    _overlayCanvas.DrawText("EST", iconX + (iconWidth - estBounds.Width), iconY + iconHeight - 3, PaintAccent);
                }

                _overlayCanvas.DrawText(heartrate, hrX - hrBounds.Width / 2, hrY + hrBounds.Height, hrPaint);

                float graphLeft = 1056;
                float graphTop = 192;
                float graphHeight = 50;
                float graphWidth = 140;
                // min starts at 200 and max at 0, so the scan below finds the real extremes among
                // non-zero samples. When every sample is 0, min stays 200 and max becomes 50 after
                // the floor below.
                float min = 200;
                float max = 0;

                var graph = estimated ? _graphDataEst : _graphData;

                foreach (var point in graph)
                {
                    // Zero samples are excluded from the minimum so that gaps do not pull the
                    // scale down to 0.
                    if (point.Item1 < min && point.Item1 > 0)
                    {
                        min = point.Item1;
                    }
                    if (point.Item1 > max)
                    {
                        max = point.Item1;
                    }
                }

                // Raising max to at least 50 keeps very low values from being stretched over the
                // full graph height.
                if (max < graphHeight)
                {
                    max = graphHeight;
                }

                // This handles a flat or empty history. A single value of 80 gives max = 80 + 25 =
                // 105 and min = 55, and an all-zero history (min 200, max 50) gives max 150 and
                // min 100.
                if (min >= max)
                {
                    max += (graphHeight - (max - min)) / 2;
                    min = max - graphHeight;
                }

                float range = max - min;
                // The scale is widened to at least 50 units, centred on the data. For example, min
                // 70 and max 90 (range 20) become max 105 and min 55, so one unit is at most one
                // pixel of the 50 px graph.
                if (range < graphHeight)
                {
                    max += (graphHeight - range) / 2;
                    min = max - graphHeight;
                    range = max - min;
                }

                float offset = 0;
                float lastX = -1;
                float lastY = -1;
                int overflow = 0;
                // Each sample takes 2 px, so only the first 70 samples fit in the 140 px width.
                // Zero samples still use their 2 px but draw nothing, and the line then joins
                // across the gap from the last drawn point.
                foreach (var point in graph)
                {
                    if (offset < graphWidth)
                    {
                        if (point.Item1 > 0)
                        {
                            float x = graphLeft + offset;
                            // The value min maps to the graph's bottom (y = 242) and max to its
                            // top (y = 192).
                            float y = graphTop + graphHeight - (point.Item1 - min) / range * graphHeight;
                            // The first non-zero point has no predecessor, so it only sets the
                            // start of the next segment.
                            if (lastX >= 0 && lastY >= 0)
                            {
                                // Each segment takes the colour of the newer point's activity
                                // level.
                                _overlayCanvas.DrawLine(lastX, lastY, x, y, LineGraphSegmentPaints[(int)point.Item2]);
                            }
                            lastX = x;
                            lastY = y;
                        }
                    }
                    else
                    {
                        overflow++;
                    }
                    offset += 2;
                }

                // Samples that did not fit are removed from the front of the plotted list, leaving
                // that list at 70 entries; the list that is not plotted is bounded only by the 100
                // cap in DrawOverlay.
                for (int i = 0; i < overflow; i++)
                {
                    graph.RemoveAt(0);
                }
            }

            float squatX = 40;
            float squatY = 160;
            float squatCount = statusUpdate.SquatCount;
            string squatCountString = squatCount.ToString("");
            var squatBounds = new SKRect();
            PaintXpText.MeasureText(squatCountString, ref squatBounds);
            // The template bitmap sits to the right of the squat count, which is centred on x =
            // 40.
            _overlayCanvas.DrawBitmap(_templateBitmap, SKRect.Create(70, 140, 70, 70), PaintFill);
            _overlayCanvas.DrawText(squatCountString, squatX - squatBounds.Width / 2, squatY + squatBounds.Height, PaintXpText);
        }

        /// <summary>
        /// Draws the header title, the footer text, and the "NO BIO DATA" and "OFFLINE" warnings. A
        /// notification with Header or Footer flags replaces the default title or the game name.
        /// </summary>
        private void DrawHeaderAndFooter(OverlayStatusUpdate statusUpdate, OverlayNotification notification = null)
        {
            float headerY = 58;
            float headerMaxWidth = 368;
            float headerX = 206;

            var paint = PaintSegmentHeader;
            var header = "OVERLAY";

            if (notification != null && (notification.Type & NotificationType.Header) != 0)
            {
                paint = paint.Clone();
                paint.Color = SKColor.Parse(notification.HeaderColor);
                header = notification.HeaderText.ToUpper();
            }

            var headerBounds = new SKRect();
            paint.MeasureText(header, ref headerBounds);
            // The first pass cuts 2 characters and appends "...". Later passes cut 4 (the "..."
            // plus one character) and re-append it, so the text shrinks by one character per pass:
            // "ABCDEFGH" becomes "ABCDEF...", then "ABCDE...", until it fits 368 px.
            while (headerBounds.Width > headerMaxWidth && header.Length > 0)
            {
                header = header.Substring(0, header.Length - (header.EndsWith("...") ? 4 : 2)) + "...";
                paint.MeasureText(header, ref headerBounds);
            }
            // The text is centred horizontally on x = 206, and adding half the measured height
            // puts its vertical middle near y = 58.
            _overlayCanvas.DrawText(header, headerX - headerBounds.Width / 2, headerY + headerBounds.Height / 2, paint);

            float footerX = 212;
            float footerY = 272;
            float footerMaxWidth = 438;

            var footer = statusUpdate.GameName;
            if (notification != null && (notification.Type & NotificationType.Footer) != 0)
            {
                footer = notification.FooterText;
            }

            var footerBounds = new SKRect();
            PaintNotification.MeasureText(footer, ref footerBounds);
            // The same truncation as the header is applied, with a 438 px limit and the footer
            // paint.
            while (footerBounds.Width > footerMaxWidth && footer.Length > 0)
            {
                footer = footer.Substring(0, footer.Length - (footer.EndsWith("...") ? 4 : 2)) + "...";
                PaintNotification.MeasureText(footer, ref footerBounds);
            }

            // The shared static paint is drawn first as a thin black outline and then as a white
            // fill at the same spot. It is switched back to fill and white afterwards because
            // every later frame reuses it.
            PaintNotification.Color = SKColors.Black;
            PaintNotification.StrokeWidth = 0.5f;
            PaintNotification.Style = SKPaintStyle.Stroke;
            _overlayCanvas.DrawText(footer, footerX - footerBounds.Width / 2, footerY + footerBounds.Height / 2, PaintNotification);
            PaintNotification.Color = SKColors.White;
            PaintNotification.Style = SKPaintStyle.Fill;
            _overlayCanvas.DrawText(footer, footerX - footerBounds.Width / 2, footerY + footerBounds.Height / 2, PaintNotification);

            float statusX = 940;
            var statusBounds = new SKRect();
            if (!statusUpdate.IsBioValid)
            {
                PaintWarningText.MeasureText("NO BIO DATA", ref statusBounds);
                _overlayCanvas.DrawText("NO BIO DATA", statusX - statusBounds.Width / 2, 36 + statusBounds.Height, PaintWarningText);
            }

            if (!statusUpdate.IsOnline)
            {
                PaintWarningText.MeasureText("OFFLINE", ref statusBounds);
                _overlayCanvas.DrawText("OFFLINE", statusX - statusBounds.Width / 2, 68 + statusBounds.Height, PaintWarningText);
            }
        }

        public void DrawRateInfo(OverlayStatusUpdate statusUpdate)
        {
        }

        /// <summary>
        /// Expects a six-digit RRGGBB hex colour with an optional '#'. Shorter strings make
        /// Substring throw, and invalid hex digits make int.Parse throw.
        /// </summary>
        private static bool IsBright(string color)
        {
            if (color.StartsWith("#"))
            {
                color = color.Substring(1);
            }
            var style = System.Globalization.NumberStyles.AllowHexSpecifier;
            int r = int.Parse(color.Substring(0, 2), style),
                g = int.Parse(color.Substring(2, 2), style),
                b = int.Parse(color.Substring(4, 2), style);
            // A weighted brightness whose weights sum to 1: white gives 255 and is bright, while
            // pure red gives about 125 and is not, against the threshold of 175.
            int brightness = (int)Math.Sqrt(r * r * .241 + g * g * .691 + b * b * .068);
            return brightness > 175;
        }

        /// <summary>
        /// Draws the daily-calorie ring centred at (600, 155), with the calorie total and a heart
        /// logo inside it. The rank and XP bar follow only when bio data, online status and login
        /// are all present.
        /// </summary>
        public void DrawChart(OverlayStatusUpdate statusUpdate)
        {
            float padding = 5;
            float borderSize = 30;
            // innerRadius is 160 − 30 − 10 = 120 and outerRadius is 150. Both rectangles below
            // resolve to squares centred on (600, 155).
            float innerRadius = 160 - borderSize - padding * 2;
            float outerRadius = innerRadius + borderSize;
            var center = new SKPoint(outerRadius, outerRadius + padding);
            float left = 600 - outerRadius;
            float top = 0;
            var outerRect = SKRect.Create(left + center.X - outerRadius, top + center.Y - outerRadius, 2 * outerRadius, 2 * outerRadius);
            var innerRect = SKRect.Create(left + center.X - innerRadius, top + center.Y - innerRadius, 2 * innerRadius, 2 * innerRadius);

            float trackWidth = 4;
            // The track ring sits between radii 122 and 148 (122 + 26), so it is inset 2 px from
            // each edge of the progress band.
            float trackGap = borderSize - trackWidth;
            float trackInnerRadius = innerRadius + trackWidth / 2;
            float trackOuterRadius = trackInnerRadius + trackGap;
            var trackCenter = new SKPoint(trackOuterRadius, trackOuterRadius + padding);
            float trackLeft = 600 - trackOuterRadius;
            float trackTop = trackWidth / 2;
            var trackOuterRect = SKRect.Create(trackLeft + trackCenter.X - trackOuterRadius, trackTop + trackCenter.Y - trackOuterRadius, 2 * trackOuterRadius, 2 * trackOuterRadius);
            var trackInnerRect = SKRect.Create(trackLeft + trackCenter.X - trackInnerRadius, trackTop + trackCenter.Y - trackInnerRadius, 2 * trackInnerRadius, 2 * trackInnerRadius);

            // Each 250 calories is one segment, so 600 calories gives segment 3 and previous
            // segment 2. After clamping, segment stays within 1–4 and previousSegment within 0–4,
            // so both are valid keys of _segmentColors.
            int segment = (int)Math.Floor(statusUpdate.TodayCalories / 250f) + 1;
            int previousSegment = segment - 1;

            if (segment > 4)
            {
                segment = 4;
            }
            else if (segment < 1)
            {
                segment = 1;
            }

            if (previousSegment > 4)
            {
                previousSegment = 4;
            }
            else if (previousSegment < 0)
            {
                previousSegment = 0;
            }

            // Above 1000 calories this is TodayCalories − 4, capped at 1, so it becomes 1 for any
            // such value. For example, 1100 calories gives 0.4 + 1 = 1.4 and a 504° sweep.
            float extraProgress = 0;
            if (statusUpdate.TodayCalories > 1000f)
            {
                extraProgress = statusUpdate.TodayCalories - 4f;
                if (extraProgress > 1)
                {
                    extraProgress = 1;
                }
            }

            // The progress within the current 250-calorie segment: 600 calories gives 100 / 250 =
            // 0.4. From 1250 calories upward it is held at 1.
            float segmentProgress;
            if (statusUpdate.TodayCalories < 1250f)
            {
                segmentProgress = statusUpdate.TodayCalories % 250f / 250f;
            }
            else
            {
                segmentProgress = 1;
            }

            float progress = segmentProgress + extraProgress;

            // The track shows the previous segment's colour, and the arc shows the current
            // segment's colour over it.
            var trackColor = _segmentColors[previousSegment];
            var progressColor = _segmentColors[segment];

            _ringPath.Reset();
            // The outer arc is drawn forward and the inner arc backward, then the path is closed,
            // which gives a filled ring. Using 359.9° instead of 360° keeps each arc from
            // collapsing into nothing.
            _ringPath.AddArc(trackOuterRect, 0, 359.9f);
            _ringPath.AddArc(trackInnerRect, 359.9f, -360f);
            _ringPath.Close();

            using (var trackPaint = new SKPaint { Color = trackColor, IsAntialias = true, StrokeWidth = borderSize, Style = SKPaintStyle.Fill })
            using (var progressPaint = new SKPaint { Color = progressColor, IsAntialias = true, StrokeWidth = 1, Style = SKPaintStyle.Fill })
            {
                _overlayCanvas.DrawPath(_ringPath, trackPaint);

                float sweepAngle = 360 * progress;
                _ringPath.Reset();

                // A zero sweep (zero calories) skips the arc and its glow entirely.
                if (sweepAngle != 0)
                {
                    // This arc is built only to read its first point, which is where the inner
                    // edge sits at the end angle −90 + sweep; the path is then reset.
                    _ringPath.AddArc(innerRect, -90 + sweepAngle, -sweepAngle);
                    var innerStart = _ringPath.Points[0];
                    _ringPath.Reset();

                    // The path starts at the top of the inner circle (600, 35) and closes the
                    // start with a half-circle of diameter 30 that spans the band between inner
                    // and outer radius.
                    _ringPath.MoveTo(left + center.X, top + (center.Y - innerRadius));
                    _ringPath.ArcTo(SKRect.Create(left + (center.X - borderSize / 2), top + (center.Y - outerRadius), borderSize, borderSize), 90, -180, false);
                    // The outer edge is traced clockwise from 12 o'clock by the sweep angle, so
                    // 0.4 progress ends at 144°.
                    _ringPath.ArcTo(outerRect, -90, sweepAngle, false);

                    // The midpoint between the outer end and the inner end is the centre of the
                    // rounded end cap. The arc that follows joins the two edges with a half-circle
                    // there.
                    float dx = innerStart.X - _ringPath.LastPoint.X;
                    float dy = innerStart.Y - _ringPath.LastPoint.Y;
                    float capX = _ringPath.LastPoint.X + dx / 2;
                    float capY = _ringPath.LastPoint.Y + dy / 2;
                    var capRect = new SKRect(capX - borderSize / 2, capY - borderSize / 2, capX + borderSize / 2, capY + borderSize / 2);

                    _ringPath.ArcTo(capRect, -90 + sweepAngle, 180, false);
                    // The inner edge runs back to the start, which closes the band shape.
                    _ringPath.ArcTo(innerRect, -90 + sweepAngle, -sweepAngle, false);
                    _ringPath.Close();

                    using (var clipPath = new SKPath())
                    {
                        clipPath.AddCircle(trackCenter.X + trackLeft, trackCenter.Y + trackTop, trackOuterRadius, SKPathDirection.Clockwise);
                        using (new SKAutoCanvasRestore(_overlayCanvas))
                        {
                            // The glow is clipped to the track's outer circle and to a box 10 px
                            // larger than the cap, so only the end of the arc glows.
                            // SKAutoCanvasRestore removes both clips afterwards.
                            _overlayCanvas.ClipPath(clipPath, SKClipOperation.Intersect, true);
                            _overlayCanvas.ClipRect(new SKRect(capX - borderSize / 2 - 10, capY - borderSize / 2 - 10, capX + borderSize / 2 + 10, capY + borderSize / 2 + 10), SKClipOperation.Intersect, true);
                            _overlayCanvas.DrawPath(_ringPath, PaintHrHigh);
                            _overlayCanvas.DrawPath(_ringPath, PaintHr);
                        }
                    }

                    // The solid arc is drawn after the glow so that it covers the blurred paint
                    // inside its own outline.
                    _overlayCanvas.DrawPath(_ringPath, progressPaint);
                }
            }

            float textOffset = -12;
            float todayCalories = statusUpdate.TodayCalories;
            string calories = todayCalories.ToString("0");
            string caloriesLabel = "CALORIES";
            var caloriesBounds = new SKRect();
            var labelBounds = new SKRect();
            PaintCaloriesValue.MeasureText(calories, ref caloriesBounds);
            PaintCaloriesLabel.MeasureText(caloriesLabel, ref labelBounds);
            float lineSpacing = 8;

            float textX = center.X + left - caloriesBounds.Width / 2;
            // With textOffset = −12, the number sits 12 px below the ring centre, adjusted by half
            // the difference between the number's and the label's heights. The label follows one
            // label height plus 8 px lower.
            float textY = center.Y + top + (caloriesBounds.Height - labelBounds.Height) / 2 - textOffset;
            _overlayCanvas.DrawText(calories, textX, textY, PaintCaloriesValue);
            textY += labelBounds.Height + lineSpacing;
            textX = center.X + left - labelBounds.Width / 2;
            _overlayCanvas.DrawText(caloriesLabel, textX, textY, PaintCaloriesLabel);

            float logoWidth = 80;
            // The logo is 80 px wide with its height scaled by the bitmap's aspect ratio, and
            // centred above the text at y = 80.
            float logoHeight = logoWidth * ((float)_heartBitmap.Height / _heartBitmap.Width);
            float logoX = left + center.X - logoWidth / 2;
            float logoY = 80;
            _overlayCanvas.DrawBitmap(_heartBitmap, SKRect.Create(logoX, logoY, logoWidth, logoHeight), PaintFill);

            // Rank and XP depend on server-side progress, so they are skipped unless bio data is
            // valid, the client is online and the user is logged in.
            if (!statusUpdate.IsBioValid || !statusUpdate.IsOnline || !statusUpdate.IsLoggedIn)
            {
                return;
            }

            float rank = statusUpdate.Rank;
            string rankText = "RANK " + rank.ToString();
            var rankPaint = PaintRank.Clone();
            rankPaint.Color = SKColor.Parse(statusUpdate.RankCurrentColor);
            _overlayCanvas.DrawText(rankText, 846, 74, rankPaint);

            float requiredXp = statusUpdate.RankNextRequiredXP - statusUpdate.RankCurrentRequiredXP;
            float remainingXp = statusUpdate.RankNextRequiredXP - statusUpdate.TotalXP;
            // The fraction of the current rank's XP span already earned. For a span from 1000 to
            // 2000 XP with 1500 earned, this is 1 − 500/1000 = 0.5, so the bar is 117.5 of its 235
            // px.
            float xpProgress = 1 - remainingXp / requiredXp;
            var xpBar = SKRect.Create(730, 250, 235 * xpProgress, 48);
            var frame = SKRect.Create(0, 28, OVERLAY_WIDTH, 270);
            float cornerRadius = 36;

            using (var clipPath = new SKPath())
            using (new SKAutoCanvasRestore(_overlayCanvas))
            {
                // The bar is clipped to the rounded frame and kept out of a radius-190 circle
                // around the ring, which matches the cutout in DrawBackground.
                clipPath.AddRoundRect(frame, cornerRadius, cornerRadius, SKPathDirection.Clockwise);
                _overlayCanvas.ClipPath(clipPath, SKClipOperation.Intersect, true);
                clipPath.Reset();
                clipPath.AddCircle(600, 160, 160 + borderSize, SKPathDirection.Clockwise);
                _overlayCanvas.ClipPath(clipPath, SKClipOperation.Difference, true);
                _overlayCanvas.DrawRect(xpBar, rankPaint);
            }

            string rawXp;
            float totalXp = statusUpdate.TotalXP;
            // Values from 1000 upward are shown in thousands with one decimal, so 1500 XP reads
            // "1.5K" and 999 reads "999". The text then reads, for example, "1.5K / 2.0K XP".
            if (totalXp >= 1000)
            {
                rawXp = (totalXp / 1000).ToString("0.0") + "K";
            }
            else
            {
                rawXp = totalXp.ToString();
            }

            string rawNextXp;
            float nextXp = statusUpdate.RankNextRequiredXP;
            if (nextXp >= 1000)
            {
                rawNextXp = (nextXp / 1000).ToString("0.0") + "K";
            }
            else
            {
                rawNextXp = nextXp.ToString();
            }

            string xpText = rawXp + " / " + rawNextXp + " XP";

            var xpPaint = PaintXpTextGreen.Clone();
            // In both branches the fill ends up drawn at (848, 284). On a dark rank colour a black
            // outline is drawn 2 px lower-right first, and the fill is white.
            if (IsBright(statusUpdate.RankCurrentColor))
            {
                xpPaint.Color = SKColors.Black;
            }
            else
            {
                xpPaint.Color = SKColors.Black;
                xpPaint.StrokeWidth = 0.9f;
                xpPaint.Style = SKPaintStyle.Stroke;
                _overlayCanvas.DrawText(xpText, 850, 286, xpPaint);
                xpPaint.Color = SKColors.White;
            }
            xpPaint.Style = SKPaintStyle.Fill;
            _overlayCanvas.DrawText(xpText, 848, 284, xpPaint);
        }

        /// <summary>
        /// Splits a second count into hours, minutes and seconds. For example, 3725 gives "1h 2m
        /// 5s", and 59 gives "0m 59s" because hours are shown only when non-zero.
        /// </summary>
        private static string FormatTime(int totalSeconds)
        {
            string time;
            int seconds = totalSeconds;
            int minutes = 0;
            int hours = 0;

            if (seconds >= 3600)
            {
                hours = seconds / 3600;
                seconds %= 3600;
            }

            if (seconds >= 60)
            {
                minutes = seconds / 60;
                seconds %= 60;
            }

            if (hours <= 0)
            {
                time = string.Format("{0}m {1}s", minutes, seconds);
            }
            else
            {
                time = string.Format("{0}h {1}m {2}s", hours, minutes, seconds);
            }

            return time;
        }

        /// <summary>
        /// Paints the static backdrop: a black middle band, ring outlines clipped to that band, the
        /// grey and red discs behind the ring, and grey top and bottom bands with a round cutout.
        /// Decorative dots and the current clock time follow.
        /// </summary>
        private void DrawBackground()
        {
            float bandHeight = 142;
            float bandOffset = 11;
            // The band is 142 px tall and starts at (320 − 142)/2 + 11 = 100, so it covers y
            // 100–242.
            float bandTop = (OVERLAY_HEIGHT - bandHeight) / 2 + bandOffset;
            var band = SKRect.Create(0, bandTop, OVERLAY_WIDTH, bandHeight);
            _overlayCanvas.DrawRect(band, PaintBand);

            // Half the stroke width is subtracted so the strokes' outer edges fall at radius 454
            // and 170. With strokes of 4 and 30, that gives drawing radii of 452 and 155.
            float outerRingRadius = 454 - PaintOuterRing.StrokeWidth / 2;
            float xpRingRadius = 170 - PaintXpArc.StrokeWidth / 2;
            float innerCircleRadius = 128;
            float heartRadius = 114;

            // Clipping to the band means only the parts of the two rings inside the band are
            // drawn. The restore then lifts the clip so that the discs below are drawn whole.
            using (new SKAutoCanvasRestore(_overlayCanvas))
            {
                _overlayCanvas.ClipRect(band, SKClipOperation.Intersect, false);
                _overlayCanvas.DrawCircle(600, 160, outerRingRadius, PaintOuterRing);
                _overlayCanvas.DrawCircle(600, 160, xpRingRadius, PaintXpArc);
            }

            _overlayCanvas.DrawCircle(600, 160, innerCircleRadius, PaintInnerCircle);
            _overlayCanvas.DrawCircle(600, 160, heartRadius, PaintHeart);

            // The cutout radius is 155 + 15 + 20 = 190, which leaves a 20 px gap between the XP
            // ring and the grey bands.
            float cutoutRadius = xpRingRadius + PaintXpArc.StrokeWidth / 2 + 20;
            float cornerRadius = 36;
            var frame = SKRect.Create(0, 28, OVERLAY_WIDTH, 270);
            float topBandHeight = 66;
            float bottomBandHeight = 48;
            float topBandTop = 26;
            // The top band covers y 26–92 and the bottom band y 250–298; both are trimmed to the
            // rounded frame from y 28 to 298.
            float bottomBandTop = topBandTop + 224;

            using (var clipPath = new SKPath())
            using (new SKAutoCanvasRestore(_overlayCanvas))
            {
                clipPath.AddRoundRect(frame, cornerRadius, cornerRadius, SKPathDirection.Clockwise);
                _overlayCanvas.ClipPath(clipPath, SKClipOperation.Intersect, true);
                clipPath.Reset();
                clipPath.AddCircle(600, 160, cutoutRadius, SKPathDirection.Clockwise);
                _overlayCanvas.ClipPath(clipPath, SKClipOperation.Difference, true);
                _overlayCanvas.DrawRect(0, topBandTop, OVERLAY_WIDTH, topBandHeight, PaintBandTop);
                _overlayCanvas.DrawRect(0, bottomBandTop, OVERLAY_WIDTH, bottomBandHeight, PaintBandBottom);
            }

            float dotsY = 62;
            _overlayCanvas.DrawCircle(390, dotsY, 8, PaintWhite);
            _overlayCanvas.DrawCircle(408, dotsY, 4, PaintWhite);
            _overlayCanvas.DrawCircle(788, dotsY, 4, PaintWhite);
            _overlayCanvas.DrawCircle(806, dotsY, 8, PaintWhite);

            // The clock uses the local time and current culture's short time format. It is
            // right-aligned 12 px from the right edge, with its top at y = 58.
            var now = DateTime.Now.ToShortTimeString();
            SKRect nowBounds = new SKRect();
            PaintSegmentStat.MeasureText(now, ref nowBounds);
            float nowLocation = OVERLAY_WIDTH - 12 - nowBounds.Width;
            _overlayCanvas.DrawText(now, nowLocation, 0 + 58 + nowBounds.Height, PaintSegmentStat);
        }
    }
}
