/*
 * Exception that carries a numeric API error code alongside its message; ACTIVATION_NOT_FOUND
 * holds code 1000.
 */
using System;

namespace Paprika.Misc
{
    class ApiException : Exception
    {
        public Int32 Code
        {
            get;
            private set;
        }

        public static Int32 ACTIVATION_NOT_FOUND = 1000;

        public ApiException(String message, Int32 code) : base(message)
        {
            Code = code;
        }
    }
}
