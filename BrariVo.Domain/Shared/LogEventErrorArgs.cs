using System;

namespace BrariVo.Domain.Shared
{
    /// <summary>
    /// Carries an error that a service reports through its OnLogError event.
    /// </summary>
    public class LogEventErrorArgs : EventArgs
    {
        public string Message { get; }

        public Exception Exception { get; }

        public LogEventErrorArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        /// <param name="data">The item that was being handled; callers pass it, nothing reads it back.</param>
        public LogEventErrorArgs(string message, Exception exception, object data)
            : this(message, exception)
        {
        }
    }
}
