/*
 * Maps a URL carrying a "yt-" segment to a watch URL: ".../yt-abc123/..." yields the id abc123,
 * and a URL without one yields an empty string.
 */
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
    public class YoutubeFromMetacafeSolution
    {
        public string GetYouTubeUrl(string metacafeUrl)
        {
            Regex youtubeRegex = new Regex(@"yt-(.+?)/");

            Match match = youtubeRegex.Match(metacafeUrl);

            if (match.Success)
            {
                return "http://www.youtube.com/watch?v=" + match.Groups[1].Value;
            }
            else
            {
                return "";
            }
        }
    }
}
