/*
 * Turns a page URL into a movie by taking its first run of five or more digits as an id and
 * loading an XML description of that id over HTTP. GenerateMovie reads the file URL and caption
 * from the first video element and returns null on any failure, including network errors and
 * missing elements.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Xml;

namespace MovieFinder.ExtendedSolutions
{
    public class CollegeHumorSolution
    {
        public Movie GetMovie(string url, string pageContent)
        {
            Regex idRegex = new Regex(@"\d{5,}");
            // Match.Value is empty when nothing matches, which the check below turns into null.
            string id = idRegex.Match(url).Value;

            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            return GenerateMovie(id);
        }

        public Movie GenerateMovie(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                Movie movie = new Movie();
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops the loader from fetching external resources, such as DTDs,
                // referenced by the response.
                xmlDoc.XmlResolver = null;

                HttpWebRequest httpWebRequest =
                    (HttpWebRequest)WebRequest.Create("http://www.collegehumor.com/moogaloop/video:" + id);
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (WebResponse response = httpWebRequest.GetResponse())
                {
                    xmlDoc.Load(response.GetResponseStream());
                }

                movie.MovieUrl = xmlDoc.GetElementsByTagName("video")[0]["file"].InnerText;

                movie.Name = xmlDoc.GetElementsByTagName("video")[0]["caption"].InnerText;
                movie.Name = ExtendedFinder.CleanString(movie.Name);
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
