/*
 * Plain data holder for an error's code, message and array of error entries.
 */
namespace BELRORIA.Fit.Unity.Models
{
    public class GoogleError
    {
        public int code;
        public string message;
        public object[] errors;
    }
}
