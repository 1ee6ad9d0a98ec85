using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;

namespace TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper
{
    /// <summary>
    /// Files of the monitors: content is written encrypted, one CryptoUtils line per record.
    /// </summary>
    public static class IOHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(IOHandler));

        /// <summary>Writes the content, encrypted as one line, to folder/file (appended as a new record when asked).</summary>
        public static bool PersistText(string folder, string file, string content, bool append = false)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, file);
                var line = CryptoUtils.EncryptString(content) + Environment.NewLine;
                if (append) File.AppendAllText(path, line);
                else File.WriteAllText(path, line);
                return true;
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to persist [{file}] at [{folder}]. Reason: {e.Message}");
                return false;
            }
        }

        /// <summary>Writes one encrypted line to the file, after its content when appending.</summary>
        public static bool PersistLine(string path, string line, bool append)
        {
            return PersistText(Path.GetDirectoryName(path), Path.GetFileName(path), line, append);
        }

        /// <summary>Replaces the content of a hidden file with one encrypted line.</summary>
        public static bool PersistLineInHiddenFile(string path, string line)
        {
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            if (!PersistLine(path, line, false)) return false;
            File.SetAttributes(path, FileAttributes.Hidden);
            return true;
        }

        /// <summary>The decrypted lines of the file; empty when it is missing.</summary>
        public static string[] ReadEncryptedLines(string path)
        {
            if (!File.Exists(path)) return new string[0];
            return File.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).Select(CryptoUtils.DecryptString).ToArray();
        }

        public static string ReadEncryptedContent(string path)
        {
            return string.Join(Environment.NewLine, ReadEncryptedLines(path));
        }

        /// <summary>True when the file was there and is deleted.</summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to delete file [{path}]. Reason: {e.Message}");
                return false;
            }
        }

        /// <summary>True when the folder was there and is deleted with its content.</summary>
        public static bool DeleteFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return false;
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to delete folder [{path}]. Reason: {e.Message}");
                return false;
            }
        }

        public static void CreateFolder(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
