/*
 * Starts the installed client executable as a child process: directly on Windows NT, and through
 * the mono launcher on other platforms. Both parameterless entry points lead into RunNow(args,
 * waitForExit), which builds one command line with Quote and runs the client in the install
 * folder. CleanAndRunNow first deletes the provider executions file from the common data folder. A
 * missing executable throws FileNotFoundException before any process starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    /// <summary>
    /// Starts the Touchpoint Analytics client program (TouchpointAnalyticsClient.exe of the install folder).
    /// </summary>
    public static class ClientManagement
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ClientManagement));

        internal const string CLIENT_EXE_NAME = "TouchpointAnalyticsClient.exe";
        internal const string PROVIDER_EXECUTIONS_FILE_NAME = "providerexecutions.json";

        /// <summary>Starts the client without arguments and returns at once.</summary>
        public static void RunNow()
        {
            // An empty argument list and false, so this call starts the client and returns without
            // waiting for it.
            RunNow(new string[0], false);
        }

        /// <summary>Starts the client with the arguments; when <paramref name="waitForExit"/> returns once it ended.</summary>
        public static void RunNow(string[] args, bool waitForExit)
        {
            var clientPath = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, CLIENT_EXE_NAME);
            if (!File.Exists(clientPath))
            {
                throw new FileNotFoundException("The client program is not installed", clientPath);
            }

            // A null array counts as empty, and the quoted arguments are joined with single
            // spaces.
            var arguments = string.Join(" ", (args ?? new string[0]).Select(Quote));
            // CreateNoWindow only takes effect when UseShellExecute is false.
            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = TouchpointAnalyticsClientConstants.ProgramFilesFolder,
            };
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                startInfo.FileName = clientPath;
                startInfo.Arguments = arguments;
            }
            else
            {
                // Mono runs a .NET exe through the mono launcher
                startInfo.FileName = "mono";
                // TrimEnd drops the trailing space that the join leaves when there are no
                // arguments.
                startInfo.Arguments = (Quote(clientPath) + " " + arguments).TrimEnd();
            }

            LOG.InfoFormat("Starting client: {0} {1}", startInfo.FileName, startInfo.Arguments);
            // Disposing the Process only releases its handle; the client keeps running when this
            // method does not wait.
            using (var process = Process.Start(startInfo))
            {
                if (waitForExit && process != null)
                {
                    process.WaitForExit();
                    // ExitCode can only be read here because WaitForExit has returned.
                    LOG.InfoFormat("Client ended with exit code {0}", process.ExitCode);
                }
            }
        }

        /// <summary>Deletes the client's providerexecutions.json of the data folder, then starts the client.</summary>
        public static void CleanAndRunNow()
        {
            var executionsFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, PROVIDER_EXECUTIONS_FILE_NAME);
            if (File.Exists(executionsFile))
            {
                // If the delete throws, the exception leaves this method and the client is not
                // started.
                File.Delete(executionsFile);
                LOG.Info("Deleted " + executionsFile);
            }
            RunNow();
        }

        /// <summary>One command-line argument, quoted when needed (backslashes doubled only before a quote).</summary>
        private static string Quote(string argument)
        {
            // A non-empty argument with no space, tab or quote passes through unchanged; an empty
            // one becomes "".
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // A run of backslashes before a quote is doubled plus one so that the quote stays
                // literal: a\"b becomes "a\\\"b". Backslashes before any other character are kept
                // as they are.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote: C:\My
            // Dir\ becomes "C:\My Dir\\".
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
