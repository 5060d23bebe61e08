/*
 * Resolves a Dailymotion video link to a Movie that holds a direct media address, a name and a
 * description. GetMovie downloads the video page itself, either from the given link or from a page
 * address built out of a videoId parameter. It then tries two extractors in turn: one reads the
 * URL-encoded "sequence" player variable and picks a quality, and the other follows an embedded
 * Tvigle player to its XML descriptor. Both extractors use GetPageContent for downloads and
 * HexToInt for escape decoding. A step that finds nothing returns null, while network errors from
 * downloads propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MovieFinder.ExtendedSolutions
{
  public class DailyMotionSolution
  {
    /// <summary>
    /// Returns null when the link fits none of the three link patterns or neither extractor finds a
    /// media address; an empty url throws ArgumentException.
    /// </summary>
    public Movie GetMovie(string url, string pageContent, bool hdIfPossible)
    {
      if (string.IsNullOrEmpty(url)) throw new ArgumentException("url");
      // Page content from the caller is refused with NotSupportedException, so callers must pass
      // null or empty and let this method download the page.
      if (!string.IsNullOrEmpty(pageContent)) throw new NotSupportedException();

      // Trimming is needed because every link pattern is anchored with ^ and $ and allows no
      // whitespace.
      url = url.Trim();

      if (regularUrlRegex.IsMatch(url) || alternativeUrlRegex.IsMatch(url))
      {
        pageContent = GetPageContent(url);
      }
      else
      {
        // Links of any other form must carry a videoId query parameter, whose value up to the next
        // &, # or end of string becomes the id.
        var match = byIdUrlRegex.Match(url);
        if (match.Success == false) return null;
        string id = match.Groups[1].Value;

        if (string.IsNullOrEmpty(id)) return null;

        string videoUrl = GetVideoUrl(id);
        pageContent = GetPageContent(videoUrl);
      }

      if (string.IsNullOrEmpty(pageContent)) return null;

      // The sequence extractor runs first; the Tvigle extractor, which needs a second download, is
      // tried only when the first returns null.
      return TrySequenceMethod(pageContent, hdIfPossible) ??
             TryTvigleMethod(pageContent);
    }

    private static string GetVideoUrl(string id)
    {
      if (string.IsNullOrEmpty(id)) throw new ArgumentException("id");
      return string.Format("http://www.dailymotion.com/video/{0}", id);
    }

    /// <summary>
    /// Captures the quoted second argument of an addVariable("sequence", ...) call in the page
    /// script; the capture is still URL-encoded and is decoded by TrySequenceMethod.
    /// </summary>
    private static readonly Regex sequenceRegex = new Regex(
      "\\.addVariable\\(\"sequence\"\\s*?,\\s*?\"(\\S+?)\"\\)", RegexOptions.Compiled);

    /// <summary>
    /// Reads prt and id from the Tvigle SWFObject embed, uses them to fetch an XML descriptor, and
    /// takes that XML's videoLink attribute as the movie address. A missing or empty value at any
    /// stage yields null. The first name attribute in the XML supplies both name and description,
    /// falling back to "Unknown".
    /// </summary>
    private static Movie TryTvigleMethod(string pageContent)
    {
      if (string.IsNullOrEmpty(pageContent)) return null;

      Match prtMatch = tviglePrtRegex.Match(pageContent);
      if (prtMatch.Success == false) return null;

      string prt = prtMatch.Groups[1].Value;
      if (string.IsNullOrEmpty(prt)) return null;

      // prt and id are matched separately, so they may appear in either order in the embed's query
      // string.
      Match idMatch = tvigleIdRegex.Match(pageContent);
      if (idMatch.Success == false) return null;

      string id = idMatch.Groups[1].Value;
      if (string.IsNullOrEmpty(id)) return null;

      string xmlUrl = GetTvigleXmlUrl(prt, id);

      string xmlPageContent = GetPageContent(xmlUrl);
      if (string.IsNullOrEmpty(xmlPageContent)) return null;

      Match videoLinkMatch = tvigleVideoLinkRegex.Match(xmlPageContent);
      if (videoLinkMatch.Success == false) return null;
      string movieUrl = videoLinkMatch.Groups[1].Value;
      if (string.IsNullOrEmpty(movieUrl)) return null;

      string title = null;
      Match titleMatch = tvigleNameRegex.Match(xmlPageContent);
      if (titleMatch.Success)
        title = titleMatch.Groups[1].Value;

      if (string.IsNullOrEmpty(title))
        title = "Unknown";

      var movie = new Movie();
      movie.MovieUrl = movieUrl;
      movie.Name = title;
      movie.Description = title;

      return movie;
    }

    private static string GetTvigleXmlUrl(string prt, string id)
    {
      if (string.IsNullOrEmpty(prt)) throw new ArgumentException("prt");
      if (string.IsNullOrEmpty(id)) throw new ArgumentException("id");
      return string.Format("http://pub.tvigle.ru/xml/index.php?prt={0}&id={1}&mode=1", prt, id);
    }

    private static readonly Regex regularUrlRegex = new Regex(
      @"^http://(?:www\.)?dailymotion.com/video/\S+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex alternativeUrlRegex = new Regex(
      @"^http://(?:www\.)?dailymotion.com/\S+?/video/\S+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex byIdUrlRegex = new Regex(
      @"^http://(?:www\.)?dailymotion.com/\S*?(?#|?|&)videoId=(\S+?)(?:$|&|#)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// prt must be lowercase hex digits and id, in the next pattern, decimal digits; either may be
    /// the first query parameter or follow others.
    /// </summary>
    private static readonly Regex tviglePrtRegex = new Regex(
      @"SWFObject\(""http://pub\.tvigle\.ru/\S+?\.swf\?(?:\S+&)?prt=([0-9a-f]+)(?:&)?\S*?""", RegexOptions.Compiled);

    private static readonly Regex tvigleIdRegex = new Regex(
      @"SWFObject\(""http://pub\.tvigle\.ru/\S+?\.swf\?(?:\S+&)?id=(\d+)(?:&)?\S*?""", RegexOptions.Compiled);

    private static readonly Regex tvigleVideoLinkRegex = new Regex(
      @"videoLink=""(\S+?)""", RegexOptions.Compiled);

    private static readonly Regex tvigleNameRegex = new Regex(
      @"name=""(.*?)""", RegexOptions.Compiled);

    /// <summary>
    /// Decodes the sequence variable into text of "key":"value" pairs, then reads the SD, HQ and
    /// HD720 address keys. With hdIfPossible the order tried is hd720URL, hqURL, sdURL, otherwise
    /// the reverse. For example, hdIfPossible true with hd720URL absent and hqURL present gives the
    /// hqURL value. Title and description each fall back to the other, and both become "Unknown"
    /// when both are empty.
    /// </summary>
    private static Movie TrySequenceMethod(string pageContent, bool hdIfPossible)
    {
      if (string.IsNullOrEmpty(pageContent)) return null;

      Match matchSequence = sequenceRegex.Match(pageContent);
      if (matchSequence.Success == false)
        return null;

      string flashVars;
      try
      {
        string sequenceParam = matchSequence.Groups[1].Value;
        // Any exception while decoding yields null instead of escaping GetMovie.
        flashVars = UrlDecode(sequenceParam, Encoding.UTF8);
      }
      catch (Exception)
      {
        return null;
      }

      if (string.IsNullOrEmpty(flashVars)) return null;

      string urlPart = GetParameterValue("sdURL", flashVars);
      string urlPartHq = GetParameterValue("hqURL", flashVars);
      string urlPartHq720 = GetParameterValue("hd720URL", flashVars);

      if (string.IsNullOrEmpty(urlPart) && string.IsNullOrEmpty(urlPartHq) && string.IsNullOrEmpty(urlPartHq720))
        return null;

      string urlEncoded = FirstNotNull(hdIfPossible
                                         ? new[] { urlPartHq720, urlPartHq, urlPart }
                                         : new[] { urlPart, urlPartHq, urlPartHq720 });

      if (string.IsNullOrEmpty(urlEncoded)) return null;

      string url = UnescapeSlashes(urlEncoded);
      var movie = new Movie();

      movie.MovieUrl = url;

      string title = GetParameterValue("videoTitle", flashVars);
      string description = GetParameterValue("videoDescription", flashVars);

      // JavaScript escapes are decoded first because DecodeJSString leaves \/ and \" in place, and
      // UnescapeSlashes later turns those into / and ".
      title = TryToDecodeJSString(title);
      description = TryToDecodeJSString(description);

      if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(description))
      {
        movie.Name = "Unknown";
        movie.Description = movie.Name;
      }
      else
      {
        if (string.IsNullOrEmpty(title)) title = description;
        if (string.IsNullOrEmpty(description)) description = title;

        movie.Name = UnescapeSlashes(title);
        movie.Description = UnescapeSlashes(description);
      }

      return movie;
    }

    private static string UnescapeSlashes(string sourceString)
    {
      // Only the escapes \/ and \" are handled; null passes through as null.
      return sourceString == null ? null : sourceString.Replace(@"\/", @"/").Replace(@"\""", @"""");
    }

    /// <summary>
    /// Null, empty input, or input that DecodeJSString throws on all give null, so a malformed
    /// title is treated like a missing one.
    /// </summary>
    private static string TryToDecodeJSString(string encodedString)
    {
      if (string.IsNullOrEmpty(encodedString)) return null;
      try
      {
        return DecodeJSString(encodedString);
      }
      catch (Exception)
      {
      }
      return null;
    }

    private static string GetParameterValue(string name, string content)
    {
      if (string.IsNullOrEmpty(name)) throw new ArgumentException("name");
      if (string.IsNullOrEmpty(content)) throw new ArgumentException("content");

      // Takes the shortest value whose closing quote is not preceded by a backslash, so escaped
      // quotes inside the value are kept. Only the first occurrence counts, and the name goes into
      // the pattern unescaped.
      var regex = new Regex(string.Format("\"{0}\":\"(.*?)(?<!\\\\)\"", name));
      Match match = regex.Match(content);

      if (match.Success == false) return null;

      string result = match.Groups[1].Value;
      return result;
    }

    /// <summary>
    /// Skips empty strings as well as null, so an empty quality entry falls through to the next
    /// candidate.
    /// </summary>
    private static string FirstNotNull(IEnumerable<string> array)
    {
      foreach (string s in array)
      {
        if (!string.IsNullOrEmpty(s)) return s;
      }
      return null;
    }

    /// <summary>
    /// Sends a GET with browser-like User-Agent and Accept headers and the current culture's
    /// language tag, and accepts gzip or deflate. It returns the whole body as text, or null when
    /// the response has no stream. Failures thrown by GetResponse are not caught here.
    /// </summary>
    private static string GetPageContent(string url)
    {
      var request = (HttpWebRequest)WebRequest.Create(url);

      request.UserAgent =
        "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; InfoPath.2; .NET CLR 3.5.21022)";
      request.Accept =
        "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-ms-application, application/vnd.ms-xpsdocument," +
        " application/xaml+xml, application/x-ms-xbap, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword," +
        " application/x-shockwave-flash, */*";

      request.Headers.Add(HttpRequestHeader.AcceptLanguage, CultureInfo.CurrentCulture.IetfLanguageTag);

      request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

      using (var response = request.GetResponse())
      {
        Stream s = response.GetResponseStream();
        if (s == null) return null;

        var reader = new StreamReader(s);

        string result = reader.ReadToEnd();

        reader.Close();
        s.Close();

        return result;
      }
    }

    private static string UrlDecode(string str, Encoding e)
    {
      if (str == null)
      {
        return null;
      }
      else
      {
        return UrlDecodeStringFromStringInternal(str, e);
      }
    }

    /// <summary>
    /// Raw bytes pile up until a char is added or the string is requested, then go through the
    /// encoding in one pass, so a multi-byte sequence split over several %XX escapes decodes as one
    /// character.
    /// </summary>
    private class UrlDecoder
    {
      private readonly int _bufferSize;
      /// <summary>
      /// Allocated on the first AddByte, so input without bytes never creates it.
      /// </summary>
      private byte[] _byteBuffer;
      private readonly char[] _charBuffer;
      private readonly Encoding _encoding;
      private int _numBytes;
      private int _numChars;

      internal UrlDecoder(int bufferSize, Encoding encoding)
      {
        _bufferSize = bufferSize;
        _encoding = encoding;
        _charBuffer = new char[bufferSize];
      }

      internal void AddByte(byte b)
      {
        if (_byteBuffer == null)
        {
          _byteBuffer = new byte[_bufferSize];
        }

        _byteBuffer[_numBytes++] = b;
      }

      internal void AddChar(char ch)
      {
        if (_numBytes > 0)
          FlushBytes();

        _charBuffer[_numChars++] = ch;
      }

      private void FlushBytes()
      {
        if (_numBytes > 0)
        {
          // GetChars appends after the chars already held, and resetting the count keeps the same
          // bytes from being converted twice.
          _numChars += _encoding.GetChars(_byteBuffer, 0, _numBytes, _charBuffer, _numChars);
          _numBytes = 0;
        }
      }

      internal string GetString()
      {
        if (_numBytes > 0)
          FlushBytes();

        if (_numChars > 0)
          return new string(_charBuffer, 0, _numChars);
        else
          return String.Empty;
      }
    }

    /// <summary>
    /// Walks the input once, sizing both buffers to its length. A + becomes a space, %uXXXX becomes
    /// one char, and %XX becomes one byte. Every char below 0x80 is also added as a byte so it
    /// decodes in order with neighbouring escaped bytes; for example %C3%A9 gives bytes C3 and A9,
    /// which UTF-8 turns into é. A % without valid hex digits after it, or too close to the end, is
    /// kept literally.
    /// </summary>
    private static string UrlDecodeStringFromStringInternal(string s, Encoding e)
    {
      int count = s.Length;
      var helper = new UrlDecoder(count, e);

      // go through the string's chars collapsing %XX and
      // appending each char as char, with exception of %XX constructs
      // that are appended as bytes

      for (var pos = 0; pos < count; pos++)
      {
        char ch = s[pos];

        if (ch == '+')
        {
          ch = ' ';
        }
        else if (ch == '%' && pos < count - 2)
        {
          // With fewer than five characters after the %, a %u prefix falls into the two-digit
          // branch, where 'u' is not hex, so the % is kept.
          if (s[pos + 1] == 'u' && pos < count - 5)
          {
            int h1 = HexToInt(s[pos + 2]);
            int h2 = HexToInt(s[pos + 3]);
            int h3 = HexToInt(s[pos + 4]);
            int h4 = HexToInt(s[pos + 5]);

            if (h1 >= 0 && h2 >= 0 && h3 >= 0 && h4 >= 0)
            {   // valid 4 hex chars
              ch = (char)((h1 << 12) | (h2 << 8) | (h3 << 4) | h4);
              pos += 5;

              // only add as char
              helper.AddChar(ch);
              continue;
            }
          }
          else
          {
            int h1 = HexToInt(s[pos + 1]);
            int h2 = HexToInt(s[pos + 2]);

            if (h1 >= 0 && h2 >= 0)
            {     // valid 2 hex chars
              var b = (byte)((h1 << 4) | h2);
              pos += 2;

              // don't add as char
              helper.AddByte(b);
              continue;
            }
          }
        }

        // The mask clears the low seven bits, so the test is true only for chars 0 to 0x7F.
        if ((ch & 0xFF80) == 0)
          helper.AddByte((byte)ch); // 7 bit have to go as bytes because of Unicode
        else
          helper.AddChar(ch);
      }

      return helper.GetString();
    }

    private static string DecodeJSString(string s)
    {
      if (string.IsNullOrEmpty(s) || !s.Contains(@"\")) return s;
      var sb = new StringBuilder();
      int len = s.Length;
      int i = 0;
      while (i < len)
      {
        char c = s[i];
        if (c == '\\')
        {
          if (i < len - 5 && s[i + 1] == 'u')
          {
            int h1 = HexToInt(s[i + 2]);
            int h2 = HexToInt(s[i + 3]);
            int h3 = HexToInt(s[i + 4]);
            int h4 = HexToInt(s[i + 5]);
            if (h1 >= 0 && h2 >= 0 && h3 >= 0 && h4 >= 0)
            {
              c = (char)(h1 << 12 | h2 << 8 | h3 << 4 | h4);
              i += 5;
              sb.Append(c);
              i++;
              continue;
            }
          }
          if (i < len - 3 && s[i + 1] == 'x')
          {
            int h1 = HexToInt(s[i + 2]);
            int h2 = HexToInt(s[i + 3]);
            if (h1 >= 0 && h2 >= 0)
            {
              c = (char)(h1 << 4 | h2);
              i += 3;
              sb.Append(c);
              i++;
              continue;
            }
          }
          if (i < len - 1)
          {
            if (s[i + 1] == 'n')
            {
              sb.Append("\n");
              i++;
              i++;
              continue;
            }
            if (s[i + 1] == '\\')
            {
              sb.Append(@"\");
              i++;
              i++;
              continue;
            }
          }
        }
        sb.Append(c);
        i++;
      }
      return sb.ToString();
    }

    /// <summary>
    /// Gives 0 to 15 for a hex digit in either case and -1 otherwise, which callers use to reject
    /// an escape.
    /// </summary>
    private static int HexToInt(char h)
    {
      if ((h >= '0') && (h <= '9'))
      {
        return h - '0';
      }
      else
      {
        if ((h >= 'a') && (h <= 'f'))
          return h - 'a' + 10;
        else
        {
          if ((h >= 'A') && (h <= 'F'))
            return h - 'A' + 10;
          else
            return -1;
        }
      }
    }
  }
}
