using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using Dradeno.Launcher;
using MovieFinder;
using MovieFinder.Tools;
using SystemUtilities;

namespace Example
{
    /// <summary>
    /// Finds the movie behind a saved video page, downloads it and opens it with a player, then
    /// names the ribbon tabs to hide.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <Site> <page-url> <page-file or -> [target-file [player]]");
                return 1;
            }
            // "-" passes null as the page content, for solutions that fetch the page themselves.
            string page = args[2] == "-" ? null : File.ReadAllText(args[2]);

            // Break gives BreakSolution, YouTube gives YouTubeSolution, and so on.
            Type solution = typeof(Movie).Assembly.GetType("MovieFinder.ExtendedSolutions." + args[0] + "Solution", true);
            MethodInfo getMovie = solution.GetMethod("GetMovie");
            // A third parameter receives true, which YouTubeSolution reads as hdIfPossible.
            // GetMethod throws if GetMovie is overloaded.
            object[] arguments = getMovie.GetParameters().Length == 3 ? new object[] { args[1], page, true } : new object[] { args[1], page };
            Movie movie = (Movie)getMovie.Invoke(Activator.CreateInstance(solution), arguments);
            if (movie == null || string.IsNullOrEmpty(movie.MovieUrl))
            {
                Console.WriteLine("No movie found.");
                return 1;
            }
            Console.WriteLine("Name: " + movie.Name);
            Console.WriteLine("Description: " + movie.Description);
            Console.WriteLine("Link: " + movie.MovieUrl);

            if (args.Length > 3)
            {
                ManualResetEvent done = new ManualResetEvent(false);
                SmartDownloader downloader = new SmartDownloader();
                downloader.DownloadProgressChanged += delegate(object sender, SmartDownloadProgressChangedEventArgs e)
                {
                    Console.WriteLine("Progress: {0} of {1} bytes ({2}%)", e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
                };
                downloader.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                {
                    Console.WriteLine(e.Error != null ? "Download failed: " + e.Error.Message : "Download completed: " + args[3]);
                    done.Set();
                };
                downloader.DownloadFileAsync(movie.MovieUrl, args[3]);
                // Waits without a timeout. Only the completed handler sets the event, and it does
                // so on both success and failure.
                done.WaitOne();

                if (args.Length > 4)
                {
                    // The player starts even when the download failed.
                    new Launcher().StartProcess(args[4], args[3]);
                }
            }

            Console.WriteLine("Ribbon tabs to hide: " + string.Join(", ", FunctionalityManager.Current.ExcludedTabs));
            return 0;
        }
    }
}
