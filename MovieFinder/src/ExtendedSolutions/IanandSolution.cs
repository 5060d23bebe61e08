/*
 * Extracts a movie from an already downloaded page. A file=...flv address is used when present;
 * otherwise a YouTube embed is rewritten to a watch link and handed to YouTubeSolution. The page
 * title and the lblmessage span supply name and description, and GetMovie drops results without a
 * media address and fills an empty name or description with "Unknown".
 */
using System;
using System.Text.RegularExpressions;
using MovieFinder;
using MovieFinder.ExtendedSolutions;

namespace MovieFinder.ExtendedSolutions
{
  public class IanandSolution
  {
    /// <summary>
    /// url is not read; pageContent must be non-null because Regex.Match throws on null.
    /// </summary>
    public Movie GetMovie(string url, string pageContent, bool hdIfPossible)
    {
      Movie result = GenerateMovie(pageContent, hdIfPossible);
      
      if (result == null || string.IsNullOrEmpty(result.MovieUrl))
      {
        return null;
      }

      if (string.IsNullOrEmpty(result.Name)) { result.Name = "Unknown"; }
      if (string.IsNullOrEmpty(result.Description)) { result.Description = "Unknown"; }

      return result;
    }

    public Movie GenerateMovie(string pageContent, bool hdIfPossible)
    {
      Movie movie = new Movie();

      Regex regex = new Regex(@"file=(.*?\.flv)", RegexOptions.IgnoreCase);

      Match match = regex.Match(pageContent);

      // A failed match gives an empty string, not null, so the empty checks cover the no-match
      // case.
      movie.MovieUrl = match.Groups[1].Value;

      if(string.IsNullOrEmpty(movie.MovieUrl))
      {
        regex = new Regex(@"<param\s+name=""movie""\s+value=""(.+?)""", RegexOptions.Singleline);

        match = regex.Match(pageContent);
        string videoPage = match.Groups[1].Value;
        if (string.IsNullOrEmpty(videoPage) == false)
        {
          // An embed address such as host/v/abc becomes host/watch?v=abc on the same host.
          regex = new Regex(@"^(http://.+?youtube.com/)v/(.+)");
          match = regex.Match(videoPage);
          if (match.Success)
          {
            string url = match.Groups[1].Value + @"watch?v=" + match.Groups[2].Value;
            return new YouTubeSolution().GetMovie(url, pageContent, hdIfPossible);
          }
        }
      }

      regex = new Regex(@"<title>\s*(.+?)\s*?</title>", RegexOptions.Singleline);
      match = regex.Match(pageContent);
      movie.Name = match.Groups[1].Value;

      regex = new Regex(@"<span id=""lblmessage"">\s*?(.+?)\s*?</span>", RegexOptions.Singleline);
      match = regex.Match(pageContent);
      movie.Description = match.Groups[1].Value;

      return movie;
    }

    public string GetFlashVar(string flashVars, string varName, bool allowNull, bool unescape)
    {
      // Reads varName=value from an &-separated string, stopping at the next & or the end, and
      // percent-decodes the value when unescape is set. A missing variable gives null or empty
      // according to allowNull.
      Regex regex = new Regex(@"(?:&|^)" + varName + @"=(.+?)(?:&|$)");
      Match match = regex.Match(flashVars);
      if (match.Success)
      {
        String result = match.Groups[1].Value;
        if (result == null) return allowNull ? null : string.Empty;
        return unescape ? Uri.UnescapeDataString(result) : result;
      }
      else
      {
        return allowNull ? null : string.Empty;
      }
    }
  }
}
