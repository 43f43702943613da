/*
 * Kinds of workout change: created, updated or deleted.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum WorkoutChangeType
    {
        Created,
        Updated,
        Deleted
    }
}
