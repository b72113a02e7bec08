// Stand-in for the PC/SC wrapper library (pcsc-sharp): the error a failed PC/SC call throws.
using System;

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public SCardError SCardError { get; }

        public PCSCException(SCardError error) : base(error.ToString())
        {
            SCardError = error;
        }
    }
}
