/*
 * Appends timestamped lines to a text file and rotates that file to a ".bak" copy once it grows
 * too large. The constructor prepares the directory and does the rotation, and each Log call then
 * appends one line; every error is swallowed, so logging never throws.
 */
using System;
using System.IO;

namespace AddinInstaller
{
    public class FileLogger
    {
        public FileLogger(string file)
        {
            try
            {
                // FilePath is set before any step that can fail, so Log still has a path to try if
                // directory creation or rotation throws.
                this.FilePath = file;
                string directory = Path.GetDirectoryName(file);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                if(File.Exists(this.FilePath) && new FileInfo(FilePath).Length > thresholdFileSize)
                {
                    // Any old ".bak" is deleted first because File.Move fails when the destination
                    // already exists.
                    string bakPath = Path.ChangeExtension(this.FilePath, "bak");
                    if(File.Exists(bakPath))
                    {
                        File.Delete(bakPath);
                    }

                    File.Move(this.FilePath, bakPath);
                }
            }
            catch (Exception) { }
        }
        public string FilePath { get; private set; }

        /// <summary>
        /// Write a message to log file
        /// </summary>
        /// <param name="message"></param>
        public void Log(string message)
        {
            try
            {
                // The file is opened in append mode and closed on every call, so no handle stays
                // open between messages.
                using (StreamWriter sw = new StreamWriter(this.FilePath, true))
                {
                    // "hh" is the 12-hour clock, so "tt" adds the AM/PM marker.
                    string msg = DateTime.Now.ToString("yyyy-MM-dd-hh:mm:ss.fff tt") + " " + message;
                    sw.WriteLine(msg);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// 52428800 bytes is 50 × 1024 × 1024, or 50 MiB.
        /// </summary>
        private const long thresholdFileSize = 52428800L;
    }
}
