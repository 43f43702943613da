using System;
using System.Collections.Generic;
using System.Linq;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Via an Overlay Notification, an update or notification preset can be triggered in the overlay.  A general update, or notification type files all work.
    /// </summary>
    public class OverlayNotification
    {
        public NotificationType Type { get; set; }
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Color of the notification as a 6 char hex code.
        /// Header elements are accent color if provided, body elements should have alpha 2x, and some background element should be 1/3 ALPHA.
        /// </summary>
        public string HeaderColor { get; set; }

        /// <summary>
        /// Text for Header
        /// </summary>
        public string HeaderText { get; set; }

        /// <summary>
        /// Body for notification
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Small footer right aligned, subtext.
        /// </summary>
        public string FooterText { get; set; }

        /// <summary>
        /// Body type of the notification.
        /// </summary>
        public NotificationBodyType BodyType { get; set; }

        /// <summary>
        /// Icon of the notification.
        /// </summary>
        public NotificationIconType IconType { get; set; }

        /// <summary>
        /// Gets the body text wrapped into lines of roughly the given width.
        /// </summary>
        public IEnumerable<string> GetWrappedBodyText(int charsPerLine)
        {
            // A null body gives a null sequence, not an empty one. A blank body is returned
            // unchanged as one line.
            if (Body == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(Body))
            {
                return new[] { Body };
            }
            // A word goes on the line where its end falls. With width 10, "aaaa bbbb cccc" counts
            // 4, then 9, then 14, giving "aaaa bbbb" and "cccc". charsPerLine must be above zero.
            int charCount = 0;
            // The result is deferred and shares charCount, so enumerate it once; a second pass
            // starts from the previous total.
            return Body
                .Replace("\n", "\n ")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .GroupBy(w =>
                {
                    var d = (charCount += w.Length) / charsPerLine;
                    if (w.Contains("\n"))
                    {
                        // A newline stays attached to the word before it. That word pads the count
                        // to the next multiple of the width, forcing the next word onto a new
                        // line.
                        charCount += charsPerLine - (charCount % charsPerLine);
                        return d;
                    }
                    charCount += 1; //account for whitespace gap after word
                    return d;
                })
                .Select(g => string.Join(" ", g).Replace("\n", ""));
        }
    }
}
