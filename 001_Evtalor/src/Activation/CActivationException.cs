using System;

namespace Evtalor.Activation
{
    /// <summary>
    /// Its message is the user-facing text from the parser's error mapping, or the raw server error
    /// if there is no mapping.
    /// </summary>
    public class CActivationException : Exception
    {
        internal CActivationException(string error) : base(error)
        {
        }
    }
}
