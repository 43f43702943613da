/*
 * Update action kinds; Install is the only one.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum UpdateActionType
    {
        Install
    }
}
