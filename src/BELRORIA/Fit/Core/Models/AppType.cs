/*
 * App kinds; Game is the only value.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum AppType
    {
        Game
    }
}
