using System;
using System.IO;
using System.Net;
using Stubs;
using Xunit;

// The stand-in is reached through the process-wide default proxy, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the site stand-in on a free port over a fresh folder and sends all web requests to it.
    /// </summary>
    public class StandInTest : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly SiteStandIn standIn;

        public StandInTest()
        {
            Directory.CreateDirectory(folder);
            standIn = new SiteStandIn(0, folder);
            standIn.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + standIn.Port);
        }

        /// <summary>
        /// Serves content at http://hostAndPath.
        /// </summary>
        protected void Serve(string hostAndPath, string content)
        {
            string file = Path.Combine(folder, hostAndPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        public void Dispose()
        {
            standIn.Stop();
            Directory.Delete(folder, true);
        }
    }
}
