/*
 * Copies an exception's message and stack trace into a loggable object, following InnerException
 * recursively so each nested exception becomes the Exception property of its wrapper; the
 * innermost has null there.
 */
namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models
    internal class AspNetCoreException
    {
        public AspNetCoreException(Exception exception) 
        {
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            
            if (exception.InnerException != null)            
                Exception = new AspNetCoreException(exception.InnerException);
        }    

        public string Message { get; set; }
        public string StackTrace { get; set; }
        public AspNetCoreException Exception { get; set; }
    }
    #endregion
}
