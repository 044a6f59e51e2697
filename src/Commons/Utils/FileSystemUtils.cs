/*
 * File helpers that log failures as warnings and then either rethrow or return null or false,
 * depending on throwOnError. DeleteFile never throws.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class FileSystemUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileSystemUtils));

        public static string ReadLineWithPermission(this FileInfo fileInfo, bool readAll, bool throwOnError)
        {
            try
            {
                // FileShare.ReadWrite and FileShare.Delete let the file be read while another
                // handle writes to it or deletes it.
                using (StreamReader reader = new StreamReader(new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    // With readAll false, only the first line comes back, and an empty file yields
                    // null.
                    return readAll ? reader.ReadToEnd() : reader.ReadLine();
                }
            }
            catch (System.Exception e)
            {
                LOG.Warn("Unable to read " + fileInfo, e);
                if (throwOnError)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
                return null;
            }
        }

        public static bool WriteLine(FileInfo fileInfo, string line, bool append, bool createDirectory, bool throwOnError)
        {
            try
            {
                if (createDirectory)
                {
                    // Directory.CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(fileInfo.DirectoryName);
                }
                // With append false, the file is truncated. WriteLine adds a line terminator,
                // which ReadLine strips when the line is read back.
                using (StreamWriter writer = new StreamWriter(fileInfo.FullName, append))
                {
                    writer.WriteLine(line);
                }
                return true;
            }
            catch (System.Exception e)
            {
                LOG.Warn("Unable to write " + fileInfo, e);
                if (throwOnError)
                {
                    throw;
                }
                return false;
            }
        }

        public static bool DeleteFile(FileInfo fileInfo)
        {
            try
            {
                // FileInfo.Delete does not throw for a missing file, so that case returns true.
                fileInfo.Delete();
                return true;
            }
            catch (System.Exception e)
            {
                LOG.Warn("Unable to delete " + fileInfo, e);
                return false;
            }
        }
    }
}
