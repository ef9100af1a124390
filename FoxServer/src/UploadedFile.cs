/*
 * Describes a file saved to a temporary path and lets the caller move it to its final place or
 * remove it, logging rather than throwing on failure.
 */
using System;
using System.IO;
using FoxServer;

namespace FoxServer
{
    public class UploadedFile
    {
        public string OriginalFileName { get; set; }
        public string TempFilePath { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }

        /// <summary>
        /// Returns false when the temporary file is gone or the move throws, for example because
        /// the destination already exists.
        /// </summary>
        public bool MoveTo(string destinationPath)
        {
            try
            {
                if (File.Exists(TempFilePath))
                {
                    File.Move(TempFilePath, destinationPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogCriticalError(ex);
            }
            return false;
        }

        public void Delete()
        {
            try
            {
                if (File.Exists(TempFilePath))
                {
                    File.Delete(TempFilePath);
                }
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogCriticalError(ex);
            }
        }
    }
}
