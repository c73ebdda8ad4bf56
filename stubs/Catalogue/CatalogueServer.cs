// Stand-in for the online book catalogue that AmazonSignedRequest calls: a small HTTP server on
// localhost. It checks each request's key and signature, answers ItemSearch in the Books index
// from catalogue.txt (one book a line: title|author|cover file) and serves the covers beside it.
// Start: Catalogue PORT ACCESS_KEY SECRET_KEY
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Catalogue {
  public class CatalogueServer {
    static readonly XNamespace Ns = "http://webservices.amazon.com/AWSECommerceService/2009-03-31";
    readonly HttpListener _Listener = new HttpListener();
    readonly string _Folder = AppDomain.CurrentDomain.BaseDirectory;
    readonly string _AccessKey;
    readonly HMACSHA256 _Signer;

    public static void Main(string[] args) {
      if (args.Length != 3) {
        Console.Error.WriteLine("usage: Catalogue PORT ACCESS_KEY SECRET_KEY");
        return;
      }
      new CatalogueServer(int.Parse(args[0]), args[1], args[2]);
      Console.WriteLine("Catalogue on http://localhost:{0}/", args[0]);
      Thread.Sleep(Timeout.Infinite);
    }

    public CatalogueServer(int port, string accessKey, string secretKey) {
      _AccessKey = accessKey;
      _Signer = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
      _Listener.Prefixes.Add("http://localhost:" + port + "/");
      _Listener.Start();
      new Thread(Serve) {IsBackground = true}.Start();
    }

    public void Stop() {
      _Listener.Close();
    }

    void Serve() {
      while (true) {
        HttpListenerContext context;
        try {
          context = _Listener.GetContext();
        } catch (Exception) {
          return;
        }
        try {
          Answer(context.Request, context.Response);
        } catch (Exception) {
          context.Response.StatusCode = 500;
        }
        context.Response.Close();
      }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response) {
      string host = request.Headers["Host"];
      string[] url = request.RawUrl.Split(new[] {'?'}, 2);
      string image = Path.Combine(_Folder, Path.GetFileName(url[0]));
      byte[] body;
      if (url[0].StartsWith("/images/") && File.Exists(image)) {
        body = File.ReadAllBytes(image);
      } else if (url[0] == "/onca/xml") {
        var query = ParseQuery(url.Length > 1 ? url[1] : "");
        if (!IsSigned(host, query)) {
          response.StatusCode = 403;
          return;
        }
        // This stub ignores every parameter but Title and AuthorName, unlike the real service,
        // which honours paging and response groups.
        if (Get(query, "Operation") != "ItemSearch" || Get(query, "SearchIndex") != "Books") {
          response.StatusCode = 400;
          return;
        }
        response.ContentType = "text/xml";
        body = Encoding.UTF8.GetBytes(Search(host, Get(query, "Title"), Get(query, "AuthorName")).ToString());
      } else {
        response.StatusCode = 404;
        return;
      }
      response.OutputStream.Write(body, 0, body.Length);
    }

    static Dictionary<string, string> ParseQuery(string queryString) {
      var query = new Dictionary<string, string>();
      foreach (var pair in queryString.Split(new[] {'&'}, StringSplitOptions.RemoveEmptyEntries)) {
        var nameValue = pair.Split(new[] {'='}, 2);
        query[Uri.UnescapeDataString(nameValue[0])] = nameValue.Length > 1 ? Uri.UnescapeDataString(nameValue[1]) : "";
      }
      return query;
    }

    static string Get(Dictionary<string, string> query, string name) {
      string value;
      return query.TryGetValue(name, out value) ? value : null;
    }

    /// <summary>
    /// The signature is the base64 HMAC-SHA256 of the method, host, path and the other
    /// parameters, encoded RFC 3986 style and sorted by name in ordinal order.
    /// </summary>
    bool IsSigned(string host, Dictionary<string, string> query) {
      // Only the key and signature are checked here; the signed Timestamp is never checked for
      // age, while the real Product Advertising API refuses requests whose timestamp is too old.
      if (Get(query, "AWSAccessKeyId") != _AccessKey || Get(query, "Signature") == null) {
        return false;
      }
      var canonical = string.Join("&", query.Where(p => p.Key != "Signature")
        .OrderBy(p => p.Key, StringComparer.Ordinal)
        .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
      byte[] hash = _Signer.ComputeHash(Encoding.UTF8.GetBytes("GET\n" + host.ToLower() + "\n/onca/xml\n" + canonical));
      return Convert.ToBase64String(hash) == query["Signature"];
    }

    /// <summary>
    /// A book matches when every term given appears, ignoring case, in its title or its author.
    /// </summary>
    XElement Search(string host, params string[] terms) {
      var given = terms.Where(t => !string.IsNullOrEmpty(t)).ToList();
      var books = File.ReadAllLines(Path.Combine(_Folder, "catalogue.txt"))
        .Select(line => line.Split('|'))
        .Where(book => book.Length == 3 && given.All(t => Has(book[0], t) || Has(book[1], t)))
        .ToList();
      // All matches come back in one response, each with a LargeImage URL, whereas the real
      // service pages results ten at a time and sends images only when they are asked for.
      return new XElement(Ns + "ItemSearchResponse",
        new XElement(Ns + "Items",
          new XElement(Ns + "Request", new XElement(Ns + "IsValid", "True")),
          new XElement(Ns + "TotalResults", books.Count),
          books.Select(book => new XElement(Ns + "Item",
            new XElement(Ns + "ItemAttributes", new XElement(Ns + "Title", book[0]), new XElement(Ns + "Author", book[1])),
            new XElement(Ns + "LargeImage", new XElement(Ns + "URL", "http://" + host + "/images/" + book[2]))))));
    }

    static bool Has(string text, string term) {
      return text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }
  }
}
