/*
 * Runs an external RTMP download tool as a child process and turns what it prints into typed
 * events. DownloadFileAsync finds the executable and builds its argument line from the address,
 * the target file and the current preset. It then starts the process with both output streams
 * redirected. Each standard error line goes through ReadMessage, which classifies it with the
 * patterns from GetRegex and raises MessageReceived; standard output is only logged. When the
 * process ends, Exited is raised from a pool thread, and the shared process field is then cleared
 * under the same lock that CancelAsync uses to kill the process.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;

namespace MovieFinder.Tools
{
    public class StreamerShell
    {
        /// <summary>
        /// args is null for every message type except two. Progress carries kilobytes, seconds and
        /// percent as text, and ByteLength carries the byte count.
        /// </summary>
        public delegate void MessageReceivedHandler(object sender, StreamerMessageType messageType, string[] args);
        /// <summary>
        /// Because this is true, every line from both streams is appended to messages.txt or
        /// output.txt in the current working directory.
        /// </summary>
        private const bool loggingEnabled = true;
        private const bool skipDownloading = false;
        /// <summary>
        /// The preset is read when the argument line is built, so it has to be set before
        /// DownloadFileAsync to take effect.
        /// </summary>
        private StreamerShell.RtmpPreset currentPreset = StreamerShell.RtmpPreset.Default;

        public StreamerShell.RtmpPreset CurrentPreset
        {
            get { return currentPreset; }
            set { currentPreset = value; }
        }

        public enum StreamerMessageType
        {
            InvalidHeader,
            Error,
            Closed,
            Connecting,
            Progress,
            ByteLength,
            Empty,
            Unknown
        }

        public enum RtmpPreset
        {
            Default,
            Youtube,
            MySpace
        }

        /// <summary>
        /// Each DownloadFileAsync call sets this field, and it is cleared after exit. CancelAsync
        /// and the clearing both take lock(this), so CancelAsync does not act on a process that has
        /// already been released.
        /// </summary>
        private Process process = null;
        public event EventHandler Exited;
        public event MessageReceivedHandler MessageReceived;

        /// <summary>
        /// Killing the process ends it, so the usual exit path still runs and Exited is raised.
        /// Before any download, or after cleanup, this does nothing.
        /// </summary>
        public void CancelAsync()
        {
            lock (this)
            {
                if (process != null)
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// The application data, common application data and local application data folders are
        /// checked in that order. Within each one, StreamTool, Tools and then Temp are tried. The
        /// first existing file wins. If none exists, the bare name is returned and left to the
        /// system's normal executable search when the process starts.
        /// </summary>
        private string SearchForStreamerApp()
        {
            string fileName = "rtmpDump.exe";
            string[] relativeFolders = new string[] { "StreamTool", @"Tools", @"Temp" };
            string[] absoluteFolders = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            foreach (string s in absoluteFolders)
            {
                foreach (string s2 in relativeFolders)
                {
                    string fullPath = s + @"\" + s2 + @"\" + fileName;
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// For example, a\"b becomes a\\\"b, and a trailing dir\ becomes dir\\, so the closing
        /// quote added by the caller is not escaped away.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Every argument is placed inside double quotes on the command line, so each double
            // quote is escaped, and the backslashes before it or before the closing quote are
            // doubled. Null passes through as null.
            return value == null ? null : Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1");
        }

        /// <summary>
        /// The MySpace preset passes the address unchanged with the extra '-l 3' option. Every
        /// other preset, Youtube included, goes through the player URL handling below.
        /// </summary>
        private string GetCommandString(string address, string fileName)
        {
            if (currentPreset == RtmpPreset.MySpace)
            {
                return "-r \"" + EscapeArgument(address) + "\" -l 3 -o \"" + EscapeArgument(fileName) + "\"";
            }
            else
            {
                string playerUrl = null;

                //We need the player url for some sites
                //in case of metacafe no good results without
                Regex playerUrlRegex = new Regex("@playerUrl=(.+?)$");
                Match playerUrlMatch = playerUrlRegex.Match(address);
                if (playerUrlMatch.Success)
                {
                    playerUrl = playerUrlMatch.Groups[1].Value;
                }

                if (playerUrl == null)
                {
                    return "-r \"" + EscapeArgument(address) + "\" -o \"" + EscapeArgument(fileName) + "\"";
                }
                else
                {
                    // The match length covers '@playerUrl=' plus the value, and the match ends at
                    // the end of the address, so Remove keeps just the part before the '@'.
                    return "-r \"" + EscapeArgument(address.Remove(address.Length - playerUrlMatch.Length)) + "\" -o \"" + EscapeArgument(fileName) + "\" -W \"" + EscapeArgument(playerUrl) + "\"";
                }
            }
        }

        public void DownloadFileAsync(string address, string fileName)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            // Redirecting the output streams requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.FileName = SearchForStreamerApp();
            info.CreateNoWindow = true;

            info.Arguments = GetCommandString(address, fileName);

            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            // A new Process replaces any earlier one in the field, so CancelAsync affects only the
            // latest.
            process = new Process();
            process.StartInfo = info;

            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
            process.Exited += new EventHandler(process_Exited);

            process.Start();

            // The line events start only after these calls. Each line arrives on a background
            // thread, so the handlers and the MessageReceived subscribers run off the caller's
            // thread.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Without EnableRaisingEvents the Exited event would never fire. Set once the reads
            // have begun, so that Exited waits for them even when the tool ends at once.
            process.EnableRaisingEvents = true;
        }

        void process_Exited(object sender, EventArgs e)
        {
            // Waits until the last lines of standard error are read, so their messages come first.
            // Another thread waits: HasExited in a message handler raises this on the reading one.
            ThreadPool.QueueUserWorkItem(delegate
            {
                ((Process)sender).WaitForExit();
                if (Exited != null)
                {
                    Exited(sender, e);
                }
                // Released after its last event; a later CancelAsync then finds no process to kill.
                lock (this)
                {
                    if (process == sender)
                    {
                        process = null;
                    }
                    ((Process)sender).Dispose();
                }
            });
        }

        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Classification runs before logging. The null that marks the end of the stream is
            // reported as Empty.
            ReadMessage(e.Data);

            string sData = e.Data == null ? "[null]" : e.Data;
            if (loggingEnabled)
            {
                System.IO.File.AppendAllText("messages.txt", "Message=\"" + sData + "\"\r\n");
            }
        }

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Standard output is only logged and never classified.
            string sData = e.Data == null ? "[null]" : e.Data;
            if (loggingEnabled)
            {
                System.IO.File.AppendAllText("output.txt", "Message=\"" + sData + "\"\r\n");
            }
        }

        /// <summary>
        /// Builds a new pattern on every call. The types without a pattern of their own, Empty and
        /// Unknown, get one that matches anything.
        /// </summary>
        private Regex GetRegex(StreamerMessageType checkMessage)
        {
            if (checkMessage == StreamerMessageType.Connecting)
            {
                return new Regex(@"^Connecting ...$");
            }
            else if (checkMessage == StreamerMessageType.Progress)
            {
                //INFO: 147.19 kB / 5.36 sec (2755.9%)

                return new Regex(@"^(\d+?(?:\.|,)\d+?)\skB\s/\s(\d+?(?:\.|,)\d+?)\ssec\s\((\d+?(?:\.|,)\d+?)%\)$");
            }
            else if (checkMessage == StreamerMessageType.ByteLength)
            {
                //INFO: bytelength		2979893.00

                return new Regex(@"^INFO:\s+?bytelength\s+?(\d+?)\.00$");
            }
            else if (checkMessage == StreamerMessageType.InvalidHeader)
            {
                //ERROR: ReadPacket, failed to read RTMP packet header
                //ERROR: RTMP_ReadPacket, failed to read RTMP packet header

                return new Regex(@"^ERROR: (?:RTMP_)?ReadPacket, failed to read RTMP packet header$");
            }
            else if (checkMessage == StreamerMessageType.Error)
            {
                //ERROR: rtmp server sent error

                return new Regex(@"^ERROR: rtmp server sent error$");
            }
            else if (checkMessage == StreamerMessageType.Closed)
            {
                //ERROR: rtmp server requested close

                return new Regex(@"^ERROR: rtmp server requested close$");
            }
            return new Regex(@".*");
        }

        /// <summary>
        /// Tests the line against the patterns in a fixed order: Connecting, Closed, InvalidHeader,
        /// Error, Progress, then ByteLength. It raises one event for the first pattern that
        /// matches, or Unknown if none does. With no subscriber nothing is raised, not even Empty.
        /// </summary>
        private void ReadMessage(string message)
        {
            if (MessageReceived == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                MessageReceived(this, StreamerMessageType.Empty, null);
                return;
            }

            if (GetRegex(StreamerMessageType.Connecting).IsMatch(message))
            {
                MessageReceived(this, StreamerMessageType.Connecting, null);
                return;
            }

            if (GetRegex(StreamerMessageType.Closed).IsMatch(message))
            {
                MessageReceived(this, StreamerMessageType.Closed, null);
                return;
            }

            if (GetRegex(StreamerMessageType.InvalidHeader).IsMatch(message))
            {
                MessageReceived(this, StreamerMessageType.InvalidHeader, null);
                return;
            }

            if (GetRegex(StreamerMessageType.Error).IsMatch(message))
            {
                MessageReceived(this, StreamerMessageType.Error, null);
                return;
            }

            // The line '147.19 kB / 5.36 sec (2755.9%)' gives the args '147.19', '5.36' and
            // '2755.9'. A comma may stand in for the point, and each number needs digits on both
            // sides of it.
            Match match = GetRegex(StreamerMessageType.Progress).Match(message);
            if (match.Success)
            {
                MessageReceived(this, StreamerMessageType.Progress, new string[] { match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value});
                return;
            }

            // A line like 'INFO: bytelength 2979893.00' gives '2979893'. Only a '.00' fraction is
            // accepted.
            match = GetRegex(StreamerMessageType.ByteLength).Match(message);
            if (match.Success)
            {
                MessageReceived(this, StreamerMessageType.ByteLength, new string[] { match.Groups[1].Value });
                return;
            }

            MessageReceived(this, StreamerMessageType.Unknown, null);
        }
    }
}
