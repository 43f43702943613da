/*
 * Abstract base type giving derived actions a settable Source string.
 */
namespace BELRORIA.Fit.Core.Models
{
    public abstract class ActionBase
    {
        public string Source { get; set; }
    }
}
