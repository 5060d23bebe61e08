/*
 * Resolves a movie from a seven-digit id taken from the URL or, failing that, from a playlist
 * number found in the page. GetId turns the playlist number into an id through a playlist XML
 * request. GenerateMovie loads the video details XML for an "id=" query and builds the media URL
 * from its root attributes. Both web methods return null when a request, parse or attribute lookup
 * throws.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
    public class CrackleSolution
    {
        public Movie GetMovie(string url, string pageContent)
        {
            Regex idRegex = new Regex(@"\d{7}");
            string id = idRegex.Match(url).Value;

            if (string.IsNullOrEmpty(id))
            {
                // The lazy digits must be followed by a non-digit, so all digits after "fpl=" are
                // captured; an absent match gives an empty string.
                string fpl = new Regex(@"fpl=(\d+?)\D").Match(pageContent).Groups[1].Value;
                if (string.IsNullOrEmpty(fpl))
                {
                    return null;
                }
                else
                {
                    return GenerateMovie("id=" + GetId(fpl));
                }
            }

            return GenerateMovie("id=" + id);
        }

        private string GetId(string fpl)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                WebClient webClient = new WebClient();

                using (Stream stream = webClient.OpenRead("http://crackle.com/app/Playlist.ashx?id=" + fpl))
                {
                    xmlDocument.Load(stream);
                }

                // ChildNodes[1] is the second top-level node, so one node such as an XML
                // declaration is expected before the element holding the attributes.
                string tn = xmlDocument.ChildNodes[1].Attributes["tn"].Value;

                string id = new Regex(@"\d{7}").Match(tn).Value;

                return id;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Movie GenerateMovie(string idParam)
        {
            if (string.IsNullOrEmpty(idParam))
            {
                return null;
            }

            try
            {
                Movie movie = new Movie();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                WebClient webClient = new WebClient();

                using (Stream stream = webClient.OpenRead("http://crackle.com/App/VidDetails.ashx?flags=-1&" + idParam))
                {
                    xmlDocument.Load(stream);
                }

                // The server index is incremented and padded to two digits: m="4" gives media05,
                // m="9" gives media10.
                int m = int.Parse(xmlDocument.ChildNodes[1].Attributes["m"].Value) + 1;
                movie.MovieUrl = "http://media" + (m > 9 ? m.ToString() : "0" + m.ToString()) + ".crackle.com/" +
                                 xmlDocument.ChildNodes[1].Attributes["p"].Value + "c400.flv";

                movie.Name = xmlDocument.ChildNodes[1].Attributes["t"].Value;
                movie.Description = xmlDocument.ChildNodes[1].Attributes["d"].Value;

                return movie;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
