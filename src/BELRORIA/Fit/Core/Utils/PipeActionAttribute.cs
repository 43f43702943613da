/*
 * Attribute carrying one ActionType string, set by its constructor and publicly writable.
 */
using System;

namespace BELRORIA.Fit.Core.Utils
{
    public class PipeActionAttribute : Attribute
    {
        public string ActionType { get; set; }
        public PipeActionAttribute(string actionType)
        {
            ActionType = actionType;
        }
    }
}
