// Stand-in for the Bing Search API 2.0 server (shut down): an HTTP proxy on 127.0.0.1 that answers
// http://api.bing.net/xml.aspx image searches from a folder of pictures and serves those pictures.
// Usage: BingSearch FOLDER PORT   (PORT 0 = any free port; prints "listening on 127.0.0.1:PORT")
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

static class Program
{
    static readonly XNamespace El = "http://schemas.microsoft.com/LiveSearch/2008/04/XML/element";
    static readonly XNamespace Mms = "http://schemas.microsoft.com/LiveSearch/2008/04/XML/multimedia";
    static string root;

    static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out int port))
        {
            Console.Error.WriteLine("usage: BingSearch FOLDER PORT");
            return 2;
        }
        root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(100);
        Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.Out.Flush();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Handle(client));
        }
    }

    static void Handle(TcpClient client)
    {
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.Latin1);
                string line = reader.ReadLine();
                if (string.IsNullOrEmpty(line)) return;
                string host = null;
                bool ended = false;
                for (string h; (h = reader.ReadLine()) != null;)
                {
                    if (h.Length == 0) { ended = true; break; }
                    int colon = h.IndexOf(':');
                    if (colon > 0 && h.Substring(0, colon).Trim().Equals("Host", StringComparison.OrdinalIgnoreCase))
                        host = h.Substring(colon + 1).Trim();
                }
                string[] parts = line.Split(' ');
                if (parts.Length == 3)
                {
                    Console.WriteLine(parts[0] + " " + parts[1]);
                    Console.Out.Flush();
                }
                Respond(stream, ended && parts.Length == 3 && parts[2].StartsWith("HTTP/") ? Answer(parts[1], host) : Reply.Bad);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
    }

    sealed class Reply
    {
        public int Status; public string Type; public byte[] Body;
        public static Reply Bad => new Reply { Status = 400, Type = "text/plain", Body = Encoding.ASCII.GetBytes("Bad Request") };
        public static Reply NotFound => new Reply { Status = 404, Type = "text/plain", Body = Encoding.ASCII.GetBytes("Not Found") };
    }

    static void Respond(Stream stream, Reply r)
    {
        string reason = r.Status == 200 ? "OK" : r.Status == 404 ? "Not Found" : "Bad Request";
        string head = "HTTP/1.1 " + r.Status + " " + reason + "\r\nContent-Type: " + r.Type
            + "\r\nContent-Length: " + r.Body.Length + "\r\nConnection: close\r\n\r\n";
        byte[] h = Encoding.ASCII.GetBytes(head);
        stream.Write(h, 0, h.Length);
        stream.Write(r.Body, 0, r.Body.Length);
        stream.Flush();
    }

    static Reply Answer(string target, string host)
    {
        Uri uri;
        if (target.StartsWith("/"))
        {
            if (string.IsNullOrEmpty(host) || !Uri.TryCreate("http://" + host + target, UriKind.Absolute, out uri)) return Reply.Bad;
        }
        else if (!Uri.TryCreate(target, UriKind.Absolute, out uri) || uri.Scheme != "http") return Reply.Bad;
        string path = uri.AbsolutePath;
        if (path.Equals("/xml.aspx", StringComparison.OrdinalIgnoreCase)) return Search(uri);
        foreach (string prefix in new[] { "/images/", "/pages/" })
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rel = string.Join("/", path.Substring(prefix.Length).Split('/').Select(Uri.UnescapeDataString));
            string file = Path.GetFullPath(Path.Combine(root, rel));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || ContentType(file) == null || !File.Exists(file)) return Reply.NotFound;
            if (prefix == "/images/") return new Reply { Status = 200, Type = ContentType(file), Body = File.ReadAllBytes(file) };
            string name = WebUtility.HtmlEncode(Path.GetFileName(file));
            string html = "<!DOCTYPE html>\n<html><head><title>" + name + "</title></head><body><h1>" + name
                + "</h1><img src=\"/images/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)) + "\"></body></html>\n";
            return new Reply { Status = 200, Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(html) };
        }
        return Reply.NotFound;
    }

    static Reply Search(Uri uri)
    {
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? "" : pair.Substring(eq + 1);
            q[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
        }
        // This stub ignores AppId and every parameter except Query, Image.Count, Image.Offset and
        // Adult. The Bing API 2.0 server refused requests that lacked a valid AppId.
        string query = q.GetValueOrDefault("Query", "");
        int count = 10, offset = 0;
        if (q.TryGetValue("Image.Count", out string c) && (!int.TryParse(c, out count) || count < 0)) return Reply.Bad;
        if (q.TryGetValue("Image.Offset", out string o) && (!int.TryParse(o, out offset) || offset < 0)) return Reply.Bad;
        bool adult = q.GetValueOrDefault("Adult", "").Equals("Off", StringComparison.OrdinalIgnoreCase);
        // Matching here needs every query word to occur in the file name, ignoring case, while the
        // real service ranked pictures from its web index.
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        List<(string Rel, string Full)> found = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => ContentType(f) != null)
            .Select(f => (Rel: Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/'), Full: f))
            .Where(f => words.All(w => Path.GetFileName(f.Full).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Where(f => adult || !f.Rel.Split('/').SkipLast(1).Contains("adult", StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f.Rel, StringComparer.Ordinal)
            .ToList();

        string baseUrl = "http://" + uri.Authority + "/";
        var results = new XElement(Mms + "Results");
        foreach (var f in found.Skip(offset).Take(count))
        {
            string escaped = string.Join("/", f.Rel.Split('/').Select(Uri.EscapeDataString));
            results.Add(new XElement(Mms + "ImageResult",
                new XElement(Mms + "Title", Path.GetFileNameWithoutExtension(f.Full)),
                new XElement(Mms + "MediaUrl", baseUrl + "images/" + escaped),
                new XElement(Mms + "Url", baseUrl + "pages/" + escaped),
                new XElement(Mms + "FileSize", new FileInfo(f.Full).Length),
                new XElement(Mms + "ContentType", ContentType(f.Full))));
        }
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(El + "SearchResponse", new XAttribute("xmlns", El.NamespaceName), new XAttribute("Version", "2.2"),
                new XElement(El + "Query", new XElement(El + "SearchTerms", query)),
                new XElement(Mms + "Image", new XAttribute(XNamespace.Xmlns + "mms", Mms.NamespaceName),
                    new XElement(Mms + "Total", found.Count),
                    new XElement(Mms + "Offset", offset),
                    results)));
        var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            doc.Save(w);
        return new Reply { Status = 200, Type = "text/xml; charset=utf-8", Body = ms.ToArray() };
    }

    static string ContentType(string file)
    {
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".jpg": case ".jpeg": return "image/jpeg";
            case ".png": return "image/png";
            case ".gif": return "image/gif";
            case ".bmp": return "image/bmp";
            default: return null;
        }
    }
}
