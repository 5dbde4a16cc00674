/*
 * Exception types of the LPR library. LprException is the base, so one catch also covers
 * LprPortException, which always carries an inner exception, and QueueException.
 */
using System;

namespace FennoNo.CSharp.Library.LPR.Shared
{
    public class LprException : Exception
    {
        public LprException(string message) : base(message) { }

        public LprException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class LprPortException : LprException
    {
        public LprPortException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class QueueException : LprException
    {
        public QueueException(string message) : base(message) { }
    }
}
