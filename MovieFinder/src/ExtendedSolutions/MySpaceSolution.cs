/*
 * Builds a Movie from a video id found in the page URL by fetching the site's RSS description of
 * that video. GetMovie takes the id from the URL, and GenerateMovie picks one of two service roots
 * by whether the page mentions the first one. It then loads the feed as XML and reads the stream
 * URL and the title from it. Any failure in the request or the parsing gives null.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;
using System.IO;
using System.Xml;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Allows extraction of movie object from myspace.com file.
    /// </summary>
    public class MySpaceSolution
    {
        /// <summary>
        /// Generates movie object from url and webpage content.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent)
        {
            //http://vids.myspace.com/index.cfm?fuseaction=vids.individual&VideoID=90569268
            //id=90569268

            string id = new Regex("\\d{5,}").Match(url).Value;

            // The id is the first run of five or more digits anywhere in the URL. So
            // '...VideoID=90569268' gives '90569268', but an earlier long number in the URL would
            // be taken instead.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            return GenerateMovie(id, pageContent);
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
                // With no resolver, external DTDs or entities named in the feed are not fetched
                // while loading.
                xmlDoc.XmlResolver = null;

                // The vids root is used only when the page text contains it; otherwise the
                // mediaservices root is used.
                string serviceURI = new Regex("http://vids.myspace.com/services/", RegexOptions.IgnoreCase).IsMatch(pageContent) ? "http://vids.myspace.com/services/" : "http://mediaservices.myspace.com/services/";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serviceURI + "rss.ashx?cb=&type=video&videoID=" + id);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (WebResponse response = request.GetResponse())
                {
                    xmlDoc.Load(response.GetResponseStream());
                }

                XmlNode mediaContent = xmlDoc.GetElementsByTagName("media:content")[0];
                XmlNode rtmpContent = xmlDoc.GetElementsByTagName("myspace:RTMPE")[0];

                XmlAttribute attribute = mediaContent != null ? mediaContent.Attributes["url"] : null;
                XmlAttribute attribute2 = rtmpContent != null ? rtmpContent.Attributes["url"] : null;

                string location = attribute != null ? attribute.Value : null;
                string rtmpLocation = attribute2 != null ? attribute2.Value : null;

                // The media:content url wins. The RTMPE url is used only when the first is missing
                // or empty, and null is returned when both are.
                if (string.IsNullOrEmpty(location) && string.IsNullOrEmpty(rtmpLocation))
                {
                    return null;
                }
                else if (string.IsNullOrEmpty(location) && !string.IsNullOrEmpty(rtmpLocation))
                {
                    movie.MovieUrl = rtmpLocation;
                }
                else
                {
                    movie.MovieUrl = location;
                }


                // A feed with no item or title still gives the movie, without a name.
                try
                {
                    movie.Name = xmlDoc.GetElementsByTagName("item")[0]["title"].InnerText;
                }
                catch (Exception) { }
                movie.Name = ExtendedFinder.CleanString(movie.Name);

                // The description is simply a copy of the cleaned name, which may be null when the
                // feed has no title.
                movie.Description = movie.Name;

                return movie;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
