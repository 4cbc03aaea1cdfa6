/*
 * Utility methods for files and encoded data: hashing, downloading with retries and stall
 * detection, zip extraction, SQLite integrity checks, and conversions between data URIs, bytes,
 * MIME types and extensions. DownloadAndExtractDBFile chains DownloadFile, ExtractZip and a search
 * for a .db file in fixed folders under the app base directory. Each download attempt copies the
 * body through CopyStreamWithTimeout, and IsRetryableException decides whether a failed attempt is
 * tried again. MIME_TO_EXT backs MimeTypeToExtension, which both extension detectors use, while
 * ExtensionToMimeType is a separate switch, so the two mappings are not inverses: ".tiff" maps
 * back to application/octet-stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Net.Sockets;

namespace Utils
{
    public static class FileHelper
    {
        /// <summary>
        /// Keys compare case-insensitively, so "IMAGE/PNG" finds ".png"; several MIME types share
        /// one extension.
        /// </summary>
        public static readonly Dictionary<string, string> MIME_TO_EXT =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Common image types
                { "image/jpeg", ".jpg" },      // and .jpeg
                { "image/jpg",  ".jpg" },      // sometimes appears, so include it
                { "image/png",  ".png" },
                { "image/gif",  ".gif" },
                { "image/bmp",  ".bmp" },
                { "image/webp", ".webp" },
                { "image/tiff", ".tiff" },
                { "image/x-icon", ".ico" },    // also .ico might be 'image/vnd.microsoft.icon'
                { "image/vnd.microsoft.icon", ".ico" },
                { "image/heic", ".heic" },
                { "image/xiff", ".xiff" }
            };

        public static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }
        public static bool DirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        /// <summary>
        /// Computes the SHA1 hash of a file, returns empty string if file missing or locked.
        /// </summary>
        public static string GetFileSha1(string filePath)
        {
            if (!File.Exists(filePath)) { return string.Empty; }
            FileStream fs = null;
            SHA1CryptoServiceProvider crypto = null;
            try
            {
                // FileShare.ReadWrite lets the hash be computed while another process still has
                // the file open for writing.
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                crypto = new SHA1CryptoServiceProvider();
                // BitConverter produces "AB-CD-..."; removing dashes and lowercasing gives 40
                // lowercase hex characters.
                return BitConverter.ToString(crypto.ComputeHash(fs)).Replace("-", "").ToLower();
            }
            catch (IOException) { return string.Empty; }
            finally
            {
                crypto?.Dispose();
                fs?.Dispose();
            }
        }

        /// <summary>
        /// Downloads a file from the specified URL to a destination folder.
        /// </summary>
        public static string DownloadFile(string url, string destinationFolder)
        {
            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            bool isRemote = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            if (!isRemote)
            {
                string localSource = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(url).LocalPath
                    : url;

                if (!File.Exists(localSource))
                {
                    throw new FileNotFoundException("Local drug info DB source not found.", localSource);
                }

                // The copy keeps the source file name and overwrites an existing file of that
                // name.
                string localDestination = Path.Combine(destinationFolder, Path.GetFileName(localSource));
                File.Copy(localSource, localDestination, true);
                return localDestination;
            }

            const int maxAttempts = 3;
            // The name comes from the URL path only, so ".../files/db.zip?sig=x" saves as
            // "db.zip".
            string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            string destination = Path.Combine(destinationFolder, fileName);
            Exception lastError = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Removes any file left by an earlier run or attempt before writing again.
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }

                    using (HttpClient httpClient = new HttpClient())
                    {
                        // HttpClient's own timeout is disabled, so the wait for headers has no
                        // limit and the body is bounded only by the per-read stall check in
                        // CopyStreamWithTimeout.
                        httpClient.Timeout = Timeout.InfiniteTimeSpan;

                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // to disk rather than buffered in memory.
                        using (HttpResponseMessage response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            // A non-success status throws HttpRequestException, which
                            // IsRetryableException treats as retryable.
                            response.EnsureSuccessStatusCode();

                            using (Stream streamToReadFrom = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                            using (FileStream streamToWriteTo = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, false))
                            {
                                CopyStreamWithTimeout(streamToReadFrom, streamToWriteTo, 81920, 20);
                            }
                        }
                    }

                    return destination;
                }
                catch (Exception ex)
                {
                    lastError = ex;

                    try
                    {
                        // Deletes the partial file; any error while deleting is swallowed so that
                        // the original exception is the one kept.
                        if (File.Exists(destination))
                        {
                            File.Delete(destination);
                        }
                    }
                    catch
                    {
                    }

                    // Failures outside the retryable types stop at once; retryable ones run at
                    // most three attempts in total.
                    bool retryable = IsRetryableException(ex);
                    if (!retryable || attempt >= maxAttempts)
                    {
                        break;
                    }

                    // Linear backoff: 1 s after the first failure and 2 s after the second.
                    Thread.Sleep(attempt * 1000);
                }
            }

            // The last caught error is kept as the inner exception.
            throw new Exception($"Failed to download file after {maxAttempts} attempt(s).", lastError);
        }

        /// <summary>
        /// Extracts a ZIP file to a directory, overwriting if exists.
        /// </summary>
        public static void ExtractZip(string zipPath, string extractPath)
        {
            try
            {
                if (!File.Exists(zipPath))
                    throw new FileNotFoundException("ZIP file not found.", zipPath);

                // Deletes the old folder recursively, because ExtractToDirectory without an
                // overwrite flag throws when a target file already exists.
                if (Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);

                Directory.CreateDirectory(extractPath);
                ZipFile.ExtractToDirectory(zipPath, extractPath);
            }
            catch (Exception ex)
            {
                // Every failure, including the missing-file check above, surfaces as a plain
                // Exception that wraps the cause.
                throw new Exception("Failed to extract ZIP: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Validates SQLite database file integrity (returns true if valid).
        /// </summary>
        public static bool IsValidDatabaseFile(string filePath)
        {
            if (!File.Exists(filePath))
                return false;
            try
            {
                string connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // integrity_check returns a single row "ok" for a sound database,
                        // otherwise rows describing problems; ExecuteScalar reads only the first
                        // value. A file that is not SQLite throws and ends in false.
                        cmd.CommandText = "PRAGMA integrity_check;";
                        object result = cmd.ExecuteScalar();
                        return result != null && result.ToString().Equals("ok", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads a file, extracts it if needed, and returns the .db file path.
        /// </summary>
        public static string DownloadAndExtractDBFile(string url, bool isZipCompressed)
        {
            // Both folders are fixed paths under the application base directory, so each call
            // reuses them and ExtractZip wipes the extract folder first.
            string downloadFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files");
            string extractFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtractedDB");

            string downloadedFile = DownloadFile(url, downloadFolder);

            if (isZipCompressed)
            {
                ExtractZip(downloadedFile, extractFolder);

                // The zip is removed once extracted, so only the extracted files remain.
                File.Delete(downloadedFile);

                // Searches only the top level of the folder; with several .db files the first
                // returned is used, and GetFiles gives no guaranteed order.
                var dbFiles = Directory.GetFiles(extractFolder, "*.db");
                if (dbFiles.Length == 0)
                    throw new Exception("No .db file found inside the extracted ZIP.");

                downloadedFile = dbFiles[0]; // return first .db file path
            }

            return downloadedFile;
        }
        public static string SaveFile(byte[] buffer, string filePath)
        {
            // Validation sits outside the try, so this ArgumentException is not wrapped as an
            // IOException.
            if (buffer == null || buffer.Length == 0)
                throw new ArgumentException("Buffer is null or empty.");

            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // WriteAllBytes creates or overwrites the file.
                File.WriteAllBytes(filePath, buffer);
                return filePath;
            }
            catch (Exception ex)
            {
                throw new IOException("Cannot save file: " + ex.Message, ex);
            }
        }
        public static string SaveBase64ToFile(string base64Data, string filePath)
        {
            try
            {
                // Find where the base64 part starts after the comma
                int commaIndex = base64Data.IndexOf(',');
                if (commaIndex >= 0)
                    base64Data = base64Data.Substring(commaIndex + 1);

                // Convert base64 to bytes
                byte[] imageBytes = Convert.FromBase64String(base64Data);

                // Ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                if (!FileHelper.DirectoryExists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write bytes to file
                File.WriteAllBytes(filePath, imageBytes);
                return filePath;
            }
            catch (Exception ex)
            {
                // Malformed base64 (FormatException), a null input and IO errors all surface here
                // as a plain Exception carrying the message.
                throw new Exception("Failed to save image: " + ex.Message);
            }
        }
        public static string GetFileExtensionFromBase64(string base64Data)
        {
            try
            {
                // Data URI format: "data:[MIME];base64,..."
                if (base64Data.StartsWith("data:"))
                {
                    // For "data:image/png;base64,..." start is 5 and end is 14, so mime is the 9
                    // characters "image/png".
                    int start = base64Data.IndexOf(':') + 1;
                    int end = base64Data.IndexOf(';');
                    if (start >= 0 && end > start)
                    {
                        string mime = base64Data.Substring(start, end - start);
                        // Often is 'image/png' or 'image/jpeg'
                        if (mime == "image/")
                        {
                            // A data URI with an empty image subtype such as
                            // "data:image/;base64,..." gets the generic ".img".
                            return ".img";
                        }
                        return MimeTypeToExtension(mime);
                    }
                }

                // Input without a "data:" prefix returns null, and MimeTypeToExtension returns
                // null for unlisted types.
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Detect MIME type from the first bytes (for base64 data:), then convert to extension.
        /// </summary>
        public static string GetFileExtensionFromBytes(byte[] data)
        {
            //  data:[MIME];base64,...
            // Parse the bytes as a string to find "data:image/png;base64,"
            // Then parse the MIME type
            try
            {
                // UTF-8 decoding of binary image bytes inserts replacement characters instead of
                // throwing, so raw images fall through to the signature checks below; a null array
                // ends in the catch and returns null.
                string asString = System.Text.Encoding.UTF8.GetString(data);

                if (asString.StartsWith("data:"))
                {
                    // e.g. data:image/png;base64,
                    int start = asString.IndexOf(':') + 1;
                    int end = asString.IndexOf(';');

                    if (start >= 0 && end > start)
                    {
                        string mime = asString.Substring(start, end - start);
                        return MimeTypeToExtension(mime);
                    }
                }

                // Fallback: If no "data:" prefix, look for PNG/JPEG signature
                // PNG signature: 89 50 4E 47
                if (data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
                {
                    return ".png";
                }
                // JPEG signature: FF D8 FF
                if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                {
                    return ".jpg";
                }
                // Only PNG and JPEG signatures are recognized; any other raw format returns null.
                return null;
            }
            catch
            {
                return null;
            }
        }
        public static string MimeTypeToExtension(string mimeType)
        {
            if (MIME_TO_EXT.TryGetValue(mimeType, out string extToReturn))
            {
                return extToReturn;
            }
            return null;
        }
        public static string ExtensionToMimeType(string extension)
        {
            // The extension must include its dot: "jpg" without it falls to the default; a null
            // extension throws NullReferenceException.
            switch (extension.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                case ".webp":
                    return "image/webp";
                case ".pdf":
                    return "application/pdf";
                case ".txt":
                    return "text/plain";
                case ".json":
                    return "application/json";
                case ".db":
                    return "application/octet-stream";
                default:
                    // fallback if unknown
                    return "application/octet-stream";
            }
        }
        public static byte[] ConvertBase64ToBytes(string base64String)
        {
            // Same prefix stripping as SaveBase64ToFile, but a malformed string throws
            // FormatException straight to the caller.
            int commaIndex = base64String.IndexOf(',');
            if (commaIndex >= 0)
            {
                base64String = base64String.Substring(commaIndex + 1);
            }
            return Convert.FromBase64String(base64String);
        }
        public static string ConvertBytesToBase64(byte[] data, string extension)
        {
            string mimeType = ExtensionToMimeType(extension);
            string base64 = Convert.ToBase64String(data);
            // For example, bytes with ".PNG" give "data:image/png;base64,...", which
            // ConvertBase64ToBytes turns back into the same bytes.
            return $"data:{mimeType};base64,{base64}";
        }
        public static bool IsValidBase64Image(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return false;

            // If it doesn’t start with "data:image/", reject
            if (!base64.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                return false;

            // Attempt to extract the base64 portion from "data:image/xxx;base64,..."
            var parts = base64.Split(',');
            // The base64 alphabet has no comma, so a well-formed data URI splits into exactly two
            // parts.
            if (parts.Length != 2)
                return false;

            string base64Data = parts[1];

            // Try converting from base64:
            try
            {
                byte[] decoded = Convert.FromBase64String(base64Data);
                // Check if it contains "<Error", "<html", "<!DOCTYPE" or "BlobNotFound".
                string decodedString = System.Text.Encoding.UTF8.GetString(decoded);
                // Only decoded content that looks like markup or a storage error message is
                // rejected; any other decodable data passes without an image signature check.
                if (decodedString.IndexOf("<Error>", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedString.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedString.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedString.IndexOf("BlobNotFound", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // It's likely an error, not a real PNG/JPEG
                    return false;
                }

                // Otherwise, assume it's valid binary data
                return true;
            }
            catch
            {
                // If anything fails in conversion, invalid
                return false;
            }
        }

        /// <summary>
        /// Sends a HEAD request and returns -1 for a non-success status or a missing
        /// Content-Length; network errors are not caught and reach the caller.
        /// </summary>
        public static async Task<long> GetRemoteFileSizeAsync(string fileUrl)
        {
            using (var http = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Head, fileUrl);
                using (var response = await http.SendAsync(request))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.Content.Headers.ContentLength.HasValue)
                        {
                            return response.Content.Headers.ContentLength.Value;
                        }
                    }
                    return -1;
                }
            }
        }

        private static bool IsRetryableException(Exception ex)
        {
            // Walks the inner-exception chain, so a SocketException wrapped in an
            // HttpRequestException, or the TimeoutException and IOException raised by
            // CopyStreamWithTimeout, make an attempt retryable.
            while (ex != null)
            {
                if (ex is HttpRequestException || ex is System.Net.WebException || ex is IOException || ex is TimeoutException || ex is SocketException)
                {
                    return true;
                }

                ex = ex.InnerException;
            }

            return false;
        }

        private static void CopyStreamWithTimeout(Stream inputStream, Stream outputStream, int bufferSize = 81920, int stallTimeoutSeconds = 20)
        {
            byte[] buffer = new byte[bufferSize];

            while (true)
            {
                // Each read runs on a pool thread so that the wait can be bounded; only one read
                // is in flight at a time, so reusing the buffer is sound.
                Task<int> readTask = Task.Run(() => inputStream.Read(buffer, 0, buffer.Length));

                // The limit applies to each read, not the whole copy: a slow download continues as
                // long as every read returns within the window.
                if (!readTask.Wait(TimeSpan.FromSeconds(stallTimeoutSeconds)))
                {
                    // Try unblocking the reader by disposing the input stream.
                    try
                    {
                        // Disposing the input tends to make the blocked read fail; the read gets
                        // up to 5 s more before the TimeoutException, which DownloadFile retries.
                        inputStream.Dispose();
                        readTask.Wait(TimeSpan.FromSeconds(5));
                    }
                    catch
                    {
                    }

                    throw new TimeoutException($"Download stalled for more than {stallTimeoutSeconds} seconds.");
                }

                int bytesRead;

                try
                {
                    bytesRead = readTask.GetAwaiter().GetResult();
                }
                catch (ObjectDisposedException ex)
                {
                    // Rewrapped as IOException so that IsRetryableException treats it as
                    // retryable.
                    throw new IOException("Download stream was disposed while reading.", ex);
                }
                // A read of zero bytes means the end of the stream.
                if (bytesRead == 0)
                {
                    break;
                }

                outputStream.Write(buffer, 0, bytesRead);
            }

            outputStream.Flush();
        }
    }
}
