// Stand-in for the video site and its sign-in service, for tests and tries on this machine; it is
// not the real site and no machine here reaches that one. On http://127.0.0.1:<port>/ it serves
// watch pages, video-info replies, media and a plain sign-in, built from videos.txt beside it and
// from each request, and prints one line per request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

public class MediaSite
{
    static Dictionary<string, string[]> mVideos = new Dictionary<string, string[]>();
    static string[] mAccount;
    static HashSet<string> mSessions = new HashSet<string>();

    static void Main(string[] args)
    {
        Start(int.Parse(args[0]));
        Console.WriteLine("MediaSite on http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Reads videos.txt and serves it on the port, one request after another, on a background thread.
    /// </summary>
    public static void Start(int port)
    {
        foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "videos.txt")))
        {
            if (line.Length == 0 || line.StartsWith("#"))
                continue;
            string[] fields = line.Split(' ', 5);
            if (fields[0] == "account")
                mAccount = fields;
            else
                mVideos[fields[0]] = fields;
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    serve(listener.GetContext());
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }) { IsBackground = true }.Start();
    }

    private static void serve(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string site = request.Url.GetLeftPart(UriPartial.Authority);
        string path = request.Url.AbsolutePath;
        string[] video = null;
        mVideos.TryGetValue(request.QueryString["v"] ?? request.QueryString["video_id"] ?? "", out video);
        bool signedIn = mSessions.Contains(request.Cookies["LOGIN_INFO"]?.Value ?? "");
        string session = request.Cookies["SID"]?.Value ?? "";

        string body = "";
        byte[] media = null;
        if (path == "/watch")
            body = watchPage(video, signedIn, site);
        else if (path == "/get_video_info")
            body = videoInfo(video, signedIn, site);
        else if (path.StartsWith("/media/"))
        {
            string[] parts = path.Split('/');
            string[] variant = mVideos.ContainsKey(parts[2]) ? variants(mVideos[parts[2]]).FirstOrDefault(v => v[0] == parts[3]) : null;
            if (variant != null && variant[1].Length > 0)
                media = new byte[int.Parse(variant[1])];
            else
                response.StatusCode = 404;
        }
        else if (path == "/ServiceLogin")
            body = signInForm(response, site);
        else if (path == "/ServiceLoginAuth")
        {
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            // Only the single account line from videos.txt can sign in here, unlike the real
            // sign-in service with its many accounts.
            if (form["GALX"] != null && form["GALX"] == request.Cookies["GALX"]?.Value && form["Email"] == mAccount[1] && form["Passwd"] == mAccount[2])
            {
                session = Guid.NewGuid().ToString("N");
                mSessions.Add(session);
                response.AppendHeader("Set-Cookie", "SID=" + session + "; Path=/");
                response.Redirect(site + "/CheckCookie");
            }
            else
                body = signInForm(response, site);
        }
        else if (path == "/CheckCookie")
            body = "<input type=\"hidden\" name=\"next_url\" value=\"" + site + "/signin?hl=en&amp;next=%2F\">";
        else if (path == "/signin" && mSessions.Contains(session))
        {
            response.AppendHeader("Set-Cookie", "LOGIN_INFO=" + session + "; Path=/");
            response.Redirect(site + "/");
        }
        else if (path != "/")
            response.StatusCode = 404;

        Console.WriteLine(request.HttpMethod + " " + request.RawUrl + " " + response.StatusCode);
        byte[] data = media ?? Encoding.UTF8.GetBytes(body);
        response.ContentLength64 = data.Length;
        if (request.HttpMethod != "HEAD")
            response.OutputStream.Write(data, 0, data.Length);
        response.Close();
    }

    private static string watchPage(string[] video, bool signedIn, string site)
    {
        if (video == null || video[1] == "removed")
            return "<div id=\"player-unavailable\" class=\"player-width player-height player-unavailable\"><h1>This video is unavailable.</h1></div>";
        if (video[1] == "account" && !signedIn)
            return "<h3 id=\"unavailable-message\" class=\"message\"><span dir=\"rtl\">Sign in to watch this video.</span></h3>";
        if (video[1] == "region")
            return "<div id=\"player-unavailable\" class=\"player-width player-height\"><h1>Tough day, eh? This video is not available in your country.</h1></div>";
        string pairs = streamPairs(video, site);
        return "<title>" + video[4] + "</title>\n<videoUrlMap>" + pairs + "</videoUrlMap>\n<script>var config = {\"args\": {\"length_seconds\": \"" + video[2] + "\", \"player\": \"" + pairs + "\",}}</script>";
    }

    /// <summary>
    /// Fails for every video but a public one, or one that needs an account once signed in. Else the
    /// reply is percent-encoded, so the media addresses in it are escaped twice.
    /// </summary>
    private static string videoInfo(string[] video, bool signedIn, string site)
    {
        if (video == null || !(video[1] == "public" || (video[1] == "account" && signedIn)))
            return "status=fail&errorcode=150";
        string title = string.Concat(video[4].Select(c => c < 128 ? c.ToString() : "\\u" + ((int)c).ToString("x4")));
        return Uri.EscapeDataString("status=ok&args={\"title\": \"" + title + "&\", \"length_seconds\": \"" + video[2] + "&\", \"IMAGE_URL\": \"" + site + "/vi/" + video[0] + "/default.jpg&\", \"streams\": \"" + streamPairs(video, site) + "\"}");
    }

    /// <summary>
    /// One "&amp;itag=N&amp;s=&lt;escaped media address&gt;&amp;" pair a variant, separated by commas.
    /// </summary>
    private static string streamPairs(string[] video, string site)
    {
        List<string> pairs = new List<string>();
        foreach (string[] variant in variants(video))
        {
            string url = variant[1].Length == 0 ? "" : site + "/media/" + video[0] + "/" + variant[0];
            pairs.Add("&itag=" + variant[0] + "&s=" + Uri.EscapeDataString(url) + "&");
        }
        return string.Join(",", pairs);
    }

    /// <summary>
    /// The video's variants as {itag, bytes}; bytes is empty for a variant without an address.
    /// </summary>
    private static IEnumerable<string[]> variants(string[] video)
    {
        return video[3].Split(',').Select(v => v.Split(':')).Where(v => v.Length == 2);
    }

    private static string signInForm(HttpListenerResponse response, string site)
    {
        string token = Guid.NewGuid().ToString("N");
        response.AppendHeader("Set-Cookie", "GALX=" + token + "; Path=/");
        return "<form method=\"post\" action=\"" + site + "/ServiceLoginAuth\">\n<input type=\"hidden\" value=\"" + token + "\" name=\"GALX\">\n<input type=\"email\" name=\"Email\">\n<input type=\"password\" name=\"Passwd\">\n</form>";
    }
}
