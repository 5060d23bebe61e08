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
                // Two page layouts are tried, but only group 1, from the "flv_url=" form, is read.
                // A page using only the addVariable form puts its URL in group 2 and so yields
                // null.
                string movieUrlRaw = new Regex("flv_url=(http\\S+?\\.(?:mp4|flv).*?)&amp;|\\.addVariable\\(.flv_url.+?'(http\\S+?)'").Match(pageContent).Groups[1].Value;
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
