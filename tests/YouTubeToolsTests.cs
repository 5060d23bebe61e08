using MovieFinder;
using MovieFinder.Tools;
using Xunit;

namespace Tests
{
    public class YouTubeToolsTests
    {
        private static YoutubeMovie NewMovie(string fmtUrlMap, bool mp4Present)
        {
            YoutubeMovie ytMovie = new YoutubeMovie();
            ytMovie.VideoId = "vid1";
            ytMovie.Token = "tok1";
            ytMovie.Title = "A title";
            ytMovie.Description = "A description";
            ytMovie.FmtUrlMap = fmtUrlMap;
            ytMovie.Mp4Present = mp4Present;
            return ytMovie;
        }

        [Fact]
        public void CheckFormatReadsTheMapTheFlagAndAlwaysHasFlv()
        {
            // Entries are "format|url" pairs split by commas; the non-numeric "x|bad" entry must
            // not stop the others being read.
            YoutubeMovie ytMovie = NewMovie("22|http://v1.youtube.com/hd,34|http://v2.youtube.com/hq1,x|bad", false);

            Assert.True(YouTubeTools.CheckFormat(ytMovie, YouTubeTools.VideoFormat.Mp4HD));
            Assert.True(YouTubeTools.CheckFormat(ytMovie, YouTubeTools.VideoFormat.FlvHQ1));
            Assert.False(YouTubeTools.CheckFormat(ytMovie, YouTubeTools.VideoFormat.FlvHQ2));
            Assert.False(YouTubeTools.CheckFormat(ytMovie, YouTubeTools.VideoFormat.Mp4HQ));
            // With no map, Mp4HQ follows the Mp4Present flag alone, and Flv is always present.
            Assert.True(YouTubeTools.CheckFormat(NewMovie(null, true), YouTubeTools.VideoFormat.Mp4HQ));
            Assert.True(YouTubeTools.CheckFormat(NewMovie(null, false), YouTubeTools.VideoFormat.Flv));
        }

        [Fact]
        public void GetUrlByFormatFallsBackToTheQueryUrl()
        {
            // Only the first '|' splits format from URL, so "a=1|2" stays whole.
            YoutubeMovie ytMovie = NewMovie("22|http://v1.youtube.com/hd?a=1|2", false);

            Assert.Equal("http://v1.youtube.com/hd?a=1|2", YouTubeTools.GetUrlByFormat(ytMovie, 22));
            // A format absent from the map falls back to get_video with VideoId and Token.
            Assert.Equal("http://www.youtube.com/get_video?video_id=vid1&t=tok1", YouTubeTools.GetUrlByFormat(ytMovie, 35));
        }

        [Fact]
        public void GetMovieByFormatBuildsTheLinkAndCopiesTheTexts()
        {
            YoutubeMovie ytMovie = NewMovie("35|http://v3.youtube.com/hq2", true);

            Movie hq2 = YouTubeTools.GetMovieByFormat(ytMovie, YouTubeTools.VideoFormat.FlvHQ2);
            Assert.Equal("http://v3.youtube.com/hq2", hq2.MovieUrl);
            Assert.Equal("A title", hq2.Name);
            Assert.Equal("A description", hq2.Description);
            // Unmapped Mp4HQ appends fmt=18 to the query URL; Flv uses it bare.
            Assert.Equal("http://www.youtube.com/get_video?video_id=vid1&t=tok1&fmt=18", YouTubeTools.GetMovieByFormat(ytMovie, YouTubeTools.VideoFormat.Mp4HQ).MovieUrl);
            Assert.Equal("http://www.youtube.com/get_video?video_id=vid1&t=tok1", YouTubeTools.GetMovieByFormat(ytMovie, YouTubeTools.VideoFormat.Flv).MovieUrl);
        }
    }
}
