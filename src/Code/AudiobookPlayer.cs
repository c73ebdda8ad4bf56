/*
 * Builds album, artist and cover-image information for an audio file, first from its embedded tags
 * and then, for whatever is still missing, from a signed book search against Amazon's product
 * catalogue web service. DetectMediaInfo.GetInfoFromFile drives the flow. Tag data goes into a
 * MediaInfo, and when the tags fall short the file name is broken into a title and author guess.
 * AmazonSignedRequest turns that guess into a signed query URL, fetches the XML reply and pulls
 * out the first item's title, author and image URL. Covers from either source are written as JPEG
 * to the same Cover.jpg in the given application folder, so each lookup overwrites the last. The
 * catalogue step is skipped when the access key or secret key setting is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TagLib;
using File = TagLib.File;


namespace AudiobookPlayer.Code {

  public enum FileType {
    Audio,
    Image,
    Other
  }
#region DetectMediaInfo

  class DetectMediaInfo {
    /// <summary>
    /// Tags come first. The catalogue is searched when album or artist is empty, using a guess from
    /// the file name, or, with both present, only when no cover was found. A failed web call or
    /// unreadable reply in that step is not caught here and leaves this method as an exception.
    /// </summary>
    public static MediaInfo GetInfoFromFile(string fileName, string applicationPath) {
      MediaInfo info = new MediaInfo();
      FillInfoFromTagLib(fileName, info, applicationPath);
      if (IsAlbumOrArtistMissing(info)) {
        var parts = GetTitleAndArtist(fileName);
        // Searches into a separate MediaInfo so a value from the tags is kept; the catalogue only
        // fills what is empty.
        var newInfo = new MediaInfo();
        FillInfoFromAmazon(parts, applicationPath, newInfo);
        info.Album = string.IsNullOrEmpty(info.Album) ? newInfo.Album : info.Album;
        info.Artist = string.IsNullOrEmpty(info.Artist) ? newInfo.Artist : info.Artist;
        // A downloaded cover wins over an embedded one; both were saved to the same Cover.jpg, so
        // after a successful download the file on disk already holds the downloaded image.
        info.ArtFileName = newInfo.ArtFileName ?? info.ArtFileName;
        if (string.IsNullOrEmpty(info.Album)) {
          // Last resort so that Album is never empty: it is the path exactly as passed in, not
          // just the bare name.
          info.Album = fileName;
        }
      } else if (IsCoverMissing(info)) {
        // Only the cover is copied back below, so the album and artist from the tags stay even
        // though the search overwrites newInfo's copies.
        var newInfo = new MediaInfo {Album = info.Album, Artist = info.Artist};
        // Laid out as {album, artist}, so FillInfoFromAmazon first searches with the artist as
        // title and the album as author. It swaps them when the returned author equals the tag
        // artist.
        string[] parts = {info.Album, info.Artist};
        FillInfoFromAmazon(parts, applicationPath, newInfo);
        if (!string.IsNullOrEmpty(newInfo.ArtFileName)) {
          info.ArtFileName = newInfo.ArtFileName;
        }
      }
      return info;
    }

    private static void FillInfoFromAmazon(string[] parts, string applicationPath, MediaInfo info) {
      // Without both keys no request can be signed, and a file name of digits alone leaves nothing
      // to search for, so info is returned untouched.
      if (AmazonKeysNotFilled() || parts.Length == 0) {
        return;
      }
      string url;
      var req = new AmazonSignedRequest(Properties.Settings.Default.awsAccessKey,
                                        Properties.Settings.Default.awsSecretKey,
                                        Properties.Settings.Default.awsLocation);
      // The out arguments write straight into MediaInfo's Album and Artist, which must therefore
      // be fields, not properties. The last part is sent as the title and the first as the author;
      // with a one-part name the author is null and is left out of the query.
      req.FindBookByTitle(parts[1], parts[0], out info.Album, out info.Artist, out url);
      // If the author found equals what was sent as the title, the guess had the parts reversed,
      // so the search is repeated swapped and its results replace the first ones.
      if (ArePartsSwitched(parts, info)) {
        req.FindBookByTitle(parts[0], parts[1], out info.Album, out info.Artist, out url);
      }
      if (!string.IsNullOrEmpty(url)) {
        // Same fixed path as GetAlbumArt, so a downloaded cover replaces an embedded one on disk.
        string fileName = Path.Combine(applicationPath, "Cover.jpg");
        var downloaded = LoadImageFromUrl(url, fileName);
        if (downloaded) {
          info.ArtFileName = fileName;
        }
      }
    }

    private static bool AmazonKeysNotFilled() {
      return string.IsNullOrEmpty( Properties.Settings.Default.awsAccessKey) ||
             string.IsNullOrEmpty( Properties.Settings.Default.awsSecretKey);
    }

    private static bool ArePartsSwitched(string[] parts, MediaInfo info) {
      if (parts[1] == info.Artist && !string.IsNullOrEmpty(parts[0])) {
        return true;
      }
      return false;
    }

    private static bool IsAlbumOrArtistMissing(MediaInfo info) {
      return string.IsNullOrEmpty(info.Album) || string.IsNullOrEmpty(info.Artist);
    }

    private static bool IsCoverMissing(MediaInfo info) {
      return string.IsNullOrEmpty(info.ArtFileName);
    }

    /// <summary>
    /// Turns a file name into an {author, title} guess. Example: "01 - Author - Title -
    /// Unabridged.mp3" becomes "Author - Title - Unabridged" once the digits and edge characters
    /// go. It then splits on '-' into three parts, loses "Unabridged" and returns {"Author",
    /// "Title"}. A hyphen inside a title splits it too.
    /// </summary>
    private static string[] GetTitleAndArtist(string filename) {
      filename = RemoveDigitsAndTrim(filename);
      var parts = new List<string>(filename.Split(new[] {'-'}, StringSplitOptions.RemoveEmptyEntries));
      TrimParts(parts);
      RemoveEmptyParts(parts);
      ForceTwoParts(parts);
      return parts.ToArray();
    }

    private static string RemoveDigitsAndTrim(string fileName) {
      string filename = Path.GetFileNameWithoutExtension(fileName);
      // Removes every run of digits, including digits inside words, so "Book2" turns into "Book".
      filename = Regex.Replace(filename, @"\d+", "");
      filename = filename.Trim(' ', '/', '*', '-', '\\');
      return filename;
    }


    private static void TrimParts(List<string> parts) {
      for (var i = 0; i < parts.Count; i++) {
        parts[i] = parts[i].Trim();
      }
    }

    private static void RemoveEmptyParts(List<string> parts) {
      var i = 0;
      while (i < parts.Count) {
        if (string.IsNullOrEmpty(parts[i])) {
          parts.RemoveAt(i);
        } else if (parts[i].ToLower() == "unabridged" || parts[i].ToLower() == "abridged") {
          parts.RemoveAt(i);
        } else {
          // The index only advances when nothing was removed, because RemoveAt shifts the next
          // element into position i.
          i++;
        }
      }
    }

    /// <summary>
    /// With one part, a null author is put in front so the single part becomes the title at index
    /// 1. With more than two, middle parts are dropped so the first and last remain, e.g. {A, B, C}
    /// becomes {A, C}. An empty list stays empty, which FillInfoFromAmazon treats as nothing to
    /// search.
    /// </summary>
    private static void ForceTwoParts(List<string> parts) {
      if (parts.Count == 1) {
        parts.Insert(0, null);
      }
      while (parts.Count > 2) {
        parts.RemoveAt(1);
      }
    }

    /// <summary>
    /// Any failure while reading the file or saving its art is swallowed. Info keeps whatever was
    /// filled before the error, and the empty fields then trigger the catalogue lookup.
    /// </summary>
    private static void FillInfoFromTagLib(string fileName, MediaInfo info, string applicationPath) {
      try {
        var file = File.Create(fileName);
        if (file.Tag != null) {
          info.Album = file.Tag.Album;
          if (file.Tag.AlbumArtists != null) {
            // Several album artists are joined with commas; an empty array yields "", which still
            // counts as missing.
            info.Artist = string.Join(",", file.Tag.AlbumArtists);
          }
          GetAlbumArt(file, info, applicationPath);
        }
      } catch (Exception) {
      }
    }

    /// <summary>
    /// Re-encodes the downloaded image as JPEG at fileName. Returns false when any step throws,
    /// such as a failed request or data that is not an image.
    /// </summary>
    private static bool LoadImageFromUrl(string url, string fileName) {
      try {
        var request = WebRequest.Create(url);
        using (HttpWebResponse response = (HttpWebResponse) request.GetResponse()) {
          if (response.StatusCode == HttpStatusCode.OK) {
            Stream inputStream = response.GetResponseStream();
            using (Image image = Image.FromStream(inputStream)) {
              image.Save(fileName, ImageFormat.Jpeg);
            }
          }
        }
      } catch (Exception) {
        return false;
      }
      return true;
    }

    private static void GetAlbumArt(File file, MediaInfo info, string applicationPath) {
      // Only the first embedded picture is used; it is decoded and re-saved as JPEG whatever its
      // original format.
      if (file.Tag.Pictures.Length > 0) {
        string artFileName = Path.Combine(applicationPath, "Cover.jpg");
        var stream = new MemoryStream(file.Tag.Pictures[0].Data.Data);
        var image = Image.FromStream(stream);
        image.Save(artFileName, ImageFormat.Jpeg);
        info.ArtFileName = artFileName;
      }
    }
  }
#endregion

#region AmazonSignedRequest

  /// <summary>
  /// Ordinal comparison sorts by character code, so uppercase comes before lowercase:
  /// "AWSAccessKeyId" precedes "AuthorName" because 'W' is lower than 'u'.
  /// </summary>
  class ParamComparer : IComparer<string> {
    public int Compare(string p1, string p2) {
      return string.CompareOrdinal(p1, p2);
    }
  }


  /// <summary>
  /// Signs query URLs for the catalogue service and runs book searches. The secret is only used as
  /// the HMAC-SHA256 key, and one instance signs any number of requests.
  /// </summary>
  class AmazonSignedRequest {
    const string REQUEST_URI = "/onca/xml";
    const string REQUEST_METHOD = "GET";
    string endPoint;
    string akid;
    byte[] secret;
    HMAC signer;

    public AmazonSignedRequest(string awsAccessKeyId, string awsSecretKey, string destination) {
      // Lowercased once so the host text is identical in the string that is signed and in the URL
      // that is sent.
      endPoint = destination.ToLower();
      akid = awsAccessKeyId;
      secret = Encoding.UTF8.GetBytes(awsSecretKey);
      signer = new HMACSHA256(secret);
    }

    /// <summary>
    /// Parameters are sorted by ordinal key, and the key id and current UTC timestamp are added,
    /// replacing any given values. The canonical query is signed as the lines method, host, path
    /// and query, and the Base64 HMAC is appended as Signature. Because the timestamp changes, two
    /// calls with the same input give different URLs.
    /// </summary>
    public string Sign(IDictionary<string, string> request) {
      var paramMap = new SortedDictionary<string, string>(request, new ParamComparer());

      // Put the signature relevant parameters
      paramMap["AWSAccessKeyId"] = akid;
      paramMap["Timestamp"] = GetTimestamp();

      string canonicalQueryString = ConstructCanonicalQueryString(paramMap);

      /* Create the string to sign */
      var builder = new StringBuilder();
      builder.Append(REQUEST_METHOD).Append("\n")
        .Append(endPoint).Append("\n")
        .Append(REQUEST_URI).Append("\n")
        .Append(canonicalQueryString);

      string stringToSign = builder.ToString();

      /* Calculate the signature */
      byte[] toSign = Encoding.UTF8.GetBytes(stringToSign);
      byte[] sigBytes = signer.ComputeHash(toSign);
      string signature = Convert.ToBase64String(sigBytes);

      /* Construct the signed URL */
      var urlBuilder = new StringBuilder();
      urlBuilder.Append("http://").Append(endPoint).Append(REQUEST_URI).Append("?")
        .Append(canonicalQueryString).Append("&Signature=").Append(PercentEncodeRfc3986(signature));
      return urlBuilder.ToString();
    }

    public string Sign(string queryString) {
      return Sign(CreateDictionary(queryString));
    }

    private string GetTimestamp() {
      // The invariant culture keeps ':' as the separator, since in a custom format it stands for
      // the locale's time separator.
      return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// HttpUtility.UrlEncode writes spaces as '+', can leave characters such as ! * ( ) unencoded
    /// and uses lowercase hex; the replacements and the loop below fix all three. Example: "a b~/"
    /// gives "a+b%7e%2f", then "a%20b~%2f", then "a%20b~%2F". A literal '+' is already %2b before
    /// the '+' replacement runs, so it never becomes a space.
    /// </summary>
    private string PercentEncodeRfc3986(string str) {
      str = HttpUtility.UrlEncode(str, Encoding.UTF8);
      str = str.Replace("'", "%27").Replace("(", "%28").Replace(")", "%29").Replace("*", "%2A").Replace("!", "%21").Replace("%7e", "~").Replace("+", "%20");

      var builder = new StringBuilder(str);
      // Upper-cases the two characters after each '%'; digits are unaffected, so only hex letters
      // change.
      for (int i = 0; i < builder.Length; i++) {
        if (builder[i] == '%') {
          if (Char.IsLetter(builder[i + 1]) || Char.IsLetter(builder[i + 2])) {
            builder[i + 1] = Char.ToUpper(builder[i + 1]);
            builder[i + 2] = Char.ToUpper(builder[i + 2]);
          }
        }
      }
      return builder.ToString();
    }

    /// <summary>
    /// Splits on '&amp;', and on the first '=' only, URL-decoding both halves. A token without '='
    /// becomes a key with an empty value, a pair with an empty key is dropped, empty tokens are
    /// skipped and a repeated key keeps its last value.
    /// </summary>
    private IDictionary<string, string> CreateDictionary(string queryString) {
      var parms = new Dictionary<string, string>();
      string[] queryStringParam = queryString.Split('&');
      for (int i = 0; i < queryStringParam.Length; i++) {
        if (queryStringParam[i].Length >= 1) {
          var keyValue = queryStringParam[i].Split(new[] {'='}, 2);
          for (var j = 0; j < keyValue.Length; j++) {
            keyValue[j] = HttpUtility.UrlDecode(keyValue[j], Encoding.UTF8);
          }

          switch (keyValue.Length) {
            case 1:
              if (queryStringParam[i].Length >= 1) {
                if (queryStringParam[i].ToCharArray()[0] == '=') {
                  parms[""] = keyValue[0];
                } else {
                  parms[keyValue[0]] = "";
                }
              }
              break;
            case 2:
              if (!string.IsNullOrEmpty(keyValue[0])) {
                parms[keyValue[0]] = keyValue[1];
              }
              break;
          }
        }
      }
      return parms;
    }

    /// <summary>
    /// Keys and values are encoded after sorting, so the order follows the unencoded keys. The
    /// trailing '&amp;' is cut off, and an empty map gives an empty string.
    /// </summary>
    private string ConstructCanonicalQueryString(SortedDictionary<string, string> sortedParamMap) {
      var builder = new StringBuilder();

      if (sortedParamMap.Count == 0) {
        builder.Append("");
        return builder.ToString();
      }

      foreach (var kvp in sortedParamMap) {
        builder.Append(PercentEncodeRfc3986(kvp.Key));
        builder.Append("=");
        builder.Append(PercentEncodeRfc3986(kvp.Value));
        builder.Append("&");
      }
      string result = builder.ToString();
      result = result.Substring(0, result.Length - 1);
      return result;
    }

    /// <summary>
    /// All three outputs are empty strings when the reply is invalid or has no results; a failed
    /// request or malformed XML throws from here.
    /// </summary>
    public void FindBookByTitle(string searchTitle, string searchAuthor, out string bookTitle, out string bookArtist, out string imageUrl) {
      bookTitle = string.Empty;
      bookArtist = string.Empty;
      imageUrl = string.Empty;
      string url = BuildRequestSearchBookTitle(searchTitle, searchAuthor);
      string xml = CallAmazonWS(url);
      ProcessXmlBookResult(xml, out bookTitle, out bookArtist, out imageUrl);
    }

    private string BuildRequestSearchBookTitle(string searchTitle, string searchAuthor) {
      IDictionary<string, string> parameters = new Dictionary<string, string>();
      parameters["Service"] = "AWSECommerceService";
      parameters["Version"] = "2009-03-31";
      parameters["Operation"] = "ItemSearch";
      parameters["SearchIndex"] = "Books";
      parameters["Title"] = searchTitle;
      // A null or empty author is left out, so the search is by title alone.
      if (!string.IsNullOrEmpty(searchAuthor)) {
        parameters["AuthorName"] = searchAuthor;
      }
      parameters["ResponseGroup"] = "ItemAttributes,Images";
      return Sign(parameters);
    }

    private static string CallAmazonWS(string url) {
      WebRequest request = WebRequest.Create(url);
      using (WebResponse response = request.GetResponse())
      using (var reader = new StreamReader(response.GetResponseStream())) {
        return reader.ReadToEnd();
      }

    }

    /// <summary>
    /// Reads the first Item only when a Request element exists, the first IsValid is exactly "True"
    /// and TotalResults is above zero. int.Parse throws if TotalResults is not a whole number.
    /// </summary>
    private static void ProcessXmlBookResult(string xml, out string bookTitle, out string bookArtist, out string imageUrl) {
      var ns = (XNamespace) @"http://webservices.amazon.com/AWSECommerceService/2009-03-31";
      var returned = XElement.Parse(xml);
      bool isValid = RequestIsValid(returned, ns);
      int resultCount = GetResultCount(returned, ns);
      if (isValid && resultCount > 0) {
        var item = GetFirstItem(returned, ns);
        GetAuthorAndTitle(item, ns, out bookTitle, out bookArtist);
        imageUrl = GetItemImage(item, ns);
      } else {
        bookTitle = string.Empty;
        bookArtist = string.Empty;
        imageUrl = string.Empty;
      }


    }

    private static bool RequestIsValid(XContainer root, XNamespace ns) {
      var request = root.Descendants(ns + "Request").FirstOrDefault();
      if (request != null) {
        var isValid = root.Descendants(ns + "IsValid").FirstOrDefault();
        if (isValid != null && isValid.Value == "True") {
          return true;
        }
      }
      return false;
    }


    private static int GetResultCount(XContainer root, XNamespace ns) {
      var totalResults = root.Descendants(ns + "TotalResults").FirstOrDefault();
      if (totalResults != null && !string.IsNullOrEmpty(totalResults.Value)) {
        return int.Parse(totalResults.Value);
      }
      return 0;
    }

    private static XElement GetFirstItem(XContainer root, XNamespace ns) {
      return root.Descendants(ns + "Item").FirstOrDefault();
    }

    private static void GetAuthorAndTitle(XContainer root, XNamespace ns, out string title, out string artist) {
      var attributes = root.Descendants(ns + "ItemAttributes").FirstOrDefault();
      if (attributes != null) {
        title = GetElementValue(attributes.Descendants(ns + "Title").FirstOrDefault());
        // Only the first Author element is taken, so any co-authors are ignored.
        artist = GetElementValue(attributes.Descendants(ns + "Author").FirstOrDefault());
      } else {
        title = string.Empty;
        artist = string.Empty;
      }
    }

    /// <summary>
    /// Prefers LargeImage, then MediumImage, then SmallImage, and returns the URL of the first one
    /// present, or an empty string.
    /// </summary>
    private static string GetItemImage(XContainer root, XNamespace ns) {
      string imageUrl = string.Empty;
      var image = root.Descendants(ns + "LargeImage").FirstOrDefault();
      if (image == null) {
        image = root.Descendants(ns + "MediumImage").FirstOrDefault();
        if (image == null) {
          image = root.Descendants(ns + "SmallImage").FirstOrDefault();
        }
      }
      if (image != null) {
        imageUrl = GetElementValue(image.Descendants(ns + "URL").FirstOrDefault());
      }
      return imageUrl;
    }

    private static string GetElementValue(XElement element) {
      if (element != null && element.Value != null) {
        return element.Value;
      }
      return string.Empty;

    }
  }

#endregion AmazonSignedRequest

}
