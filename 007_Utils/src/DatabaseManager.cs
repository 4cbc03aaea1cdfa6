using System;
using System.IO;

namespace Utils
{
    public static class DatabaseManager
    {
        /// <summary>
        /// Replaces the database file by copying the downloaded file to the destination path, overwriting if exists.
        /// </summary>
        /// <param name="downloadedFilePath">Path to downloaded DB file.</param>
        /// <param name="dbPath">Destination database file path.</param>
        public static void ReplaceDatabase(string downloadedFilePath, string dbPath)
        {
            // Failures are only written to the console and never rethrown, so a caller cannot tell
            // whether the swap happened.
            try
            {
                if (!File.Exists(downloadedFilePath))
                {
                    Console.WriteLine("Downloaded database file not found.");
                    return;
                }

                // Forces a full collection and runs pending finalizers before the copy, so that
                // SQLite handles left to the finalizer release their lock on dbPath.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                File.Copy(downloadedFilePath, dbPath, true);
                Console.WriteLine("Database replaced successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error replacing database: " + ex.Message);
            }
        }
    }
}
