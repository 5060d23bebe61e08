/*
 * Maps the VideoFormat choices onto a YoutubeMovie's format map to test whether a format is
 * available and to build download addresses. The map is a comma-separated list of 'number|url'
 * entries. GetFormats splits it and reads the numbers, and GetUrlByFormat returns the url of the
 * entry with the wanted number. When an entry is missing, the get_video query address built from
 * the video id and token is used instead. As a result, GetMovieByFormat sets a URL for each
 * VideoFormat value.
 */
using System;
using System.Collections.Generic;
using System.Web;
using MovieFinder;

namespace MovieFinder.Tools
{
    /// <summary>
    /// Implements commonly used methods in YouTube parsing script.
    /// </summary>
    public class YouTubeTools
    {
        /// <summary>
        /// YouTube video formats in order required.
        /// </summary>
        public enum VideoFormat
        {
            Flv,
            FlvHQ1,
            FlvHQ2,
            Mp4HQ,
            Mp4HD
        }

        /// <summary>
        /// Checks whether specified format is present in the youtube movie object.
        /// </summary>
        /// <param name="ytMovie"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static bool CheckFormat(YoutubeMovie ytMovie, VideoFormat format)
        {
            // FlvHQ1, FlvHQ2 and Mp4HD need entries 34, 35 and 22 in the map. Mp4HQ relies on the
            // movie's Mp4Present flag, and plain Flv is always reported present.
            if (format == VideoFormat.FlvHQ1)
            {
                return GetFormats(ytMovie).Contains(34);
            }
            else if (format == VideoFormat.FlvHQ2)
            {
                return GetFormats(ytMovie).Contains(35);
            }
            else if (format == VideoFormat.Mp4HQ)
            {
                return ytMovie.Mp4Present;
            }
            else if (format == VideoFormat.Mp4HD)
            {
                return GetFormats(ytMovie).Contains(22);
            }
            else if (format == VideoFormat.Flv)
            {
                return true;
            }
            return false;
        }

        public static Movie GetMovieByFormat(YoutubeMovie ytMovie, VideoFormat format)
        {
            Movie movie = new Movie();
            if (format == VideoFormat.FlvHQ1)
            {
                movie.MovieUrl = GetUrlByFormat(ytMovie, 34);
            }
            if (format == VideoFormat.FlvHQ2)
            {
                movie.MovieUrl = GetUrlByFormat(ytMovie, 35);
            }
            if (format == VideoFormat.Mp4HQ)
            {
                // Mp4HQ is never looked up in the map; it is the query address with '&fmt=18'
                // appended.
                movie.MovieUrl = GetQueryUrl(ytMovie) + "&fmt=18";
            }
            if (format == VideoFormat.Mp4HD)
            {
                movie.MovieUrl = GetUrlByFormat(ytMovie, 22);
            }

            if (format == VideoFormat.Flv)
            {
                movie.MovieUrl = GetQueryUrl(ytMovie);
            }

            movie.Description = ytMovie.Description;
            movie.Name = ytMovie.Title;

            return movie;
        }

        public static string GetQueryUrl(YoutubeMovie ytMovie)
        {
            return String.Format("http://www.youtube.com/get_video?video_id={0}&t={1}", ytMovie.VideoId, ytMovie.Token);
        }

        /// <summary>
        /// Splits the format url map into its comma separated entries.
        /// </summary>
        /// <param name="fmtUrlMap"></param>
        /// <returns></returns>
        public static List<string> GetFormats(string fmtUrlMap)
        {
            List<string> formatsDescription = new List<string>();
            if (!string.IsNullOrEmpty(fmtUrlMap))
            {
                // Empty entries are dropped, so 'a,,b' gives two items. A null or empty map gives
                // an empty list.
                string[] urlSet = fmtUrlMap.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                return new List<string>(urlSet);
            }
            return formatsDescription;
        }

        public static string GetUrlByFormat(YoutubeMovie ytMovie, int format)
        {
            List<string> fmtUrlSet = GetFormats(ytMovie.FmtUrlMap);

            foreach (string fmtString in fmtUrlSet)
            {
                // The '|' in the prefix keeps format 2 from matching an entry that starts with
                // '22|'. For '34|u1,22|u2' and format 22 the result is 'u2', since the url is
                // everything after the first '|'.
                if (fmtString.StartsWith(format.ToString() + "|"))
                {
                    return fmtString.Substring(fmtString.IndexOf('|') + 1);
                }
            }
            return GetQueryUrl(ytMovie);
        }

        public static List<int> GetFormats(YoutubeMovie ytMovie)
        {
            List<int> formats = new List<int>();

            List<string> fmtUrlSet = GetFormats(ytMovie.FmtUrlMap);
            foreach (string fmtString in fmtUrlSet)
            {
                // Entries without '|', or with a prefix that is not a number, are skipped, so
                // '34|u1,x|u2,bad' gives [34].
                if (fmtString.Contains("|"))
                {
                    string fmt = fmtString.Substring(0, fmtString.IndexOf('|'));

                    try
                    {
                        formats.Add(Int32.Parse(fmt));
                    }
                    catch (Exception) { }
                }
            }

            return formats;
        }
    }

}
