/*
 * Wraps a lower-level exception, kept as InnerException, under a message.
 */
using System;

namespace Errors
{
    public class SysazoCustomException : Exception
    {
        public SysazoCustomException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
