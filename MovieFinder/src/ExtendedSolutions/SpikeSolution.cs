/*
 * Builds a Movie by finding a numeric ifilmId in the page and asking two XML services about it.
 * GetMovie gathers the distinct ids in page order and passes the first one to GenerateMovie.
 * GenerateMovie loads a media document for the stream address and a player configuration for the
 * title. When the configuration has no title, the page's title meta tag is used, with 'unknown' as
 * the last resort. Any exception, including one from a missing XML element, ends in null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;
using System.IO;
using System.Xml;
using System.Net.Configuration;
using System.Net.Security;
using System.ComponentModel;
using MovieFinder.Tools;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Spike extended movie solution.
    /// </summary>
    public class SpikeSolution
    {
        /// <summary>
        /// Gets a movie object from url string and webpage content.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent)
        {
            try
            {
                Regex refIdRegex = new Regex("ifilmId=(\\d+)");
                Match refIdMatch;

                List<string> refIdList = new List<string>();
                // Duplicates are skipped, so the list keeps first-seen order. Only its first entry
                // is used; the rest count only toward the empty check.
                for (refIdMatch = refIdRegex.Match(pageContent); refIdMatch.Success; refIdMatch = refIdMatch.NextMatch())
                {
                    if (!refIdList.Contains(refIdMatch.Groups[1].Value))
                    {
                        refIdList.Add(refIdMatch.Groups[1].Value);
                    }
                }

                if (refIdList.Count == 0)
                {
                    return null;
                }

                string refId = refIdList[0];

                return GenerateMovie(refId, pageContent);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Generates movie from supplied parameters.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GenerateMovie(string id, string pageContent)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                Movie movie = new Movie();

                XmlDocument xmlDoc = new XmlDocument();
                // Two documents are needed: xmlDoc holds the media reply with the stream address,
                // and xmlDoc2 holds the configuration with the title.
                XmlDocument xmlDoc2 = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc2.XmlResolver = null;

                // The same id is sent as videoId here and as ifilmId in the second request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.spike.com/ui/xml/mediaplayer/mediagen.groovy?videoId=" + id);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (WebResponse response = request.GetResponse())
                {
                    xmlDoc.Load(response.GetResponseStream());
                }

                //http://www.spike.com/ui/xml/mediaplayer/config.groovy?ifilmId=1172305

                request = (HttpWebRequest)WebRequest.Create("http://www.spike.com/ui/xml/mediaplayer/config.groovy?ifilmId=" + id);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (WebResponse response = request.GetResponse())
                {
                    xmlDoc2.Load(response.GetResponseStream());
                }

                // Each indexer returns null when the child is missing. A missing element therefore
                // throws a NullReferenceException here, which the outer catch turns into null.
                movie.MovieUrl = xmlDoc.GetElementsByTagName("video")[0]["item"]["rendition"]["src"].InnerText;

                string name = null;
                try
                {
                    // A missing title path throws only inside this inner try, which leaves name
                    // null so that the meta tag fallback runs.
                    name = xmlDoc2.GetElementsByTagName("configuration")[0]["gui"]["share"]["embed"]["title"].InnerText;
                }
                catch (Exception) { }

                if (string.IsNullOrEmpty(name))
                {
                    try
                    {
                        // Only the two numeric entities &#039; and &#034; are decoded.
                        name = new Regex("<meta name=\"title\" content=\"(.+?)\" />").Match(pageContent).Groups[1].Value.Replace("&#039;", "'").Replace("&#034;", "\"");
                    }
                    catch (Exception) { }
                }

                movie.Name = string.IsNullOrEmpty(name) ? "unknown" : name;
                movie.Description = "unknown";

                return movie;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
