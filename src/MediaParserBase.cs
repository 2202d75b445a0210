using System;
using System.Text.RegularExpressions;

/// <summary>
/// The addresses a parser requests. YOUTUBE_SITE and SIGNIN_SITE, read when a parser is created,
/// replace the scheme and host of the video site's and the sign-in service's addresses, for
/// example with http://127.0.0.1:8080.
/// </summary>
abstract class MediaParserBase
{
    protected string mYoutubeDomain = "https://www.youtube.com/watch?v=";
    protected string mYoutubeGetInfoUrl = "https://www.youtube.com/get_video_info?video_id={0}&eurl={1}&player={2}";
    protected string mSignInUrl = "https://accounts.google.com/ServiceLogin?hl=ko&continue=http%3A%2F%2Fwww.youtube.com%2Fsignin%3Fhl%3Dko%26uilel%3D3%26passive%3D1209600%26continue%3Dhttps%253A%252F%252Fwww.youtube.com%252Findex.html%253Fhl%253Dko%2526rct%253Dj%26next%3D%252Findex.html%253Fhl%253Dko%2526rct%253Dj&service=youtube&uilel=3&passive=true";

    protected MediaParserBase()
    {
        mYoutubeDomain = replaceSite(mYoutubeDomain, "YOUTUBE_SITE");
        mYoutubeGetInfoUrl = replaceSite(mYoutubeGetInfoUrl, "YOUTUBE_SITE");
        mSignInUrl = replaceSite(mSignInUrl, "SIGNIN_SITE");
    }

    private static string replaceSite(string url, string variable)
    {
        string site = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(site))
            return url;
        return site.TrimEnd('/') + Regex.Replace(url, "^https?://[^/]*", "");
    }
}
