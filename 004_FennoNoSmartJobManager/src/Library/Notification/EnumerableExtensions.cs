/*
 * Turns a sequence into an array of its non-null items, retrying a few times and logging each
 * failure instead of letting the exception escape.
 */
using System;
using System.Linq;
using log4net;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public static class EnumerableExtensions
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(EnumerableExtensions));

        private const int ConversionAttemptsCount = 3;

        /// <summary>
        /// Each attempt enumerates the source again; after three failed attempts the caller gets
        /// null rather than an empty array.
        /// </summary>
        public static T[] TryConvertToArray<T>(this System.Collections.Generic.IEnumerable<T> enumerable)
        {
            int i;
            for (i = 0; i < ConversionAttemptsCount; ++i)
            {
                try
                {
                    return enumerable.Where(x => x != null).ToArray();
                }
                catch (Exception ex)
                {
                    log.Error("Conversion to array failed.", ex);
                }
            }
            return null;
        }
    }
}
