/*
 * Downloads a file through WebClient or through a StreamerShell, chosen per call by whether the
 * address uses an rtmp or rtmpe scheme. Both sources' progress and completion are republished as
 * one pair of events. For HTTP the WebClient events are copied across directly. For streams,
 * messages from the shell are parsed into progress events, while an error, a cancel flag and the
 * total length are kept in fields until the shell exits and completion is raised. CancelAsync acts
 * on whichever client the last DownloadFileAsync call created, so a download must have been
 * started first.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace MovieFinder.Tools
{
    /// <summary>
    /// Progress data in one shape for both download paths; it is filled either by the four-argument
    /// constructor from WebClient values or by setters from stream messages.
    /// </summary>
    public class SmartDownloadProgressChangedEventArgs
    {
        public SmartDownloadProgressChangedEventArgs(long bytesReceived, int progressPercentage, long totalBytesToReceive, object userState)
        {
            this.bytesReceived = bytesReceived;
            this.progressPercentage = progressPercentage;
            this.totalBytesToReceive = totalBytesToReceive;
            this.userState = userState;
        }

        public SmartDownloadProgressChangedEventArgs()
        {

        }

        private long bytesReceived;
        private int progressPercentage;
        private long totalBytesToReceive;
        private object userState;

        public long BytesReceived
        {
            get
            {
                return bytesReceived;
            }

            set
            {
                bytesReceived = value;
            }
        }

        public int ProgressPercentage
        {
            get
            {
                return progressPercentage;
            }

            set
            {
                progressPercentage = value;
            }
        }

        public long TotalBytesToReceive
        {
            get
            {
                return totalBytesToReceive;
            }

            set
            {
                totalBytesToReceive = value;
            }
        }

        public object UserState
        {
            get
            {
                return userState;
            }

            set
            {
                userState = value;
            }
        }
    }

    /// <summary>
    /// smart downloader that is "smart" enough to choose between HTTP and Streams depending on the protocol
    /// it has the same interface as the WebClient to keep the same functionality
    /// </summary>
    public class SmartDownloader
    {
        #region Private properties

        /// <summary>
        /// Only the client for the current mode is created; each DownloadFileAsync call replaces
        /// it.
        /// </summary>
        WebClient webClient = null;
        StreamerShell streamerShell = null;

        /// <summary>
        /// Set on every DownloadFileAsync call and read by CancelAsync to pick which client to
        /// cancel.
        /// </summary>
        DownloadMode currentMode;
        /// <summary>
        /// Stream-only state: kept until the shell exits and then reported in the completion event.
        /// </summary>
        bool cancelled = false;
        Exception exception = null;


        /// <summary>
        /// Stream total from the last ByteLength message, repeated in each later progress event;
        /// stays 0 until one arrives.
        /// </summary>
        long totalBytesToReceive = 0;

        public delegate void SmartDownloadProgressChangedEventHandler(object sender, SmartDownloadProgressChangedEventArgs e);

        #endregion

        #region Public properties

        public event SmartDownloadProgressChangedEventHandler DownloadProgressChanged;

        public event AsyncCompletedEventHandler DownloadFileCompleted;

        #endregion

        #region Methods

        public void DownloadFileAsync(string address, string fileName)
        {
            if (address.ToLower().StartsWith("rtmpe://") || address.ToLower().StartsWith("rtmp://"))
            {
                currentMode = DownloadMode.Stream;
            }
            else
            {
                currentMode = DownloadMode.HTTP;
            }

            #region Download over HTTP

            if (currentMode == DownloadMode.HTTP)
            {
                webClient = new WebClient();

                webClient.Headers.Add(HttpRequestHeader.UserAgent, "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.7) Gecko/20040707 Firefox/0.9.2");
                webClient.Headers.Add(HttpRequestHeader.Accept, "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5");
                webClient.Headers.Add(HttpRequestHeader.KeepAlive, "true");
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");

                webClient.DownloadProgressChanged +=new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);

                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
                // new Uri throws here, before any event is raised, if the address is not an
                // absolute URI.
                webClient.DownloadFileAsync(new Uri(address), fileName);
            }

            #endregion

            #region Download over RTMP

            else if (currentMode == DownloadMode.Stream)
            {
                // Stream errors arrive as messages before exit, so the handlers are attached
                // before starting to catch the first message. The last stream's error, cancel and
                // length are cleared first, so they are not reported for this one.
                exception = null;
                cancelled = false;
                totalBytesToReceive = 0;
                streamerShell = new StreamerShell();
                streamerShell.CurrentPreset = DeterminePreset(address);
                streamerShell.MessageReceived += new StreamerShell.MessageReceivedHandler(streamerShell_MessageReceived);
                streamerShell.Exited += new EventHandler(streamerShell_Exited);
                streamerShell.DownloadFileAsync(address, fileName);
            }

            #endregion
        }

        /// <summary>
        /// Chooses the rtmp preset by the server name
        /// </summary>
        private StreamerShell.RtmpPreset DeterminePreset(string address)
        {
            Regex regex = new Regex(@"^rtmp(?:e)?://(?:\S+?\.)?(\S+?)\.\S+?/");
            Match match = regex.Match(address);
            if (match.Success)
            {
                string serverName = match.Groups[1].Value;
                if (serverName.ToLower().Contains("myspace"))
                {
                    return StreamerShell.RtmpPreset.MySpace;
                }
                else if (serverName.ToLower() == "edgefcs")
                {
                    return StreamerShell.RtmpPreset.Youtube;
                }
            }
            

            return StreamerShell.RtmpPreset.Default;
        }

        /// <summary>
        /// Maps shell messages onto the downloader's state: error messages set the exception
        /// reported on exit, with the latest one kept, and length and progress messages raise
        /// progress events.
        /// </summary>
        void streamerShell_MessageReceived(object sender, StreamerShell.StreamerMessageType messageType, string[] args)
        {
            if (messageType == StreamerShell.StreamerMessageType.InvalidHeader)
            {
                exception = new Exception("Error downloading stream: Access Denied");
            }
            else if (messageType == StreamerShell.StreamerMessageType.Error)
            {
                exception = new Exception("Error downloading stream: Server Error");
            }
            else if (messageType == StreamerShell.StreamerMessageType.ByteLength)
            {
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        // An unparsable length returns without raising an event and leaves the
                        // previous total in place.
                        totalBytesToReceive = long.Parse(args[0]);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    
                    if (DownloadProgressChanged != null)
                    {
                        SmartDownloadProgressChangedEventArgs eventArgs = new SmartDownloadProgressChangedEventArgs();
                        eventArgs.BytesReceived = 0;
                        eventArgs.ProgressPercentage = 0;
                        eventArgs.TotalBytesToReceive = totalBytesToReceive;
                        DownloadProgressChanged(this, eventArgs);
                    }
                }
            }
            else if (messageType == StreamerShell.StreamerMessageType.Progress)
            {
                // Progress messages are used only with exactly three arguments; args[1] is not
                // read.
                if (args != null && args.Length == 3)
                {
                    long bytesReceived = 0;
                    int progressPercentage = 0;
                    try
                    {
                        Regex regex = new Regex(@"^\d+");
                        // Only leading digits count, and the first value is later multiplied by
                        // 1024: "512.3" parses to 512 and is reported as 524288 bytes.
                        bytesReceived = long.Parse(regex.Match(args[0]).Value);
                        progressPercentage = int.Parse(regex.Match(args[2]).Value);
                    }
                    catch (Exception)
                    {

                    }
                    
                    // A parse failure still raises the event, with whichever values were parsed
                    // and zero for the rest.
                    if (DownloadProgressChanged != null)
                    {
                        SmartDownloadProgressChangedEventArgs eventArgs = new SmartDownloadProgressChangedEventArgs();
                        eventArgs.BytesReceived = bytesReceived * 1024;
                        eventArgs.ProgressPercentage = progressPercentage;
                        eventArgs.TotalBytesToReceive = totalBytesToReceive;
                        DownloadProgressChanged(this, eventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Completion for streams carries the stored exception and cancel flag and no user state;
        /// the shell's exit is the only completion signal on this path.
        /// </summary>
        void streamerShell_Exited(object sender, EventArgs e)
        {
            if (DownloadFileCompleted != null)
            {
                DownloadFileCompleted(this, new AsyncCompletedEventArgs(exception, cancelled, null));
            }
        }

        /// <summary>
        /// Passes WebClient's completion through unchanged apart from the sender, which becomes
        /// this downloader.
        /// </summary>
        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (DownloadFileCompleted != null)
            {
                DownloadFileCompleted(this, e);
            }
        }

        void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadProgressChanged != null)
            {
                // Copies the four values into the shared args type, so handlers see one type for
                // both paths.
                DownloadProgressChanged(this, new SmartDownloadProgressChangedEventArgs(e.BytesReceived, e.ProgressPercentage, e.TotalBytesToReceive, e.UserState));
            }
        }

        /// <summary>
        /// For HTTP, cancellation shows up through WebClient's own completion args; for streams the
        /// flag is set here and reported when the shell exits.
        /// </summary>
        public void CancelAsync()
        {
            if (currentMode == DownloadMode.HTTP)
            {
                webClient.CancelAsync();
            }
            else if (currentMode == DownloadMode.Stream)
            {
                streamerShell.CancelAsync();
                cancelled = true;
            }
        }

        #endregion

        #region Internal types
        enum DownloadMode
        {
            HTTP,
            Stream
        }
        #endregion
    }
}
