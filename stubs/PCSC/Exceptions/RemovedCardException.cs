// Stand-in for the PCSC package (not served): the card has left the reader.
using System;

namespace PCSC.Exceptions
{
    public class RemovedCardException : Exception
    {
        public RemovedCardException(string message)
            : base(message)
        {
        }
    }
}
