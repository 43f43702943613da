/*
 * Generic API result: a public Documents list plus a success flag, Count and Total.
 */
using System.Collections.Generic;
namespace BELRORIA.Fit.Core.Models
{
    public class ApiResponse<T>
    {
        public List<T> Documents;
        public bool Success { get; set; }

        public int Count { get; set; }

        public int Total { get; set; }
    }
}
