/*
 * Reads four player settings from a page and posts three of them to the site's lookup script. The
 * file name in the reply is then joined onto the fourth setting to form the movie URL. GetMovie
 * extracts user_id, clip_id, video_id and swfURL from addVariable calls, and GenerateMovie makes
 * the POST. A pattern that does not match yields an empty string, which makes GenerateMovie return
 * null; any exception does the same.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Net;
using System.IO;

namespace MovieFinder.ExtendedSolutions
{
    /// <summary>
    /// Allows extraction of movie object from xtube.com file.
    /// </summary>
    public class XTubeSolution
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
                // Each value must be quoted and free of whitespace, and it must follow the comma
                // and exactly one whitespace character, as in so_s.addVariable("user_id",
                // "20697");.
                string userID = new Regex("so_s\\.addVariable\\(\"user_id\",\\s\"(\\S+?)\"\\);").Match(pageContent).Groups[1].Value;
                string clipID = new Regex("so_s\\.addVariable\\(\"clip_id\",\\s\"(\\S+?)\"\\);").Match(pageContent).Groups[1].Value;
                string videoID = new Regex("so_s\\.addVariable\\(\"video_id\",\\s\"(\\S+?)\"\\);").Match(pageContent).Groups[1].Value;
                string swfURL = new Regex("so_s\\.addVariable\\(\"swfURL\",\\s\"(\\S+?)\"\\);").Match(pageContent).Groups[1].Value;

                return GenerateMovie(userID, clipID, videoID, swfURL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Generates movie from supplied parameters.
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="clipID"></param>
        /// <param name="videoID"></param>
        /// <param name="swfURL"></param>
        /// <returns></returns>
        public Movie GenerateMovie(string userID, string clipID, string videoID, string swfURL)
        {
            if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(clipID) || string.IsNullOrEmpty(videoID) || string.IsNullOrEmpty(swfURL))
            {
                return null;
            }

            try
            {
                Movie movie = new Movie();

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://video2.xtube.com/find_video.php");

                // set parameters
                //user_id=20697&clip_id=13281291&video_id=188855

                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                StreamWriter writer = new StreamWriter(request.GetRequestStream());
                // Closing the writer flushes the form body and closes the request stream, which
                // has to happen before GetResponse is called.
                writer.Write(string.Format("user_id={0}&clip_id={1}&video_id={2}", userID, clipID, videoID));
                writer.Close();

                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    string content = reader.ReadToEnd();

                    //file=content/20080125/2cb2e683/3dda03a6.flv&filename=3dda03a6.flv&lq=0

                    string fileName = new Regex("filename=(.+?)(?:&|$)").Match(content).Groups[1].Value;
                    // For the reply 'file=a/b.flv&filename=b.flv&lq=0' the file name is 'b.flv'.
                    // It is appended straight after swfURL with no separator added.
                    if (string.IsNullOrEmpty(fileName))
                    {
                        return null;
                    }

                    movie.MovieUrl = swfURL + fileName;
                }

                // The reply carries no title, so the name and the description are fixed
                // placeholders.
                movie.Name = "unknown";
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
