/*
 * Exception thrown during command parsing when a packet breaks a rule, such as a header shorter
 * than 4 bytes or a P1 that is not allowed.
 */
using System;

namespace Tacho.CardReader.Apdu.Exceptions
{
    public class InvalidApduCommandException : Exception
    {
        public InvalidApduCommandException(string message) : base(message) { }
        public InvalidApduCommandException(string message, Exception innerException) : base(message, innerException) { }
    }
}
