/*
 * Thrown when the library is set up wrongly.
 */
using System;

namespace Moonlit
{
    public class MoonlitFaultException : Exception
    {
        public MoonlitFaultException(string message) : base(message)
        {
        }
    }
}
