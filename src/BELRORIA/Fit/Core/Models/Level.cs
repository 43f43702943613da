/*
 * Defines a level record (name, level number, required XP, hex color) and a fixed table of 61
 * levels numbered 0 to 60. In that table each entry's array index equals its level number, and
 * required XP never decreases from one entry to the next.
 */
using BELRORIA.Fit.Core.Interfaces;

namespace BELRORIA.Fit.Core.Models
{
    public class Level : ILevel
    {
        /// <summary>
        /// Arguments map in order to name, level, required_xp and colorHex; hexColor is stored
        /// unchanged, including any leading '#'.
        /// </summary>
        public Level(string name, int level, int required_xp, string hexColor)
        {
            this.name = name;
            this.level = level;
            this.required_xp = required_xp;
            this.colorHex = hexColor;
        }

        public string name { get; set; }
        public int level { get; set; }
        public int required_xp { get; set; }
        public string colorHex { get; set; }

        /// <summary>
        /// Only the array reference is readonly: the Level objects have public setters, so changing
        /// one alters the table for every user of Stub. Levels 0 and 1 both require 0 XP, and every
        /// name is empty. Steps grow gradually, from 225 (1→2) and 272 (2→3) up to 2200 (58→59),
        /// then jump by 10000 for 59→60. For example, 500 XP lies between level 3 (497) and level 4
        /// (848). Colors shade gradually within runs 1–20, 21–40 and 41–59, and BioData.Stub uses
        /// level 1's color without the '#'.
        /// </summary>
        public static readonly Level[] Stub =
                new Level[] {
                    new Level( "", 0, 0, "#ffffff" ),
                    new Level( "", 1, 0, "#e2efd9" ),
                    new Level( "", 2, 225, "#d8ecd1" ),
                    new Level( "", 3, 497, "#cee9ca" ),
                    new Level( "", 4, 848, "#c5e6c3" ),
                    new Level( "", 5, 1269, "#bbe4bc" ),
                    new Level( "", 6, 1752, "#b2e1b5" ),
                    new Level( "", 7, 2293, "#a8deae" ),
                    new Level( "", 8, 2888, "#9fdba7" ),
                    new Level( "", 9, 3535, "#95d9a0" ),
                    new Level( "", 10, 4230, "#8cd699" ),
                    new Level( "", 11, 4973, "#82d392" ),
                    new Level( "", 12, 5760, "#78d08b" ),
                    new Level( "", 13, 6591, "#6fce84" ),
                    new Level( "", 14, 7464, "#65cb7d" ),
                    new Level( "", 15, 8379, "#5cc876" ),
                    new Level( "", 16, 9333, "#52c56f" ),
                    new Level( "", 17, 10325, "#49c368" ),
                    new Level( "", 18, 11356, "#3fc061" ),
                    new Level( "", 19, 12424, "#36bd5a" ),
                    new Level( "", 20, 13528, "#2cba53" ),
                    new Level( "", 21, 14668, "#bdd6ff" ),
                    new Level( "", 22, 15842, "#b6d2fd" ),
                    new Level( "", 23, 17051, "#afcffc" ),
                    new Level( "", 24, 18294, "#a8ccfa" ),
                    new Level( "", 25, 19569, "#a1c8f9" ),
                    new Level( "", 26, 20878, "#9bc5f8" ),
                    new Level( "", 27, 22218, "#94c2f6" ),
                    new Level( "", 28, 23590, "#8dbef5" ),
                    new Level( "", 29, 24993, "#86bbf3" ),
                    new Level( "", 30, 26427, "#7fb8f2" ),
                    new Level( "", 31, 27892, "#78b5f1" ),
                    new Level( "", 32, 29386, "#72b1ef" ),
                    new Level( "", 33, 30910, "#6baeee" ),
                    new Level( "", 34, 32463, "#64abec" ),
                    new Level( "", 35, 34045, "#5da7eb" ),
                    new Level( "", 36, 35656, "#57a4ea" ),
                    new Level( "", 37, 37295, "#50a1e8" ),
                    new Level( "", 38, 38962, "#499de7" ),
                    new Level( "", 39, 40657, "#429ae5" ),
                    new Level( "", 40, 42379, "#3b97e4" ),
                    new Level( "", 41, 44128, "#dcb4f2" ),
                    new Level( "", 42, 45904, "#d8adf0" ),
                    new Level( "", 43, 47707, "#d4a5ee" ),
                    new Level( "", 44, 49536, "#d09eeb" ),
                    new Level( "", 45, 51392, "#cc96e9" ),
                    new Level( "", 46, 53273, "#c78fe6" ),
                    new Level( "", 47, 55180, "#c387e4" ),
                    new Level( "", 48, 57113, "#bf7fe2" ),
                    new Level( "", 49, 59071, "#bb78df" ),
                    new Level( "", 50, 61054, "#b770dd" ),
                    new Level( "", 51, 63062, "#b269da" ),
                    new Level( "", 52, 65094, "#ae61d8" ),
                    new Level( "", 53, 67151, "#aa5ad5" ),
                    new Level( "", 54, 69233, "#a652d3" ),
                    new Level( "", 55, 71339, "#a24ad1" ),
                    new Level( "", 56, 73469, "#9d43ce" ),
                    new Level( "", 57, 75622, "#993bcc" ),
                    new Level( "", 58, 77800, "#9534c9" ),
                    new Level( "", 59, 80000, "#912cc7" ),
                    new Level( "", 60, 90000, "#df803d" ),
                };
    }
}
