using System;
using MovieFinder;
using MovieFinder.ExtendedSolutions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The site jobs that read from the web, answered by the site stand-in.
    /// </summary>
    public class SiteJobTests : StandInTest
    {
        [Fact]
        public void CollegeHumorReadsTheVideoXml()
        {
            // The caption is escaped twice: the XML gives "&amp;", which the job decodes again to
            // "&" and trims. The expected "unknown" is in lower case.
            Serve("www.collegehumor.com/moogaloop/video:1234567",
                "<videos><video><file>http://media.collegehumor.com/clip.flv</file><caption> Tom &amp;amp; Jerry </caption></video></videos>");

            LocalJobTests.AssertMovie("http://media.collegehumor.com/clip.flv", "Tom & Jerry", "unknown",
                new CollegeHumorSolution().GetMovie("http://www.collegehumor.com/video:1234567/tom", ""));
        }

        [Fact]
        public void CrackleTakesTheIdFromTheUrl()
        {
            // The id is the last segment of the page url. m is 9 here and the media host is
            // media10; m 0 below gives media01. The file is p plus "c400.flv".
            Serve("crackle.com/App/VidDetails.ashx?flags=-1&id=2345678", "<?xml version=\"1.0\"?><v m=\"9\" p=\"a/b_\" t=\"First\" d=\"One\" />");

            LocalJobTests.AssertMovie("http://media10.crackle.com/a/b_c400.flv", "First", "One",
                new CrackleSolution().GetMovie("http://crackle.com/c/Show/Episode/2345678", ""));
        }

        [Fact]
        public void CrackleLooksUpThePagesPlaylistForTheId()
        {
            Serve("crackle.com/app/Playlist.ashx?id=456", "<?xml version=\"1.0\"?><p tn=\"thumbs/1234567_tn.jpg\" />");
            Serve("crackle.com/App/VidDetails.ashx?flags=-1&id=1234567", "<?xml version=\"1.0\"?><v m=\"0\" p=\"c/d_\" t=\"Second\" d=\"Two\" />");

            LocalJobTests.AssertMovie("http://media01.crackle.com/c/d_c400.flv", "Second", "Two",
                new CrackleSolution().GetMovie("http://crackle.com/c/Show", "<a href=\"/p?fpl=456&x=1\">"));
        }

        [Fact]
        public void DailyMotionDownloadsThePageAndChoosesTheQualityOrFallsBackToTvigle()
        {
            string sequence = "{\"videoTitle\":\"Clip \\u00e9t\\u00e9\",\"sdURL\":\"http:\\/\\/www.dailymotion.com\\/cdn\\/sd.flv\",\"hqURL\":\"\",\"hd720URL\":\"http:\\/\\/www.dailymotion.com\\/cdn\\/hd.mp4\"}";
            Serve("www.dailymotion.com/video/x1clip", "so.addVariable(\"sequence\", \"" + Uri.EscapeDataString(sequence) + "\");");
            // The tvigle player's prt and id are passed on to the tvigle XML with mode=1.
            Serve("www.dailymotion.com/video/x2tvigle", "new SWFObject(\"http://pub.tvigle.ru/swf/player.swf?prt=0a1b&id=987\", \"player\");");
            Serve("pub.tvigle.ru/xml/index.php?prt=0a1b&id=987&mode=1", "<video videoLink=\"http://pub.tvigle.ru/v/987.flv\" name=\"Tvigle clip\" />");

            LocalJobTests.AssertMovie("http://www.dailymotion.com/cdn/hd.mp4", "Clip été", "Clip été",
                new DailyMotionSolution().GetMovie("http://www.dailymotion.com/video/x1clip", null, true));
            Assert.Equal("http://www.dailymotion.com/cdn/sd.flv",
                new DailyMotionSolution().GetMovie("http://www.dailymotion.com/video/x1clip", null, false).MovieUrl);
            LocalJobTests.AssertMovie("http://pub.tvigle.ru/v/987.flv", "Tvigle clip", "Tvigle clip",
                new DailyMotionSolution().GetMovie("http://www.dailymotion.com/swf?videoId=x2tvigle", null, true));
        }

        [Fact]
        public void GoogleVideoReadsTheDocinfo()
        {
            Serve("video.google.com/docinfo",
                "{\"success\":true,\"Title\":\"Google clip\",\"Description\":\"A clip\",\"player\":\"/p.swf?videoUrl=http%3A%2F%2Fv1.googlevideo.com%2Fplay%3Fid%3D1\\u0026x=1\"}");

            LocalJobTests.AssertMovie("http://v1.googlevideo.com/play?id=1", "Google clip", "A clip",
                new GoogleVideoSolution().GetMovie("http://video.google.com/videoplay?docid=-1473847105436553302&hl=en", ""));
        }

        [Fact]
        public void MySpaceReadsTheRssAndPrefersThePlainUrl()
        {
            // Both urls are listed, and the http one must win over RTMPE.
            Serve("mediaservices.myspace.com/services/rss.ashx",
                "<rss xmlns:media=\"m\" xmlns:myspace=\"s\"><channel><item><title>Space &amp;amp; time</title>" +
                "<media:content url=\"http://content.myspace.com/clip.flv\" /><myspace:RTMPE url=\"rtmpe://fms.myspace.com/clip\" /></item></channel></rss>");

            LocalJobTests.AssertMovie("http://content.myspace.com/clip.flv", "Space & time", "Space & time",
                new MySpaceSolution().GetMovie("http://vids.myspace.com/index.cfm?fuseaction=vids.individual&VideoID=90569268", "<html></html>"));
        }

        [Fact]
        public void SpikeReadsTheMediagenAndConfigXml()
        {
            // Both the mediagen and the config XML are keyed by the ifilmId in the page's embed.
            Serve("www.spike.com/ui/xml/mediaplayer/mediagen.groovy?videoId=1172305",
                "<package><video><item><rendition><src>rtmp://cp1.edgefcs.net/ondemand/clip.flv</src></rendition></item></video></package>");
            Serve("www.spike.com/ui/xml/mediaplayer/config.groovy?ifilmId=1172305",
                "<configuration><gui><share><embed><title>Spike clip</title></embed></share></gui></configuration>");

            LocalJobTests.AssertMovie("rtmp://cp1.edgefcs.net/ondemand/clip.flv", "Spike clip", "unknown",
                new SpikeSolution().GetMovie("http://www.spike.com/video/clip/1172305", "<embed src=\"p.swf?ifilmId=1172305\">"));
        }

        [Fact]
        public void StreetFireReadsThePlayerXmlAndRewritesTheHost()
        {
            // The sf:mediapath host video.streetfire.net becomes video.sfstatic.com. The name
            // comes from media:title, decoded twice, and the description is trimmed.
            Serve("videos.streetfire.net/handlers/SFAsysPlayer_GetData.ashx",
                "<rss xmlns:sf=\"s\" xmlns:media=\"m\"><channel><title>Cars & bikes</title><item><sf:mediapath>http://video.streetfire.net/clip.flv</sf:mediapath>" +
                "<media:title>Cars &amp;amp; bikes</media:title><media:description> Fast </media:description></item></channel></rss>");

            LocalJobTests.AssertMovie("http://video.sfstatic.com/clip.flv", "Cars & bikes", "Fast",
                new StreetFireSolution().GetMovie("http://videos.streetfire.net/video/clip.htm", "<embed flashvars=\"video=abc-123&amp;x=1\">"));
        }

        [Fact]
        public void VimeoFollowsTheRedirectForTheHdFileWhenListed()
        {
            Serve("player.vimeo.com/play_redirect?clip_id=1234&sig=sig1&time=1290000000&quality=hd&type=moogaloop_local&embed_location=",
                "HTTP/1.1 302 Found\r\nLocation: http://av.vimeo.com/hd.mp4\r\nContent-Length: 0\r\n\r\n");
            string page = "{config:{\"video\":{\"id\":1234,\"title\":\"Vimeo \\u2019clip\"},\"files\":{\"h264\":[\"sd\",\"hd\"]}," +
                "\"request\":{\"signature\":\"sig1\",\"timestamp\":1290000000}}};";

            LocalJobTests.AssertMovie("http://av.vimeo.com/hd.mp4", "Vimeo 'clip", "Vimeo 'clip",
                new VimeoSolution().GetMovie("http://vimeo.com/1234", page, true));
        }

        [Fact]
        public void XTubePostsTheIdsForTheFileName()
        {
            // The find_video.php answer's filename is appended to the page's swfURL.
            Serve("video2.xtube.com/find_video.php", "file=content/x.flv&filename=/videos/3dda03a6.flv&lq=0");
            string page = "so_s.addVariable(\"user_id\", \"20697\");so_s.addVariable(\"clip_id\", \"13281291\");" +
                "so_s.addVariable(\"video_id\", \"188855\");so_s.addVariable(\"swfURL\", \"http://cdn.xtube.com\");";

            LocalJobTests.AssertMovie("http://cdn.xtube.com/videos/3dda03a6.flv", "unknown", "unknown",
                new XTubeSolution().GetMovie("http://www.xtube.com/watch.php?v=188855", page));
        }

        [Fact]
        public void YouPornReadsThePlaylistAndSkipsAds()
        {
            // The second location is an ad and is skipped; &amp; in the first decodes to "&".
            Serve("download.youporn.com/download/1/playlist.xspf",
                "<playlist><location>http://videos.youporn.com/clip.flv?a=1&amp;b=2</location><location>http://ads.youporn.com/ad.flv</location></playlist>");
            string page = "var file_url = 'http://download.youporn.com/download/1/playlist.xspf';" +
                "<meta name=\"description\" content=\"Hot clip. Watch Free Porn at YouPorn\" />";

            // The name is the description up to its first ". ".
            LocalJobTests.AssertMovie("http://videos.youporn.com/clip.flv?a=1&b=2", "Hot clip", "Hot clip. Watch Free Porn at YouPorn",
                new YouPornSolution().GetMovie("http://youporn.com/watch/1/", page));
        }

        [Fact]
        public void YouTubeWatchPageGivesTheChosenFormatAlsoFromAnIanandEmbed()
        {
            // fmt_url_map lists "format|url" pairs. True takes format 22, and false builds
            // get_video from video_id and t.
            Serve("www.youtube.com/watch",
                "<meta name=\"title\" content=\"YT clip\"><meta name=\"description\" content=\"A YT clip\">" +
                "var swfConfig = {\"video_id\": \"abc123\", \"t\": \"tok1\", \"fmt_url_map\": \"" +
                Uri.EscapeDataString("22|http://v1.youtube.com/hd,18|http://v2.youtube.com/mp4") + "\"};");

            LocalJobTests.AssertMovie("http://v1.youtube.com/hd", "YT clip", "A YT clip",
                new YouTubeSolution().GetMovie("http://www.youtube.com/watch?v=abc123", null, true));
            Assert.Equal("http://www.youtube.com/get_video?video_id=abc123&t=tok1",
                new YouTubeSolution().GetMovie("http://www.youtube.com/watch?v=abc123", null, false).MovieUrl);
            // An Ianand page with a youtube.com/v/ embed is resolved through the same watch page.
            Assert.Equal("http://v1.youtube.com/hd",
                new IanandSolution().GetMovie("http://www.ianand.tv/clip.aspx", "<param name=\"movie\" value=\"http://www.youtube.com/v/abc123\">", true).MovieUrl);
        }

        [Fact]
        public void SitesGiveTheirMovieOnEveryLookupInOneProcess()
        {
            // Three rounds with the same files: the later lookups must give the movie just as the
            // first did.
            for (int i = 0; i < 3; i++)
            {
                CollegeHumorReadsTheVideoXml();
                CrackleLooksUpThePagesPlaylistForTheId();
                MySpaceReadsTheRssAndPrefersThePlainUrl();
                SpikeReadsTheMediagenAndConfigXml();
                YouPornReadsThePlaylistAndSkipsAds();
            }
        }

        [Fact]
        public void XmlSitesAnsweringNothingOrWithoutTheElementGiveNoMovie()
        {
            // Nothing is served yet, so every fetch here gets a 404, and the jobs give null.
            Assert.Null(new CollegeHumorSolution().GetMovie("http://www.collegehumor.com/video:1234567/tom", ""));
            Assert.Null(new CrackleSolution().GetMovie("http://crackle.com/c/Show/Episode/2345678", ""));
            Assert.Null(new SpikeSolution().GetMovie("http://www.spike.com/video/clip/1172305", "ifilmId=1172305"));
            Assert.Null(new StreetFireSolution().GetMovie("http://videos.streetfire.net/video/clip.htm", "video=abc-123&"));
            // Without a files list, Vimeo gives no movie.
            Assert.Null(new VimeoSolution().GetMovie("http://vimeo.com/1234", "{config:{\"video\":{\"id\":1},\"request\":{\"signature\":\"s\",\"timestamp\":1}}};", false));

            // Now the answers arrive but lack the file or media element.
            Serve("www.collegehumor.com/moogaloop/video:1234567", "<videos><video><caption>No file</caption></video></videos>");
            Serve("mediaservices.myspace.com/services/rss.ashx", "<rss><channel><item><title>No media</title></item></channel></rss>");
            Assert.Null(new CollegeHumorSolution().GetMovie("http://www.collegehumor.com/video:1234567/tom", ""));
            Assert.Null(new MySpaceSolution().GetMovie("http://vids.myspace.com/index.cfm?VideoID=90569268", ""));
        }

        [Fact]
        public void DailyMotionWithoutTheValuesGivesNoMovieAndRefusesPageText()
        {
            Serve("www.dailymotion.com/video/x3none", "so.addVariable(\"sequence\", \"" + Uri.EscapeDataString("{\"videoTitle\":\"No link\"}") + "\");");

            Assert.Null(new DailyMotionSolution().GetMovie("http://www.dailymotion.com/video/x3none", null, true));
            // A playlist address gives null rather than a movie.
            Assert.Null(new DailyMotionSolution().GetMovie("http://www.dailymotion.com/playlist/x4", null, true));
            Assert.Throws<NotSupportedException>(() => new DailyMotionSolution().GetMovie("http://www.dailymotion.com/video/x3none", "<html>", true));
        }
    }
}
