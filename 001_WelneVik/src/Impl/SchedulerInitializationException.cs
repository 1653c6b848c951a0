using System;

namespace WelneVik.Impl
{
    /// <summary>
    /// Thrown when the inbox check scheduler cannot be set up; the inner exception tells why.
    /// </summary>
    public class SchedulerInitializationException : Exception
    {
        public SchedulerInitializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
