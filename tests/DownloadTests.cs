using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using MovieFinder.Tools;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SmartDownloader over HTTP through the site stand-in, and over RTMP through rtmpdump from the
    /// RTMP stand-in.
    /// </summary>
    public class DownloadTests : StandInTest, IClassFixture<RtmpServer>
    {
        private readonly RtmpServer rtmp;
        private readonly SmartDownloader downloader = new SmartDownloader();
        private readonly List<SmartDownloadProgressChangedEventArgs> progress = new List<SmartDownloadProgressChangedEventArgs>();
        private readonly List<AsyncCompletedEventArgs> completions = new List<AsyncCompletedEventArgs>();
        private readonly ManualResetEvent completed = new ManualResetEvent(false);

        public DownloadTests(RtmpServer rtmp)
        {
            this.rtmp = rtmp;
            downloader.DownloadProgressChanged += delegate(object sender, SmartDownloadProgressChangedEventArgs e)
            {
                lock (progress)
                {
                    progress.Add(e);
                }
            };
            downloader.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
            {
                completions.Add(e);
                completed.Set();
            };
        }

        private string Download(string address, string name = "downloaded.flv")
        {
            string target = Path.Combine(folder, name);
            downloader.DownloadFileAsync(address, target);
            // WaitOne returns false after 30 seconds without a completion, which fails the test
            // instead of hanging it.
            Assert.True(completed.WaitOne(30000));
            // The pause gives a second, unwanted completion time to arrive, so Assert.Single can
            // catch it.
            Thread.Sleep(200);
            Assert.Single(completions);
            return target;
        }

        [Fact]
        public void HttpDownloadArrivesWholeWithProgress()
        {
            // A fixed seed gives the same bytes on every run. The clip spans several reads, so
            // more than one progress event is expected.
            byte[] movie = new byte[300000];
            new Random(1).NextBytes(movie);
            Directory.CreateDirectory(Path.Combine(folder, "media.example.com"));
            File.WriteAllBytes(Path.Combine(folder, "media.example.com/clip.flv"), movie);

            string target = Download("http://media.example.com/clip.flv");

            Assert.Null(completions[0].Error);
            Assert.False(completions[0].Cancelled);
            Assert.Equal(movie, File.ReadAllBytes(target));
            Assert.NotEmpty(progress);
            // The last progress event must count every byte, not just the bytes before the final
            // read.
            Assert.Equal(movie.Length, progress[progress.Count - 1].BytesReceived);
        }

        [Fact]
        public void CancelledHttpDownloadCompletesAsCancelledAndTheStandInGoesOn()
        {
            Directory.CreateDirectory(Path.Combine(folder, "media.example.com"));
            // 40,000,000 bytes keeps the download running when the first progress event cancels
            // it.
            File.WriteAllBytes(Path.Combine(folder, "media.example.com/big.flv"), new byte[40000000]);
            Serve("media.example.com/after.txt", "still here");
            // Every progress event cancels, so the download cannot finish before a cancel arrives.
            downloader.DownloadProgressChanged += delegate(object sender, SmartDownloadProgressChangedEventArgs e)
            {
                downloader.CancelAsync();
            };
            // The stand-in runs as its own program, as it is started by hand: the test host would
            // outlive an exception left on one of its threads.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiteStandIn.exe") + " 0 " + folder);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process standIn = Process.Start(info);
            try
            {
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + new Regex(@":(\d+) ").Match(standIn.StandardOutput.ReadLine()).Groups[1].Value);

                Download("http://media.example.com/big.flv");

                Assert.True(completions[0].Cancelled);
                Assert.Equal("still here", new WebClient().DownloadString("http://media.example.com/after.txt"));
            }
            finally
            {
                standIn.Kill();
            }
        }

        [Fact]
        public void RtmpDownloadArrivesWholeWithTheToolsProgress()
        {
            // 50 frames 40 ms apart give 13 + 76 + 50 × 2015 = 100839 bytes.
            byte[] clip = rtmp.WriteClip("short.flv", 50, 40);

            string target = Download("rtmp://localhost:" + rtmp.Port + "/vod/short.flv");

            Assert.Null(completions[0].Error);
            Assert.False(completions[0].Cancelled);
            Assert.Equal(clip, File.ReadAllBytes(target));
            Assert.Equal(0, progress[0].BytesReceived);
            // The first event carries the clip's bytelength metadata as the total, before any
            // bytes arrive.
            Assert.Equal(clip.Length, progress[0].TotalBytesToReceive);
            SmartDownloadProgressChangedEventArgs last = progress[progress.Count - 1];
            // Whole KiB only: 100839 / 1024 * 1024 = 100352. Even so, the percentage below must
            // reach 100.
            Assert.Equal(clip.Length / 1024 * 1024, last.BytesReceived);
            Assert.Equal(100, last.ProgressPercentage);
        }

        [Fact]
        public void CancelledRtmpDownloadCompletesAsCancelled()
        {
            // The tool asks for ten hours ahead, so frames an hour apart keep it waiting. Its first
            // event, the ByteLength one, cancels it, once: a second Kill may find the tool just gone.
            rtmp.WriteClip("long.flv", 20, 3600000);
            downloader.DownloadProgressChanged += delegate(object sender, SmartDownloadProgressChangedEventArgs e)
            {
                // The constructor's handler runs first and has already added this event, so Count
                // is 1 only on the first event.
                if (progress.Count == 1)
                {
                    downloader.CancelAsync();
                }
            };

            Stopwatch watch = Stopwatch.StartNew();
            Download("rtmp://localhost:" + rtmp.Port + "/vod/long.flv");

            Assert.True(completions[0].Cancelled);
            // 20 frames an hour apart span 19 hours, so finishing within 10 seconds shows that the
            // cancel stopped the tool.
            Assert.True(watch.Elapsed.TotalSeconds < 10);
        }

        [Fact]
        public void RtmpDownloadFromAnApplicationTheServerLacksCompletesWithTheError()
        {
            Download("rtmp://localhost:" + rtmp.Port + "/noapp/clip.flv");

            Assert.Equal("Error downloading stream: Access Denied", completions[0].Error.Message);
        }

        [Fact]
        public void StreamerShellChoosesItsArgumentsByServer()
        {
            string tool = Path.Combine(folder, "rtmpDump.exe");
            // The script records its arguments in "<script>.args", which RunTool reads, and then
            // runs the real rtmpdump.
            File.WriteAllText(tool, "#!/bin/sh\necho \"$@\" > \"$0.args\"\nexec rtmpdump \"$@\"\n");
            // Without the execute bit the script could not be run.
            Process.Start("chmod", "+x " + tool).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The folder goes first in PATH so that this script is found ahead of any other
            // program of that name.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                string target = Path.Combine(folder, "downloaded.flv");
                // This host keeps @playerUrl in the address and adds -l 3. The edgefcs address
                // below drops it and passes the swf with -W instead; a plain address gets neither.
                Assert.Equal("-r rtmp://fms.myspace.com/vod/clip.flv@playerUrl=http://x/p.swf -l 3 -o " + target,
                    RunTool("rtmp://fms.myspace.com/vod/clip.flv@playerUrl=http://x/p.swf", tool));
                Assert.Equal("-r rtmpe://cp1.edgefcs.net/ondemand/clip.flv -o " + target + " -W http://www.metacafe.com/p.swf",
                    RunTool("rtmpe://cp1.edgefcs.net/ondemand/clip.flv@playerUrl=http://www.metacafe.com/p.swf", tool));
                Assert.Equal("-r rtmp://localhost:1/vod/clip.flv -o " + target,
                    RunTool("rtmp://localhost:1/vod/clip.flv", tool));
                // A backslash at the end of a name stays in it and does not escape the closing quote.
                Assert.Equal("-r rtmp://localhost:1/vod/clip.flv -o " + target + "\\",
                    RunTool("rtmp://localhost:1/vod/clip.flv", tool, "downloaded.flv\\"));
            }
            finally
            {
                // PATH is restored for the other tests in the process.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        private string RunTool(string address, string tool, string name = "downloaded.flv")
        {
            // Each call starts with no completions and an unset event, so Download can again
            // assert exactly one.
            completions.Clear();
            completed.Reset();
            Download(address, name);
            return File.ReadAllText(tool + ".args").Trim();
        }
    }
}
