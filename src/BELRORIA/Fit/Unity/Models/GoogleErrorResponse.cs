/*
 * Wraps a single GoogleError under the field error, with no behaviour.
 */
namespace BELRORIA.Fit.Unity.Models
{
    public class GoogleErrorResponse
    {
        public GoogleError error;
    }
}
