/*
 * Holds one line of provider state between cycles.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public class ProviderStateFile
    {
        private readonly FileInfo _file;

        public ProviderStateFile(string path)
        {
            _file = new FileInfo(path);
        }

        public string ReadFile()
        {
            // Refresh is needed because FileInfo caches Exists from an earlier check.
            _file.Refresh();
            // Only the first line is read. A missing file, or a read error, gives null.
            return _file.Exists ? _file.ReadLineWithPermission(false, false) : null;
        }

        public void WriteToFile(string contents)
        {
            // Overwrites the file, creates its directory if needed and throws on failure.
            FileSystemUtils.WriteLine(_file, contents, false, true, true);
        }
    }
}
