/*
 * Scrapes a video page's inline script and markup for the pieces of a direct movie URL, a title
 * and a description; the url argument is not used. Each URL piece is found with a regex tried with
 * one quote style and then the other. A missing URL piece makes GetMovie return null, while a
 * missing title or description falls back to "Unknown".
 */
using System;
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
    public class BreakSolution
    {
        public Movie GetMovie(string url, string pageContent)
        {
            Movie movie = new Movie();

            Regex regex = new Regex(@"sGlobalFileName\s*?=\s*?'(.+?)'");
            Match match = regex.Match(pageContent);
            if (!match.Success)
            {
                regex = new Regex(@"sGlobalFileName\s*?=\s*?""(.+?)""");
                match = regex.Match(pageContent);
            }

            if (!match.Success)
            {
                return null;
            }

            string globalFileName = match.Groups[1].Value;

            regex = new Regex(@"var\s+?videoPath\s*?=\s*?sGlobalFileName\s*?\+\s*?'(.+?)'\s*?;");
            match = regex.Match(pageContent);
            if (!match.Success)
            {
                regex = new Regex(@"var\s+?videoPath\s*?=\s*?sGlobalFileName\s*?\+\s*?""(.+?)""\s*?;");
                match = regex.Match(pageContent);
            }
            
            if (!match.Success)
            {
                return null;
            }

            string videoPath = match.Groups[1].Value;

            regex = new Regex("flashVars.icon\\s*?=\\s*?\"(.+?)\"");
            match = regex.Match(pageContent);
            if (!match.Success)
            {
                regex = new Regex("flashVars.icon\\s*?=\\s*?'(.+?)'");
                match = regex.Match(pageContent);
            }

            if (!match.Success)
            {
                return null;
            }

            string movieApiVersion = match.Groups[1].Value;

            movie.MovieUrl = globalFileName + videoPath + "?" + movieApiVersion;

            //parsing title
            regex = new Regex(@"<title>(.+?)(?:&nbsp;Video|\sVideo)?</title>");
            // Because the capture is lazy, a trailing " Video" or "&nbsp;Video" just before
            // </title> is left out of the name: "Cats Video" yields "Cats".
            match = regex.Match(pageContent);
            movie.Name = match.Success ? match.Groups[1].Value : "Unknown";

            //parsing description
            regex = new Regex("<meta\\s+name\\s*=\\s*\"description\"\\s+content\\s*=\\s*\"(.+?)\"\\s*/?>");
            match = regex.Match(pageContent);
            movie.Description = match.Success ? match.Groups[1].Value : "Unknown";
            // Decodes only these three entities; the next step then replaces each anchor with its
            // inner text, so links in the description become plain words.
            movie.Description = movie.Description.Replace("&eacute;", "e").Replace("&#39;", "'").Replace("&quot;", "\"");
            movie.Description = Regex.Replace(movie.Description, @"<a.+?>(.+?)</a>", m => m.Groups[1].Value);

            return movie;
        }
    }
}
