/*
 * Declares a public exception type with only a parameterless constructor.
 */
using System;

namespace BELRORIA.Fit.Unity.Exceptions
{
    public class BELRORIAServicesAlreadyActiveException : Exception
    {
        public BELRORIAServicesAlreadyActiveException() { }
    }
}
