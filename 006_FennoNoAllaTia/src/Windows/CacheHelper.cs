/*
 * Keeps a single cache file, Site.config, in the user's roaming application data folder. A
 * reader-writer lock lets reads run together while writes and deletion run alone.
 */
using System;
using System.IO;
using System.Threading;

namespace FennoNo.AllaTia.Windows
{
    public static class CacheHelper
    {
        static string cacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Site.config");
        static ReaderWriterLockSlim lockFileAccess = new ReaderWriterLockSlim();

        public static void SaveToCache(string value)
        {
            lockFileAccess.EnterWriteLock();
            try
            {
                File.WriteAllText(cacheFilePath, value);
            }
            finally
            {
                lockFileAccess.ExitWriteLock();
            }
        }

        public static string GetDataFromCache()
        {
            lockFileAccess.EnterReadLock();
            try
            {
                // ReadAllText throws when the file is absent. IsCached takes no lock, so the file
                // can still vanish between that check and this read.
                return File.ReadAllText(cacheFilePath);
            }
            finally
            {
                lockFileAccess.ExitReadLock();
            }
        }

        public static void ClearCache()
        {
            lockFileAccess.EnterWriteLock();
            try
            {
                // Deleting only when the file exists makes ClearCache a no-op on an empty cache.
                if (File.Exists(cacheFilePath))
                {
                    File.Delete(cacheFilePath);
                }
            }
            finally
            {
                lockFileAccess.ExitWriteLock();
            }
        }

        public static bool IsCached()
        {
            return File.Exists(cacheFilePath);
        }
    }
}
