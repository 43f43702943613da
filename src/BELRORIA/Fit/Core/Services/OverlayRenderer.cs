/*
 * Renders a 600×155 status overlay into a SkiaSharp bitmap. The overlay has a header strip with a
 * title and clock, then either notification content or workout statistics with a calorie progress
 * ring. RenderOverlay owns the flow: it lazily creates one bitmap and wraps it in a fresh canvas
 * stored in _overlayGraphics, and DrawOverlay and each drawing helper paint through that field.
 * The helpers therefore only work while RenderOverlay's canvas is live. The bitmap, the canvas
 * field and the reused SKPath are per-instance state, so each call overwrites the pixels of the
 * bitmap returned last time, and calls on one instance must not overlap. Fonts and icons come from
 * embedded assembly resources.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    [ComVisible(true)]
    public class OverlayRenderer : IOverlayRenderer
    {
        private const float RENDER_RES_FACTOR = 1f;

        /// <summary>
        /// Multiplies every text size below; at 1 the sizes are used as written (18, 16, 22, 14).
        /// </summary>
        private const float FONT_SCALE_FACTOR = 1f;

        /// <summary>
        /// Shared by all text paints and loaded once, when the class is first used, from the
        /// embedded font resource.
        /// </summary>
        private static readonly SKTypeface _font = LoadTypefaceFromResource(Assembly.GetExecutingAssembly(), "BELRORIA.Fit.Core.Resources.Fonts.montserrat_semibold.ttf");
        /// <summary>
        /// Hex strings are AARRGGBB, so these fills are partly transparent over the cleared
        /// background.
        /// </summary>
        private static readonly SKPaint DefaultHeaderPaint = new SKPaint { Color = SKColor.Parse("AA112c47") };
        private static readonly SKPaint DefaultBackPaint = new SKPaint { Color = SKColor.Parse("90060f18") };
        /// <summary>
        /// Header title paint with hinting, LCD and subpixel rendering turned off; its TextSize
        /// also drives the title's vertical placement in DrawHeader.
        /// </summary>
        private static readonly SKPaint DefaultHeaderTextPaint = new SKPaint
        {
            Color = SKColors.White,
            Typeface = _font,
            IsAntialias = true,
            TextSize = 18 * FONT_SCALE_FACTOR,
            DeviceKerningEnabled = false,
            FilterQuality = SKFilterQuality.High,
            IsAutohinted = false,
            IsLinearText = true,
            LcdRenderText = false,
            HintingLevel = SKPaintHinting.NoHinting,
            SubpixelText = false
        };

        private static readonly SKPaint DefaultBodyTextPaint = new SKPaint
        {
            Color = SKColors.White,
            Typeface = _font,
            IsAntialias = true,
            TextSize = 16 * FONT_SCALE_FACTOR,
        };

        private static readonly SKPaint DefaultBodyLargeTextPaint = new SKPaint
        {
            Color = SKColors.White,
            Typeface = _font,
            IsAntialias = true,
            TextSize = 22 * FONT_SCALE_FACTOR,
        };
        /// <summary>
        /// Same size as DefaultBodyLargeTextPaint but kept separate; its TextSize positions the
        /// heart-rate and squat counts against their icons.
        /// </summary>
        private static readonly SKPaint HRMFontPaint = new SKPaint
        {
            Color = SKColors.White,
            Typeface = _font,
            IsAntialias = true,
            TextSize = 22 * FONT_SCALE_FACTOR,
        };

        private static readonly SKPaint DefaultLabelTextPaint = new SKPaint
        {
            Color = SKColors.White,
            Typeface = _font,
            IsAntialias = true,
            TextSize = 14 * FONT_SCALE_FACTOR,
        };

        private static readonly SKPaint DefaultTimeTextPaint = new SKPaint
        {
            Color = SKColors.White,
            Typeface = _font,
            IsAntialias = true,
            TextSize = 16 * FONT_SCALE_FACTOR,
        };
        /// <summary>
        /// Fill behind the clock; it paints a rounded rectangle, so only its color matters.
        /// </summary>
        private static readonly SKPaint DefaultTimeBackPaint = new SKPaint
        {
            Color = SKColor.Parse("44000000"),
            Typeface = _font,
            IsAntialias = true,
            TextSize = 14 * FONT_SCALE_FACTOR,
        };
        /// <summary>
        /// Fixed canvas size in pixels; RenderOverlay truncates both to int for the bitmap, and the
        /// header, clock and heart-rate positions are measured from OVERLAY_WIDTH.
        /// </summary>
        public const float OVERLAY_WIDTH = 600;
        public const float OVERLAY_HEIGHT = 155;
        private const float INFO_INDENTATION = 32f;
        private const float HEADER_HEIGHT = 35f;
        /// <summary>
        /// Cleared into the whole bitmap at the start of each draw, so nothing from the previous
        /// frame survives.
        /// </summary>
        private SKColor DefaultBackColor = SKColor.Parse("B2000000");
        private SKColor defaultColor = SKColor.Parse("55000000");

        /// <summary>
        /// Ring colors by calorie tier, keyed 0–4; DrawChart looks up both the completed and the
        /// current tier, so its indices must stay in this range. Level 0 has partial alpha, the
        /// rest are opaque.
        /// </summary>
        private Dictionary<int, SKColor> levels = new Dictionary<int, SKColor>
        {
            { 0, SKColor.Parse("55000000") },
            { 1, SKColor.Parse("FF18B244") },
            { 2, SKColor.Parse("FF218EEB") },
            { 3, SKColor.Parse("FF981ED7") },
            { 4, SKColor.Parse("FFF78C41") },
        };

        private static readonly SKPaint AAPaint = new SKPaint
        {
            IsAntialias = true,
            FilterQuality = SKFilterQuality.High
        };

        private SKBitmap _belroriaLogo, _hrmLogo, _squatLogo;

        /// <summary>
        /// Drawn under the progress band, offset by 2 px, to give a blurred drop shadow.
        /// </summary>
        private static readonly SKPaint ShadowPaint = new SKPaint
        {
            Color = SKColor.Parse("55000000"),
            ImageFilter = SKImageFilter.CreateBlur(2f, 2f)
        };

        /// <summary>
        /// Reused by DrawChart on every frame and reset before each new shape.
        /// </summary>
        private SKPath path = new SKPath();

        /// <summary>
        /// Icons are decoded once per instance from embedded PNGs; the body drawing scales them
        /// into fixed rectangles or by their pixel size.
        /// </summary>
        public OverlayRenderer()
        {
            _belroriaLogo = LoadImageFromResource("BELRORIA.Fit.Core.Resources.Images.yurlogo.png");
            _hrmLogo = LoadImageFromResource("BELRORIA.Fit.Core.Resources.Images.heartrate.png");
            _squatLogo = LoadImageFromResource("BELRORIA.Fit.Core.Resources.Images.squat.png");
        }

        private static SKTypeface LoadTypefaceFromResource(Assembly assembly, string resourcePath)
        {
            var stream = GetResourceStream(assembly, resourcePath);
            var typeface = SKTypeface.FromStream(stream);
            return typeface;
        }

        private static Stream GetResourceStream(Assembly assembly, string resourcePath)
        {
            // GetManifestResourceStream returns null when the name matches no embedded resource,
            // and that result goes straight to the decode calls.
            var resourceStream = assembly.GetManifestResourceStream(resourcePath);
            return resourceStream;
        }

        private static SKBitmap LoadImageFromResource(string resourcePath)
        {
            var bitmap = SKBitmap.Decode(GetResourceStream(Assembly.GetExecutingAssembly(), resourcePath));
            return bitmap;
        }

        private SKBitmap _overlayBitmap;
        private SKCanvas _overlayGraphics;

        public event EventHandler OverlayResourcesUpdated;

        /// <summary>
        /// Explicit interface member so consumers of IOverlayRenderer receive the SKBitmap as
        /// object.
        /// </summary>
        object IOverlayRenderer.RenderOverlay(OverlayStatusUpdate statusUpdate, OverlayNotification notification) => RenderOverlay(statusUpdate, notification);

        public SKBitmap RenderOverlay(OverlayStatusUpdate statusUpdate, OverlayNotification notification = null)
        {
            // Created once and reused for every render, so the same instance is returned each
            // time.
            if (_overlayBitmap == null)
            {
                _overlayBitmap = new SKBitmap((int)OVERLAY_WIDTH, (int)OVERLAY_HEIGHT, false);
            }
            // A new canvas wraps the bitmap on each call and is disposed when the block exits,
            // after the return value is taken; the bitmap itself stays with this renderer.
            using (_overlayGraphics = new SKCanvas(_overlayBitmap))
            {
                DrawOverlay(statusUpdate, notification);
                return _overlayBitmap;
            }
        }

        private void DrawOverlay(OverlayStatusUpdate stats, OverlayNotification notification)
        {
            _overlayGraphics.Clear(DefaultBackColor);

            // Type is tested as bit flags. The Header bit selects the notification's own header
            // text and parsed color; otherwise the default strip shows the game name. The
            // temporary paint is disposed right after drawing.
            if (notification != null && (notification.Type & NotificationType.Header) > 0)
            {
                using (var paint = new SKPaint { Color = SKColor.Parse(notification.HeaderColor) })
                {
                    DrawHeader(paint, notification.HeaderText);
                }
            }
            else
            {
                DrawHeader(DefaultHeaderPaint, $"Playing {stats.GameName}");
            }

            // With the Body bit set, the notification replaces the whole stats body and the chart;
            // without it, stats and the progress ring are drawn.
            if (notification != null && (notification.Type & NotificationType.Body) > 0)
            {
                if (notification.BodyType == NotificationBodyType.Html)
                {
                    DrawNotificationHtmlBody(notification.Body);
                }
                else
                {
                    DrawNotificationTextBody(notification.Body);
                }
            }
            else
            {
                DrawBelroriaBody(stats);
                DrawChart(stats);
            }
        }

        private void DrawHeader(SKPaint headerPaint, string headerText)
        {
            var date = DateTime.Now;
            string timeText = date.ToShortTimeString();
            var headerRect = new SKRect(0, 0, OVERLAY_WIDTH, HEADER_HEIGHT);
            _overlayGraphics.DrawRect(headerRect, headerPaint);
            // Title starts at x=112, right of the logo; its baseline is TextSize plus a third of
            // the spare height: 18 + (35−18)/3 ≈ 23.7.
            _overlayGraphics.DrawText(headerText, 112f, DefaultHeaderTextPaint.TextSize + (HEADER_HEIGHT - DefaultHeaderTextPaint.TextSize) / 3f, DefaultHeaderTextPaint);

            float timeTextWidth = DefaultTimeTextPaint.MeasureText(timeText);
            // The clock backdrop hugs the right edge and starts 8 px left of the measured text
            // width (truncated to int). It begins at y=−3, so its top rounded corners fall outside
            // the canvas; its bottom is 16+3=19.
            using (var timeBackRoundRect = new SKRoundRect(new SKRect(OVERLAY_WIDTH - (int)(timeTextWidth + 8f), -3f, OVERLAY_WIDTH, (int)DefaultTimeTextPaint.TextSize + 3f), 3f, 3f))
            {
                _overlayGraphics.DrawRoundRect(timeBackRoundRect, DefaultTimeBackPaint);
            }
            // Text sits 3 px from the right edge, leaving about 5 px of backdrop on its left, with
            // baseline 14.
            _overlayGraphics.DrawText(timeText, OVERLAY_WIDTH - (timeTextWidth + 3f), DefaultTimeTextPaint.TextSize - 2, DefaultTimeTextPaint);
        }

        private void DrawBelroriaBody(OverlayStatusUpdate stats)
        {
            // Logo is drawn from (1,1) at one seventh of its pixel size, using integer division.
            _overlayGraphics.DrawBitmap(_belroriaLogo, new SKRect(1f, 1f, (_belroriaLogo.Width / 7) * 1f, (_belroriaLogo.Height / 7) * 1f), AAPaint);

            const float headerOffset = 20f;
            float rightColumnX = 355f;
            float labelOffset = 45f;
            // Row baselines add the large text size (22): heading at 40+22=62, first value row at
            // 45+22+22=89, second row 27 px lower at 116.
            float labelHeaderOffset = labelOffset - 5f;
            float labelRowOffset = 22f;
            float rowOffset = 27f;
            float iconOffset = 29f;
            float labelTextLabelGap = 3.96f;

            // The left Current Activity column appears only while a workout runs; the Today
            // column, heart rate and squat count are drawn either way.
            if (stats.IsWorkoutInProgress)
            {
                var calorieText = $"{stats.CurrentCalories:0.00}";
                _overlayGraphics.DrawText("Current Activity",
                    headerOffset,
                    labelHeaderOffset + DefaultBodyLargeTextPaint.TextSize,
                    DefaultBodyLargeTextPaint);

                // Calories label
                _overlayGraphics.DrawText(calorieText,
                    INFO_INDENTATION,
                    labelOffset + labelRowOffset + DefaultBodyLargeTextPaint.TextSize,
                    DefaultBodyLargeTextPaint);

                // The unit word is placed after the value's width as measured with the large
                // paint, plus a small gap, but it is drawn in the smaller body paint.
                _overlayGraphics.DrawText("cals",
                    INFO_INDENTATION + DefaultBodyLargeTextPaint.MeasureText(calorieText) + labelTextLabelGap,
                    labelOffset + labelRowOffset + DefaultBodyLargeTextPaint.TextSize,
                    DefaultBodyTextPaint);

                // Played Time label
                var playedTimeText = $"{TimeSpan.FromSeconds(stats.SecondsInWorkout).Hours}:{TimeSpan.FromSeconds(stats.SecondsInWorkout).Minutes.ToString("00")}:{TimeSpan.FromSeconds(stats.SecondsInWorkout).Seconds.ToString("00")}";

                
                // The time string uses TimeSpan.Hours (0–23), so whole days drop out: 3725 s
                // renders 1:02:05, 90000 s renders 1:00:00.
                _overlayGraphics.DrawText(playedTimeText,
                    INFO_INDENTATION,
                    labelOffset + labelRowOffset + rowOffset + DefaultBodyLargeTextPaint.TextSize,
                    DefaultBodyLargeTextPaint);

                _overlayGraphics.DrawText("played",
                    INFO_INDENTATION + DefaultBodyLargeTextPaint.MeasureText(playedTimeText) + labelTextLabelGap,
                    labelOffset + labelRowOffset + rowOffset + DefaultBodyLargeTextPaint.TextSize,
                    DefaultBodyTextPaint);
            }

            // Today Heading

            var todayCalories = $"{Math.Floor(stats.TodayCalories)}";
            // Today values are floored to whole calories (523.8 shows 523) and sit in a right
            // column starting at x=355.
            _overlayGraphics.DrawText("Today",
                rightColumnX,
                labelHeaderOffset + DefaultBodyLargeTextPaint.TextSize,
                DefaultBodyLargeTextPaint);

            // Today Calories Label
            _overlayGraphics.DrawText(todayCalories,
                rightColumnX + INFO_INDENTATION,
                labelOffset + labelRowOffset + DefaultBodyLargeTextPaint.TextSize,
                DefaultBodyLargeTextPaint);

            _overlayGraphics.DrawText("cals",
                rightColumnX + INFO_INDENTATION + DefaultBodyLargeTextPaint.MeasureText(todayCalories) + labelTextLabelGap,
                labelOffset + labelRowOffset + DefaultBodyLargeTextPaint.TextSize,
                DefaultBodyTextPaint);

            // Played Time Today Title
            string todayPlayedTimeText = $"{TimeSpan.FromSeconds(stats.SecondsToday).Hours}:{TimeSpan.FromSeconds(stats.SecondsToday).Minutes.ToString("00")}:{TimeSpan.FromSeconds(stats.SecondsToday).Seconds.ToString("00")}"; ;
            // Same H:MM:SS form as the workout time, with the same day wrap.
            _overlayGraphics.DrawText(todayPlayedTimeText,
                rightColumnX + INFO_INDENTATION,
                labelOffset + labelRowOffset + rowOffset + DefaultBodyLargeTextPaint.TextSize,
                DefaultBodyLargeTextPaint);

            _overlayGraphics.DrawText("played",
                rightColumnX + INFO_INDENTATION + DefaultBodyLargeTextPaint.MeasureText(todayPlayedTimeText) + labelTextLabelGap,
                labelOffset + labelRowOffset + rowOffset + DefaultBodyLargeTextPaint.TextSize,
                DefaultBodyTextPaint);


            // Heart rate field
            if (stats.HeartRate != null)
            {
                float hrmWidth = 25;
                float hrmHeight = 25;

                // The heart-rate block is anchored to the right edge with room for three large
                // digits: x = 600 − (22·3 + 25) = 509, y = 40.
                float hrmX = OVERLAY_WIDTH - (HRMFontPaint.TextSize * 3f + hrmWidth);
                float hrmY = labelHeaderOffset;

                _overlayGraphics.DrawBitmap(_hrmLogo, SKRect.Create(hrmX, hrmY, hrmWidth, hrmHeight), AAPaint);

                // The value starts 6 px after the icon, and its baseline centres the 22 px text in
                // the 25 px icon: 40 + 22 − 1.5 = 60.5. N0 adds group separators and no decimals.
                _overlayGraphics.DrawText(stats.HeartRate.Value.ToString("N0"), hrmWidth + hrmX + 6f, hrmY + HRMFontPaint.TextSize - ((hrmWidth - HRMFontPaint.TextSize) / 2f), HRMFontPaint);
            }

            // squat field

            float squatWidth = 17;
            float squatHeight = 25;

            float squatX = INFO_INDENTATION;
            // The squat row sits below both text rows: y = 45 + 29 + 27 + 22 = 123, so the 25 px
            // icon ends at 148, inside the 155 px height.
            float squatY = labelOffset + iconOffset + rowOffset + labelRowOffset;

            _overlayGraphics.DrawBitmap(_squatLogo, SKRect.Create(squatX, squatY, squatWidth, squatHeight), AAPaint);

            // Reuses the heart-rate font and centering: text at x = 17 + 32 + 6 = 55, baseline 123
            // + 22 − 1.5 = 143.5.
            _overlayGraphics.DrawText(stats.SquatCount.ToString("N0"), squatWidth + squatX + 6f, squatY + HRMFontPaint.TextSize - ((squatHeight - HRMFontPaint.TextSize) / 2f), HRMFontPaint);

            DrawRateInfo(stats);
        }

        public void DrawRateInfo(OverlayStatusUpdate stats)
        {
        }

        #region chart drawing

        public void DrawChart(OverlayStatusUpdate stats)
        {
            SKPoint center = new SKPoint(100, 100);
            float strokeWidth = 15;
            float drawWidth = 43;
            float outlineWidth = drawWidth + strokeWidth;
            // Ring geometry: inner radius 43, outer radius 58, thickness 15. The base center
            // (100,100) is shifted by deltaX = 300 − 116 − 7.5 = 176.5 and deltaY = −5, putting
            // the ring center at (276.5, 95).
            float deltaX = 300 - (outlineWidth * 2f) - strokeWidth / 2;
            float deltaY = -5f;

            SKRect outlineRect = SKRect.Create(
                deltaX + center.X - outlineWidth,
                deltaY + center.Y - outlineWidth,
                2 * outlineWidth,
                2 * outlineWidth);
            SKRect drawRect = SKRect.Create(
                deltaX + center.X - drawWidth,
                deltaY + center.Y - drawWidth,
                2 * drawWidth,
                2 * drawWidth);

            // Tiers are 250 calories wide: colorIndex is the current tier and oldIndex the
            // completed one, both capped at 4. For example, 600 cal gives floor(2.4)+1 = 3 and 2,
            // so the base ring shows level 2 and the band level 3. The lookups need TodayCalories
            // ≥ 0 to keep oldIndex at 0 or above.
            var colorIndex = (int)Math.Floor(stats.TodayCalories / 250) + 1;
            var oldIndex = colorIndex - 1;

            if (colorIndex > 4)
                colorIndex = 4;
            if (oldIndex > 4)
                oldIndex = 4;

            var extraLeft = 0f;

            // Above 1000 calories extraLeft becomes 1, since any value over 1000 minus 4 exceeds
            // 1; this forces rate to 1 after the cap.
            if (stats.TodayCalories > 1000)
            {
                extraLeft = stats.TodayCalories - 4;
                if (extraLeft > 1) extraLeft = 1;
            }

            // rate is progress through the current 250-cal tier: 600 cal gives 100/250 = 0.4. From
            // 1250 it is 1; at exactly 1000 the remainder is 0 and extraLeft stays 0, so rate is
            // 0.
            var rate = (float)(stats.TodayCalories >= 1250 ? 1 : stats.TodayCalories % 250 / 250);

            rate = rate + extraLeft;
            if (rate > 1) rate = 1;

            var oldColor = levels[oldIndex];
            var newColor = levels[colorIndex];

            // Base ring: the outer circle clockwise and the inner circle in reverse form an
            // annulus, because the default winding fill leaves the center of opposite-direction
            // contours empty.
            path.Reset();
            path.AddArc(outlineRect, 0, 359.9f);
            path.AddArc(drawRect, 359.9f, -360);
            path.Close();

            using (var paint = new SKPaint()
            {
                Color = oldColor,
                IsAntialias = true,
                StrokeWidth = strokeWidth,
                Style = SKPaintStyle.Fill
            })
            using (var paint2 = new SKPaint()
            {
                Color = newColor,
                IsAntialias = true,
                StrokeWidth = 1,
                Style = SKPaintStyle.Fill
            })
            {
                _overlayGraphics.DrawPath(path, paint);

                var sweepAngle = 360f * rate;

                path.Reset();
                // With no progress the band is skipped, leaving only the base ring and the
                // percentage.
                if (sweepAngle != 0)
                {
                    // This arc is built only to read its first point, p1, which marks the end of
                    // the progress on the inner circle at angle −90+sweep.
                    path.AddArc(drawRect, -90 + sweepAngle, -sweepAngle);
                    var p1 = path.Points[0];
                    path.Reset();
                    // Outline of a rounded progress band: start at 12 o'clock on the inner edge, a
                    // 15 px semicircle to the outer edge, the outer arc clockwise by sweepAngle, a
                    // semicircular end cap, then the inner arc back to the start.
                    path.MoveTo(deltaX + center.X, deltaY + center.Y - drawWidth);                   
                    path.ArcTo(
                        SKRect.Create(deltaX + center.X - (strokeWidth / 2f), deltaY + center.Y - outlineWidth, strokeWidth, strokeWidth),
                        90,
                        -180,
                        false);
                    path.ArcTo(
                        outlineRect,
                        -90,
                        sweepAngle,
                        false);
                    // The end cap's center is the midpoint between the outer arc's end and p1, and
                    // its 15 px box matches the ring thickness, so the cap spans from outer to
                    // inner edge.
                    var offsetX = p1.X - path.LastPoint.X;
                    var offsetY = p1.Y - path.LastPoint.Y;
                    var centerX = (path.LastPoint.X + offsetX / 2);
                    var centerY = (path.LastPoint.Y + offsetY / 2);
                    var rect = new SKRect(centerX - (strokeWidth / 2), centerY - (strokeWidth / 2), centerX + (strokeWidth / 2), centerY + (strokeWidth / 2));
                    path.ArcTo(rect, -90 + sweepAngle, 180, false);
                    path.ArcTo(
                        drawRect,
                        -90 + sweepAngle,
                        -sweepAngle,
                        false);

                    path.Close();
                    // A translated copy is blurred and drawn first so the shadow sits beneath the
                    // band.
                    using (SKPath path2 = new SKPath(path))
                    {
                        path2.Transform(SKMatrix.MakeTranslation(2, 2));
                        _overlayGraphics.DrawPath(path2, ShadowPaint); // drop shadow
                    }

                    _overlayGraphics.DrawPath(path, paint2);
                }
            }

            float percent = 100 * rate;
            // Format "0." rounds to a whole number: rate 0.4 shows 40%.
            var percentText = $"{percent.ToString("0.")}%";

            float middle = DefaultBodyLargeTextPaint.MeasureText(percentText);

            // Text is centred on the ring's x (276.5, plus 1) by half its measured width; its
            // baseline uses the unshifted center.Y, 100 + 22/5 = 104.4.
            _overlayGraphics.DrawText(percentText, 1f + center.X + deltaX - middle / 2, center.Y + DefaultBodyLargeTextPaint.TextSize / 5, DefaultBodyLargeTextPaint);
        }
        #endregion

        private void DrawNotificationTextBody(string text)
        {
        }


        private void DrawNotificationHtmlBody(string html)
        {
        }
    }
}
