/*
 * Finds a playable media URL in a page by reading the flashvars of its embedded player. GetMovie
 * collects every flashvars parameter value that mentions an encoded mediaURL key, decodes each one
 * once, and hands them in page order to GenerateMovie until one of them yields a URL.
 * GenerateMovie uses GetFlashVar to pull out the title, the description and a JSON mediaData blob,
 * then joins the media URL and the key from that blob. No web request is made. GetMovie never
 * returns null and fills a missing name or description with 'Unknown'.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Net.Configuration;
using System.Net.Security;
using System.ComponentModel;
using MovieFinder.Tools;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Metacafe extended movie solution.
    /// </summary>
    public class MetacafeSolution
    {
        /// <summary>
        /// Gets a movie object from url string and webpage content.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent)
        {
            Movie movie = new Movie();

            // Group 1 is the whole attribute value, which must contain 'mediaURL%22%3A%22', the
            // percent-encoded form of "mediaURL":".
            Regex regex = new Regex("<param.+?name=\"flashvars\".*?value=\"(.*?mediaURL%22%3A%22.*?)\"", RegexOptions.IgnoreCase);
            Match match;

            List<string> deserializationList = new List<string>();
            for (match = regex.Match(pageContent); match.Success; match = match.NextMatch())
            {
                string flashVarValue = match.Groups[1].Value;

                //avoid empty strings
                if (!string.IsNullOrEmpty(flashVarValue))
                {
                    deserializationList.Add(Uri.UnescapeDataString(flashVarValue));
                }
            }


            // The first flashvars value that gives a Movie ends the loop. If none does, the empty
            // Movie created at the start is returned with no URL.
            foreach (string flashVars in deserializationList)
            {
                Movie generatedMovie = GenerateMovie(flashVars);
                if (generatedMovie == null)
                {
                    continue;
                }
                movie = generatedMovie;

                if (!string.IsNullOrEmpty(movie.MovieUrl))
                {
                    break;
                }
            }

            if (string.IsNullOrEmpty(movie.Name))
            {
                movie.Name = "Unknown";
            }
            if (string.IsNullOrEmpty(movie.Description))
            {
                movie.Description = "Unknown";
            }

            return movie;
        }

        /// <summary>
        /// Generates movie object from supplied flash variables.
        /// </summary>
        /// <param name="flashVars"></param>
        /// <returns></returns>
        public Movie GenerateMovie(string flashVars)
        {
            Movie movie = new Movie();
            movie.Name = GetFlashVar(flashVars, "title", true, true);
            movie.Description = GetFlashVar(flashVars, "description", true, true);

            string jsonMediaData = GetFlashVar(flashVars, "mediaData", true, true);
            if (string.IsNullOrEmpty(jsonMediaData))
            {
                return null;
            }

            // mediaData is JSON, so slashes in the URL arrive escaped as '\/' and are turned back
            // a few lines below.
            Match match = new Regex("\"mediaURL\":\"(.+?)\"").Match(jsonMediaData);
            if (!match.Success)
            {
                return null;
            }
            string mediaUrl = match.Groups[1].Value;
            if (string.IsNullOrEmpty(mediaUrl))
            {
                return null;
            }
            mediaUrl = mediaUrl.Replace("\\/", "/");

            match = new Regex("\"key\":\"(.+?)\"").Match(jsonMediaData);
            if (!match.Success)
            {
                return null;
            }
            string keyValue = match.Groups[1].Value;
            if (string.IsNullOrEmpty(keyValue))
            {
                return null;
            }

            // For a mediaURL of 'a\/b.flv' and a key of 'k1', the result is 'a/b.flv?__gda__=k1'.
            movie.MovieUrl = mediaUrl + "?__gda__=" + keyValue;

            return movie;
        }

        /// <summary>
        /// Gets the value of the specified flash var variable.
        /// </summary>
        /// <param name="flashVars"></param>
        /// <param name="varName"></param>
        /// <param name="allowNull"></param>
        /// <param name="unescape"></param>
        /// <returns></returns>
        public string GetFlashVar(string flashVars, string varName, bool allowNull, bool unescape)
        {
            // A value runs from 'name=' to the next '&' or to the end. The name must start the
            // string or follow '&', so 'title' does not match inside 'subtitle='. The name is put
            // into the pattern without escaping.
            Regex regexVar = new Regex("(?:&|^)" + varName + "=(.+?)(?:&|$)");
            Match match = regexVar.Match(flashVars);

            if (match.Success)
            {
                string escapedString = match.Groups[1].Value;

                if (escapedString == null)
                {
                    return allowNull ? null : string.Empty;
                }

                // If decoding throws on a malformed escape, the still-encoded value is returned
                // instead.
                try
                {
                    return (unescape ? Uri.UnescapeDataString(escapedString) : escapedString);
                }
                catch (Exception)
                {
                    return escapedString;
                }
            }
            else
            {
                return allowNull ? null : string.Empty;
            }
        }
    }

}
