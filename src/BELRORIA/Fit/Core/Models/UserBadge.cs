/*
 * Plain data holder for a badge's type ID, name, description, icon and image URLs, and earned
 * time, all kept as strings.
 */
namespace BELRORIA.Fit.Core.Models
{
    public class UserBadge
    {
        public string BadgeTypeId { get; set; }

        public string BadgeName { get; set; }

        public string BadgeDescription { get; set; }

        public string BadgeIconUrl { get; set; }

        public string BadgeImageUrl { get; set; }

        public string BadgeEarnedAt { get; set; }

    }
}
