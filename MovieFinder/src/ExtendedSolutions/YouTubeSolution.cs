using System;
using System.Net;
using MovieFinder.Tools;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Allows extraction of movie object from a youtube.com watch page.
    /// </summary>
    public class YouTubeSolution
    {
        /// <summary>
        /// Reads the watch page at url itself, so pageContent is not used: a caller such as
        /// IanandSolution passes its own page. Returns null when the page has no video id or token.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <param name="hdIfPossible"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent, bool hdIfPossible)
        {
            string watchPage = new WebClient().DownloadString(url);

            YoutubeMovie ytMovie = new YoutubeMovie();
            ytMovie.VideoId = ExtendedFinder.GetRegExResult("\"video_id\":\\s*\"(.+?)\"", watchPage, true);
            ytMovie.Token = ExtendedFinder.GetRegExResult("\"t\":\\s*\"(.+?)\"", watchPage, true);
            if (string.IsNullOrEmpty(ytMovie.VideoId) || string.IsNullOrEmpty(ytMovie.Token))
            {
                return null;
            }

            ytMovie.FmtUrlMap = Uri.UnescapeDataString(ExtendedFinder.GetRegExResult("\"fmt_url_map\":\\s*\"(.*?)\"", watchPage, false));
            ytMovie.Title = ExtendedFinder.GetRegExResult("<meta\\s+name=\"title\"\\s+content=\"(.*?)\"", watchPage, true);
            ytMovie.Description = ExtendedFinder.GetRegExResult("<meta\\s+name=\"description\"\\s+content=\"(.*?)\"", watchPage, true);
            ytMovie.Mp4Present = YouTubeTools.GetFormats(ytMovie).Contains(18);

            // Best first; plain Flv is always present, so it ends the search.
            YouTubeTools.VideoFormat format = YouTubeTools.VideoFormat.Flv;
            if (hdIfPossible)
            {
                foreach (YouTubeTools.VideoFormat wanted in new YouTubeTools.VideoFormat[] { YouTubeTools.VideoFormat.Mp4HD, YouTubeTools.VideoFormat.Mp4HQ, YouTubeTools.VideoFormat.FlvHQ2, YouTubeTools.VideoFormat.FlvHQ1, YouTubeTools.VideoFormat.Flv })
                {
                    if (YouTubeTools.CheckFormat(ytMovie, wanted))
                    {
                        format = wanted;
                        break;
                    }
                }
            }

            return YouTubeTools.GetMovieByFormat(ytMovie, format);
        }
    }
}
