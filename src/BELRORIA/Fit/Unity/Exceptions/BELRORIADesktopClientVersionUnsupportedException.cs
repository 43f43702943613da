/*
 * Declares an exception type whose only constructor takes no arguments, so it carries no message.
 */
using System;
using BELRORIA.Fit.Unity.Interfaces;

namespace BELRORIA.Fit.Unity.Exceptions
{
    public class BELRORIADesktopClientVersionUnsupportedException : Exception
    {
        public BELRORIADesktopClientVersionUnsupportedException() {
        }
    }
}
