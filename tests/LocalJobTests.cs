using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Dradeno.Launcher;
using MovieFinder;
using MovieFinder.ExtendedSolutions;
using SystemUtilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs that need no web, through their public calls.
    /// </summary>
    public class LocalJobTests
    {
        /// <summary>
        /// Shared with SiteJobTests, so the expected values come first and the Movie last.
        /// </summary>
        internal static void AssertMovie(string movieUrl, string name, string description, Movie movie)
        {
            Assert.Equal(movieUrl, movie.MovieUrl);
            Assert.Equal(name, movie.Name);
            Assert.Equal(description, movie.Description);
        }

        [Fact]
        public void ExcludedTabsNameTheDownloadTabAndCallersCannotChangeThem()
        {
            string[] tabs = FunctionalityManager.Current.ExcludedTabs;
            Assert.Equal(new string[] { "ribbonTabDownload" }, tabs);

            // Writing into the returned array must not change the next read, so each read must
            // give a copy.
            tabs[0] = "changed";
            Assert.Equal("ribbonTabDownload", FunctionalityManager.Current.ExcludedTabs[0]);
        }

        [Fact]
        public void LauncherStartsAProgramWithItsArguments()
        {
            // A new folder per run, so files from an earlier run cannot satisfy the checks.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string first = Path.Combine(folder, "first");
            string second = Path.Combine(folder, "second");

            // The paths are single-quoted inside the -c script so that a temp path with spaces
            // stays one word.
            new Launcher().StartProcess("/bin/sh", "-c \"echo started > '" + first + "'\"");
            new Launcher().StartProcessInSameDir("/bin/sh", "-c \"echo started > '" + second + "'\"");

            // The launcher does not wait for the program, so the test polls up to 100 × 100 ms =
            // 10 seconds for both files.
            for (int i = 0; i < 100 && !(File.Exists(first) && File.Exists(second)); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(first));
            Assert.True(File.Exists(second));
        }

        [Fact]
        public void LauncherThrowsForAMissingProgram()
        {
            Assert.Throws<Win32Exception>(() => new Launcher().StartProcess("/nonexistent/program", ""));
        }

        [Fact]
        public void BreakPageGivesItsMovie()
        {
            // The name is the title cut at &nbsp;. The description has its entities decoded and
            // its tags removed. The url is sGlobalFileName plus the quoted name, then "?" and
            // flashVars.icon.
            string page = "<title>Funny Cat&nbsp;Video</title>\n" +
                "<meta name=\"description\" content=\"A cat&#39;s &quot;jump&quot; <a href='/more'>here</a>\" />\n" +
                "var sGlobalFileName = 'http://media1.break.com/dnet/media/2010/5/';\n" +
                "var videoPath = sGlobalFileName + 'cat.flv';\n" +
                "flashVars.icon = \"abc123\";";

            AssertMovie("http://media1.break.com/dnet/media/2010/5/cat.flv?abc123", "Funny Cat", "A cat's \"jump\" here",
                new BreakSolution().GetMovie("http://www.break.com/index/funny-cat.html", page));
        }

        [Fact]
        public void IanandPageGivesItsFlv()
        {
            // The file value ends at the next "&", and the title is trimmed.
            string page = "<title> A clip </title><embed flashvars=\"file=http://www.ianand.tv/videos/clip.flv&autostart=true\" />" +
                "<span id=\"lblmessage\">Nice clip</span>";

            AssertMovie("http://www.ianand.tv/videos/clip.flv", "A clip", "Nice clip",
                new IanandSolution().GetMovie("http://www.ianand.tv/clip.aspx", page, true));
        }

        [Fact]
        public void MetacafeFlashvarsGiveTheMovie()
        {
            // The JSON escapes its slashes as \/ and is itself url-escaped in flashvars. The key
            // is appended as __gda__.
            string mediaData = "{\"mediaURL\":\"http:\\/\\/v.mccont.com\\/ItemFiles\\/cat.flv\",\"key\":\"k1\"}";
            string page = "<param name=\"flashvars\" value=\"title=Cat%20Show&description=Fun&mediaData=" + Uri.EscapeDataString(mediaData) + "\" />";

            AssertMovie("http://v.mccont.com/ItemFiles/cat.flv?__gda__=k1", "Cat Show", "Fun",
                new MetacafeSolution().GetMovie("http://www.metacafe.com/watch/1/cat_show/", page));
        }

        [Fact]
        public void XVideosPageGivesItsMovieInBothLayouts()
        {
            // The first layout has flv_url url-encoded and ending at &amp;, and the name is the
            // title before " - XVIDEOS.COM". The second has no title, which gives "Unknown".
            string escaped = "<title>Clip - XVIDEOS.COM</title>flv_url=http%3A%2F%2Ffiles.xvideos.com%2F1.flv%3Fe%3D1&amp;url_bigthumb=x";
            string addVariable = "so.addVariable('flv_url', 'http://files.xvideos.com/2.flv');";

            Movie first = new XVideosSolution().GetMovie("http://www.xvideos.com/video1/", escaped);
            Movie second = new XVideosSolution().GetMovie("http://www.xvideos.com/video2/", addVariable);

            Assert.Equal("http://files.xvideos.com/1.flv?e=1", first.MovieUrl);
            Assert.Equal("Clip", first.Name);
            Assert.Equal("http://files.xvideos.com/2.flv", second.MovieUrl);
            Assert.Equal("Unknown", second.Name);
        }

        [Fact]
        public void MetacafeYouTubeUrlGivesTheWatchLink()
        {
            YoutubeFromMetacafeSolution solution = new YoutubeFromMetacafeSolution();

            Assert.Equal("http://www.youtube.com/watch?v=abc-123", solution.GetYouTubeUrl("http://www.metacafe.com/watch/yt-abc-123/a_clip/"));
            // A watch id without the yt- prefix gives an empty string, not null.
            Assert.Equal("", solution.GetYouTubeUrl("http://www.metacafe.com/watch/12345/a_clip/"));
        }

        [Fact]
        public void PagesWithoutTheNeededValuesGiveNoMovie()
        {
            Assert.Null(new BreakSolution().GetMovie("http://www.break.com/x.html", "var sGlobalFileName = 'a'; var videoPath = sGlobalFileName + 'b';"));
            Assert.Null(new IanandSolution().GetMovie("http://www.ianand.tv/clip.aspx", "<title>No clip</title>", true));
            Assert.Null(new XVideosSolution().GetMovie("http://www.xvideos.com/video3/", "<title>Clip - XVIDEOS.COM</title>"));

            // Unlike the jobs above, Metacafe gives a Movie rather than null, with a null url and
            // "Unknown" text.
            Movie metacafe = new MetacafeSolution().GetMovie("http://www.metacafe.com/watch/2/", "<html></html>");
            Assert.Null(metacafe.MovieUrl);
            Assert.Equal("Unknown", metacafe.Name);
            Assert.Equal("Unknown", metacafe.Description);
        }
    }
}
