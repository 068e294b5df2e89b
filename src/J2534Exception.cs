using System;

namespace ZendeRio
{
    /// <summary>
    /// A PassThru call that returned a status other than STATUS_NOERROR. Code is that status:
    /// 9 (ERR_TIMEOUT) reads as ECU silence, 8 and 26 as the adapter gone.
    /// </summary>
    public class J2534Exception : Exception
    {
        public readonly int Code;

        public J2534Exception(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
