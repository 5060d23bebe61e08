using System;
using System.Text.RegularExpressions;
using System.Web;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Allows extraction of movie object from xvideos.com file.
    /// </summary>
    public class XVideosSolution
    {
        /// <summary>
        /// Generates movie object from url and webpage content.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent)
        {
            try
            {
                // Two page layouts are tried: group 1 holds the URL of the "flv_url=" form, group 2
                // that of the addVariable form.
                Match urlMatch = new Regex("flv_url=(http\\S+?\\.(?:mp4|flv).*?)&amp;|\\.addVariable\\(.flv_url.+?'(http\\S+?)'").Match(pageContent);
                string movieUrlRaw = urlMatch.Groups[1].Value;
                if (string.IsNullOrEmpty(movieUrlRaw))
                {
                    movieUrlRaw = urlMatch.Groups[2].Value;
                }
                // The title is taken only when it ends with " - XVIDEOS.COM"; otherwise the name
                // falls back to "Unknown".
                string name = new Regex("<title>(.+?) - XVIDEOS\\.COM</title>").Match(pageContent).Groups[1].Value;

                if (string.IsNullOrEmpty(movieUrlRaw))
                {
                    return null;
                }

                Movie movie = new Movie();
                movie.MovieUrl = Uri.UnescapeDataString(movieUrlRaw);

                if (!string.IsNullOrEmpty(name))
                {
                    movie.Name = name;
                    movie.Description = name;
                }
                else
                {
                    movie.Name = "Unknown";
                    movie.Description = "Unknown";
                }

                return movie;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
