/*
 * Finds a playlist address in a page, downloads the playlist and takes a movie URL from its
 * location entries, then names the movie from the page's description meta tag. GetMovie tries two
 * script patterns for the playlist address and calls GetVideoInfo to fetch it. The playlist is
 * scanned with a regular expression rather than parsed as XML. Null is returned when no address,
 * no playlist text or no usable location is found. Network errors from GetVideoInfo are not caught
 * and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;
using System.IO;
using System.Net.Configuration;
using System.Net.Security;
using System.ComponentModel;
using MovieFinder.Tools;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// YouPorn extended movie solution.
    /// </summary>
    public class YouPornSolution
    {
        /// <summary>
        /// Gets a movie object from url string and webpage content.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent)
        {
            // The first pattern matches the address passed to encodeURIComponent. The second,
            // tried only when the first fails, matches a quoted file_url variable.
            string playlistUrl = ExtendedFinder.GetRegExResult("so\\.addVariable\\('file',\\s+?encodeURIComponent\\('(\\S+?)'\\)\\);", pageContent, true);
            if (string.IsNullOrEmpty(playlistUrl))
            {
                playlistUrl = ExtendedFinder.GetRegExResult("var\\s+?file_url\\s*?=\\s*?(?:'|\")(\\S+?)(?:'|\")", pageContent, true);
                if (string.IsNullOrEmpty(playlistUrl))
                {
                    return null;
                }
            }

            string xmlPlaylist = GetVideoInfo(playlistUrl);
            if (string.IsNullOrEmpty(xmlPlaylist))
            {
                return null;
            }

            List<string> movieUrls = new List<string>();
            Regex locationsRegex = new Regex("<location>(.+?)</location>");
            for (Match locationsMatch = locationsRegex.Match(xmlPlaylist); locationsMatch.Success; locationsMatch = locationsMatch.NextMatch())
            {
                movieUrls.Add(locationsMatch.Groups[1].Value);
            }

            if (movieUrls.Count == 0)
            {
                return null;
            }
            string correctMovieUrl = null;
            // Every location that is not on the ads host overwrites the choice, so the last such
            // entry in the playlist wins.
            foreach (string movieUrl in movieUrls)
            {
                if (!movieUrl.Contains("ads.youporn.com"))
                {
                    correctMovieUrl = movieUrl;
                }
            }
            if (string.IsNullOrEmpty(correctMovieUrl))
            {
                return null;
            }

            string name = ExtendedFinder.GetRegExResult("<meta\\s+?name\\s*?=\\s*?\"description\"\\s+?content\\s*?=\\s*?\"(.+?)\"\\s*?/>", pageContent, true);


            Movie movie = new Movie();
            // The location comes from raw XML, so "&amp;" has to be turned back into "&".
            movie.MovieUrl = correctMovieUrl.Replace("&amp;", "&");

            if (string.IsNullOrEmpty(name))
            {
                movie.Name = "Unknown";
                movie.Description = "Unknown";
            }
            else
            {
                // Only these three entities are decoded, and the é entity is reduced to a plain
                // 'e'.
                name = name.Replace("&eacute;", "e").Replace("&#39;", "'").Replace("&quot;", "\"");
                // The text before the fixed marker phrase becomes the name, with a trailing '. '
                // dropped, while the description keeps the full text. For 'Clip one. Watch Free
                // Porn...' the name is 'Clip one'.
                if (name.Contains("Watch Free Porn"))
                {
                    movie.Name = name.Substring(0, name.IndexOf("Watch Free Porn"));

                    if (movie.Name.EndsWith(". "))
                    {
                        movie.Name = movie.Name.Substring(0, movie.Name.Length - 2);
                    }

                    movie.Description = name;
                }
                else
                {
                    movie.Name = name;
                    movie.Description = name;
                }
            }

            return movie;
        }

        /// <summary>
        /// Downloads the text at url with gzip or deflate decoding. It returns null for an empty
        /// body and lets request errors propagate to the caller.
        /// </summary>
        private string GetVideoInfo(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            string pageContent;
            using (WebResponse response = request.GetResponse())
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());

                pageContent = reader.ReadToEnd();
                reader.Close();
            }
            if (string.IsNullOrEmpty(pageContent))
            {
                return null;
            }
            return pageContent;
        }
    }
}
