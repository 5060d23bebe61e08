/*
 * Finds a video key in the page, requests a player data feed for it and reads the media path,
 * title and description out of that feed. GetMovie only extracts the key and hands it, with the
 * page URL, to GenerateMovie. GenerateMovie builds the request URL, patches the response text so
 * it parses as XML, and returns null on any exception.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.Net;

namespace MovieFinder.ExtendedSolutions
{
    public class StreetFireSolution
    {
        public Movie GetMovie(string url, string pageContent)
        {
            Match match;
            Regex videoRegex;
            try
            {
                string video;

                // Captures the text between "video=" and the next "&"; with no match the key is
                // empty and GenerateMovie returns null.
                videoRegex = new Regex(@"video=(.+?)&");
                match = videoRegex.Match(pageContent);
                video = match.Groups[1].Value;

                return GenerateMovie(video, url);
            }
            catch (Exception)
            {
                return null;
            }

        }

        public Movie GenerateMovie(string video, string url)
        {
            if (string.IsNullOrEmpty(video))
            {
                return null;
            }

            try
            {
                Movie movie = new Movie();

                // The page url is escaped into the query twice, as both the connection url and
                // domain, so its own query and fragment stay inside the playerinfo value.
                string xmlUrl = "http://videos.streetfire.net/handlers/" +
                    "SFAsysPlayer_GetData.ashx?playerinfo" +
                    "={%20id:%27null%27,%20mode:%27stdvideo_from_id%27,%20note:%27true%27,%20pno:%27-1%27,%20cfg:%" +
                    "274482%27,%20playlistid:%27-1%27,%20video:%27" + video +
                    "%27,%20album:%27null%27,%20photo:%27null%27,%20overlay:%27null%27,%20conurl:%27" + Uri.EscapeDataString(url) +
                    "%27,%20condomain:%27" + Uri.EscapeDataString(url) + "%27,%20watchedlist:%27%27%20}";

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;

                HttpWebRequest httpWebRequest =
                    (HttpWebRequest)WebRequest.Create(xmlUrl);
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                string content;
                using (WebResponse response = httpWebRequest.GetResponse())
                {
                    StreamReader streamReader =
                        new StreamReader(response.GetResponseStream());
                    content = streamReader.ReadToEnd();
                    streamReader.Close();
                }

                // Escapes every ampersand inside title elements that do not open with CDATA, so
                // LoadXml does not reject them: <title>A & B</title> becomes <title>A &amp;
                // B</title>.
                content = Regex.Replace(content, @"<title>(?!<\!\[CDATA).*?&.*?</title>", delegate(Match m)
                {
                    return m.Value.Replace("&", "&amp;");
                });

                xmlDocument.LoadXml(content);

                // Elements are looked up by qualified name; an absent one makes [0] null, so
                // InnerText throws and the catch returns null.
                movie.MovieUrl = xmlDocument.GetElementsByTagName("sf:mediapath")[0].InnerText;
                // Swaps the domain in the media path for the static host before it is returned.
                movie.MovieUrl = movie.MovieUrl.Replace("streetfire.net", "sfstatic.com");
                movie.Name = xmlDocument.GetElementsByTagName("media:title")[0].InnerText;
                movie.Name = ExtendedFinder.CleanString(movie.Name);
                movie.Description = xmlDocument.GetElementsByTagName("media:description")[0].InnerText;
                movie.Description = ExtendedFinder.CleanString(movie.Description);

                return movie;
            }
            catch (Exception)
            {
                return null;
            }            
        }
    }
}
