/*
 * Serializable copy of an exception's message and stack trace. It recurses into InnerException so
 * the whole chain nests under Exception, and the innermost copy has Exception null.
 */
using System;

namespace Melnoren.Apis.Logs.Models
{
    internal class AspNetCoreException
    {
        public AspNetCoreException(Exception exception)
        {
            this.Message = exception.Message;
            this.StackTrace = exception.StackTrace;
            if (exception.InnerException != null)
                this.Exception = new AspNetCoreException(exception.InnerException);
        }

        public string Message { get; set; }
        public string StackTrace { get; set; }
        public AspNetCoreException Exception { get; set; }
    }
}
