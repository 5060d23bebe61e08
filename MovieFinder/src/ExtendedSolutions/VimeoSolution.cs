/*
 * Builds a direct video URL from the JSON-like config embedded in a page. It cuts out the config
 * and its video section, takes the signature and timestamp from the config and the clip id and
 * title from the video section, picks a quality and formats a redirect URL. That URL is requested
 * without following redirects, and the reply's Location header becomes the movie URL. The regexes
 * are shared static compiled fields, and any missing required value or failed request makes
 * GetMovie return null.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;

namespace MovieFinder.ExtendedSolutions
{
    public class VimeoSolution
    {
        public Movie GetMovie(string url, string pageContent, bool hdIfPossible)
        {
            //getting config section
            Match match = configSectionRegex.Match(pageContent);
            if (!match.Success)
                return null;

            string configSectionContent = match.Groups[1].Value;

            if (string.IsNullOrEmpty(configSectionContent))
                return null;

            //getting video section
            match = videoSectionRegex.Match(configSectionContent);
            if (!match.Success)
                return null;

            string videoSectionContent = match.Groups[1].Value;

            if (string.IsNullOrEmpty(videoSectionContent))
                return null;

            //getting files section (for quality determining)
            string filesSectionContent = null;
            // The files section is optional; without it the quality comes from hdIfPossible alone.
            match = filesSectionRegex.Match(configSectionContent);
            if (match.Success)
                filesSectionContent = match.Groups[1].Value;

            //getting signature
            string signature = null;
            match = signatureRegex.Match(configSectionContent);
            if (match.Success)
                signature = match.Groups[1].Value;

            if (string.IsNullOrEmpty(signature))
                return null;

            //getting timestamp
            string timestamp = null;
            match = timestampRegex.Match(configSectionContent);
            if (match.Success)
                timestamp = match.Groups[1].Value;

            if (string.IsNullOrEmpty(timestamp))
                return null;

            //getting id
            string id = null;
            match = idRegex.Match(videoSectionContent);
            if (match.Success)
                id = match.Groups[1].Value;

            if (string.IsNullOrEmpty(id))
                return null;

            //determinig quality
            bool? hdPresent, sdPresent;
            string quality = null;
            
            // When the files section names "hd" or "sd", the preferred one is taken if listed and
            // the other otherwise; e.g. hdIfPossible true with only "sd" listed gives "sd". With
            // neither listed, quality stays null and the fallback below applies.
            if(!string.IsNullOrEmpty(filesSectionContent))
            {
                hdPresent = filesSectionContent.Contains("\"hd\"");
                sdPresent = filesSectionContent.Contains("\"sd\"");
                if(hdPresent.Value || sdPresent.Value)
                {
                    if (hdIfPossible)
                        quality = hdPresent.Value ? "hd" : "sd";
                    else
                        quality = sdPresent.Value ? "sd" : "hd";
                }
            }

            if(quality == null)
                quality = hdIfPossible ? "hd" : "sd";

            //getting title
            string title = null;
            match = titleRegex.Match(videoSectionContent);
            if (match.Success)
                title = match.Groups[1].Value;

            //constructing actual movie url
            string actualMovieUrlString = @"http://player.vimeo.com/play_redirect" +
                                          @"?clip_id={0}" +
                                          @"&sig={1}" +
                                          @"&time={2}" +
                                          @"&quality={3}" +
                                          @"&type=moogaloop_local" +
                                          @"&embed_location=";

            // The placeholders take id, signature, timestamp and quality in that order, e.g.
            // clip_id=123&sig=abc&time=1300000000&quality=hd.
            string actualMovieUrl = string.Format(actualMovieUrlString, id, signature, timestamp, quality);

            if (string.IsNullOrEmpty(actualMovieUrl))
                return null;

            //determining direct url (302 redirect, yes)
            string movieUrl = null;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(actualMovieUrl);

                Random random = new Random();
                httpWebRequest.UserAgent =
                    random.Next(0, 1) == 0 ?
                    @"Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; WOW64; Trident/4.0; GTB6.6; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; InfoPath.2; .NET4.0C; .NET4.0E; FDM)" :
                    @"Mozilla/5.0 (Windows; U; Windows NT 6.1; ru; rv:1.9.2.11) Gecko/20101012 Firefox/3.6.11;";

                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // Redirects are not followed, so the 302 reply itself, with its Location header,
                // is returned instead of the media body.
                httpWebRequest.AllowAutoRedirect = false;
                httpWebRequest.Accept = "*/*";

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                string locationHeader = httpWebResponse.Headers[HttpResponseHeader.Location];
                if (!string.IsNullOrEmpty(locationHeader))
                    movieUrl = locationHeader;

                httpWebResponse.Close();
            }
            catch (Exception)
            {
                // Any error from creating or sending the request ends with null rather than
                // propagating.
                return null;
            }

            if (string.IsNullOrEmpty(movieUrl))
                return null;

            Movie movie = new Movie();
            movie.MovieUrl = movieUrl;
            movie.Name = !string.IsNullOrEmpty(title) ? title : "Unknown";
            movie.Name = movie.Name.Replace("\\u2019", "'").Replace("\\u2013", "-");
            // No description is extracted, so the name doubles as the description.
            movie.Description = movie.Name;

            return string.IsNullOrEmpty(movie.MovieUrl) ? null : movie;
        }

        #region Private properties

        /// <summary>
        /// Each section pattern captures lazily up to its first closing delimiter: the config ends
        /// at the first "};", and a nested object inside the video or files section ends the
        /// capture at its first "}".
        /// </summary>
        static readonly Regex configSectionRegex = new Regex(@"{config:(.+?)};", RegexOptions.Compiled);
        static readonly Regex filesSectionRegex = new Regex("\"files\":{(.+?)}", RegexOptions.Compiled);
        static readonly Regex videoSectionRegex = new Regex("\"video\":{(.+?)}", RegexOptions.Compiled);
        static readonly Regex signatureRegex = new Regex(@"""signature"":""(.+?)""", RegexOptions.Compiled);
        /// <summary>
        /// Timestamp and id are bare numbers in the JSON, so only digits are captured.
        /// </summary>
        static readonly Regex timestampRegex = new Regex(@"""timestamp"":(\d+)", RegexOptions.Compiled);
        static readonly Regex idRegex = new Regex(@"""id"":(\d+)", RegexOptions.Compiled);
        static readonly Regex titleRegex = new Regex(@"""title"":""(.+?)""", RegexOptions.Compiled);

        #endregion
    }
}
