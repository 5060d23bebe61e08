/*
 * Turns a video page URL into a Movie by reading the document id from the URL, asking the site's
 * docinfo service about it, and picking the first video link out of the reply. GetMovie pulls the
 * id, GetGoogleRequestUrl wraps it in the query the service expects, and the reply text is
 * searched with regular expressions for the title, the description and the video links. The page
 * content passed in is not read; every value comes from the service reply. Null is returned when
 * no id or no link is found.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Net;
using System.IO;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Allows extraction of movie object from video.google.com file.
    /// </summary>
    public class GoogleVideoSolution
    {
        /// <summary>
        /// Gets the google request url from id string.
        /// </summary>
        /// <param name="docIdString"></param>
        /// <returns></returns>
        private string GetGoogleRequestUrl(string docIdString)
        {
            //"http://video.google.com/videoplay?docid=-1473847105436553302&hl=en"
            //http://video.google.com/docinfo?%7B%22docid%22%3A%22-80500194995926504%22%2C%22hl%22%3A%22en%22%2C%22title_len%22%3A128%2C%22desc_len%22%3A1024%7D

            string docString = "{\"docid\":\"" + docIdString + "\",\"hl\":\"en\",\"title_len\":128,\"desc_len\":1024}";
            // The whole JSON query is percent-encoded, so braces, quotes, colons and commas become
            // escapes such as %7B and %22. The id is inserted as given, so a leading minus sign
            // stays as it is.
            return ("http://video.google.com/docinfo?" + Uri.EscapeDataString(docString));
        }

        /// <summary>
        /// Generates movie object from url and webpage content.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pageContent"></param>
        /// <returns></returns>
        public Movie GetMovie(string url, string pageContent)
        {
            //http://video.google.com/videoplay?docid=6694191337121926990

            string docID = null;
			// The lazy group stops at the first '&' or at the end, so 'docid=-1473&hl=en' gives
			// '-1473'.
			Regex docIdRegex = new Regex("docid=(.+?)(?:$|&)");
			Match docIdMatch = docIdRegex.Match(url);

            if (!docIdMatch.Success || string.IsNullOrEmpty(docIdMatch.Groups[1].Value))
            {
				// This fallback is used only when no docid value is found, and the vid parameter
				// must follow '?' or '&'.
				Regex vidIdRegex = new Regex("(?:&|\\?)vid=(.+?)(?:$|&)");
				Match vidIdMatch = vidIdRegex.Match(url);

				if (!vidIdMatch.Success || string.IsNullOrEmpty(vidIdMatch.Groups[1].Value))
				{
					return null;
				}

				docID = vidIdMatch.Groups[1].Value;
            }
			else
			{
				docID = docIdMatch.Groups[1].Value;
			}

            // A failing request throws out of GetMovie, because no error is caught here.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GetGoogleRequestUrl(docID));
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            string content;
            using (WebResponse response = request.GetResponse())
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());

                content = reader.ReadToEnd();
                reader.Close();
            }

            string description = ExtendedFinder.GetRegExResult("\"Description\":\"(.+?)\",", content, false);
            string title = ExtendedFinder.GetRegExResult("\"Title\":\"(.+?)\",", content, false);

            #region Cluster all present movies separated by formats
            List<string> deserializationList = new List<string>();
            // Each link runs up to the next literal backslash in the reply. Only the first
            // non-empty one becomes the movie URL, and it is percent-decoded once.
            Regex regex = new Regex("videoUrl=(.+?)\\\\");
            for (Match match = regex.Match(content); match.Success; match = match.NextMatch())
            {
                if (!string.IsNullOrEmpty(match.Groups[1].Value))     //avoid empty strings
                {
                    deserializationList.Add(match.Groups[1].Value);
                }
            }
            #endregion

            if (deserializationList.Count == 0)
            {
                return null;
            }

            Movie movie = new Movie();
            movie.MovieUrl = Uri.UnescapeDataString(deserializationList[0]);
            movie.Name = title;
            movie.Description = description;

            return movie;
        }
    }

}
