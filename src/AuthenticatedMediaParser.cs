/*
 * Turns a video page address into a MediaInfo holding a title, a duration, a thumbnail and a list
 * of downloadable stream variants, and can sign in first with the caller's login. Resolve drives
 * the flow. When a login and a password are both set, it runs a form sign-in chain (TryLogin,
 * signInGALX, MoveVerifyURL) that fills the shared cookie container. It then rebuilds the page
 * address from the extracted id, downloads the page and checks it for unavailability markers. Next
 * it tries the info-request path (openElementPage) and falls back to the page's embedded player
 * data (parseStreamingInfo). Both paths feed parseVars, which maps numeric format codes to quality
 * keys. Cookies live in mInfo.Cookie.Cookies and are shared by every request, so sign-in has to
 * happen before the page requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using System.Text.RegularExpressions;

using CommonLib;
using WebProcessor;

sealed class AuthenticatedMediaParser : MediaParserBase
{
    /// <summary>
    /// Quality key to numeric-code string table, filled once in the constructor and wrapped for
    /// synchronized access; Hashtable.Add throws on a duplicate key, so the six keys must stay
    /// distinct.
    /// </summary>
    Hashtable mTable; 
    public AuthenticatedMediaParser()
    {
        mTable = Hashtable.Synchronized(new Hashtable());

        mTable.Add("MP4720p", "13");
        mTable.Add("720pWEBM", "17");
        mTable.Add("360pFLV", "18");
        mTable.Add("480pFLV", "22");
        mTable.Add("720pMP4", "34");
        mTable.Add("1080pMP4", "35");
    }
    
    /// <summary>
    /// Fills mInfo in place and overwrites its PageUrl with the canonical address. A failed sign-in
    /// surfaces as LoginException, a page that needs a login or is unavailable surfaces as
    /// NeedLoginException, and an unrecognized address or a page with no usable variants surfaces
    /// as ParsingException.
    /// </summary>
    public void Resolve(ref MediaInfo mInfo)
    {
        // Sign-in runs only when both credentials are non-empty; otherwise every later request
        // goes out with whatever cookies mInfo already carries.
        if (!string.IsNullOrEmpty(mInfo.Login.Login) && !string.IsNullOrEmpty(mInfo.Login.Password))
        {
            try
            {
                // A network failure on the first sign-in request is not caught inside TryLogin, so
                // it reaches the catch-all below and leaves as a plain Exception, not as a
                // LoginException.
                signInMediaUrl(ref mInfo);

            }
            catch (LoginException e)
            {
                throw new LoginException();
            }
            catch
            {
                throw new Exception();
            }
        }

        // Unescaping first lets getYoutubeValue match encoded addresses; for example,
        // "watch%3Fv%3Dabc" becomes "watch?v=abc" and yields the id "abc".
        mInfo.PageUrl = Uri.UnescapeDataString(mInfo.PageUrl);
        
        string videoId = null;
        try
        {
            videoId = getYoutubeValue(mInfo.PageUrl);
        }
        catch
        {
            throw new ParsingException();
        }

        // getYoutubeValue returns null when none of its three patterns match, and an empty string
        // when the part after the prefix is empty; both cases stop here.
        if (string.IsNullOrEmpty(videoId))
            throw new ParsingException();

        mInfo.PageUrl = mYoutubeDomain + videoId;

        string strPageSource = null;

        // requestSource takes the container by ref, so it works on a local copy and the result is
        // written back afterwards, keeping any container the call created or filled.
        System.Net.CookieContainer tmpCookies = mInfo.Cookie.Cookies;
        if (!WebProcessor.DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref tmpCookies, out strPageSource))
            throw new ParsingException();

        mInfo.Cookie.Cookies = tmpCookies;

        try
        {
            // checkAvailable signals a missing or blocked video by throwing NeedLoginException,
            // which passes through unchanged; any other failure becomes a plain Exception.
            checkAvailable(strPageSource);
        }
        catch (LoginException)
        {
            throw new LoginException();
        }
        catch (NeedLoginException)
        {
            throw new NeedLoginException();
        }
        catch
        {
            throw new System.Exception();
        }

        // Falls back to the embedded player data when the info-request path throws or adds no
        // variants. parseStreamingInfo then sets Title, Duration and ThumbUrl again, replacing
        // values a partial first attempt may have left.
        bool parse = false;
        try
        {
            openElementPage(ref mInfo, strPageSource, videoId);
        }
        catch
        {
            parse = true;
        }


        if (mInfo.QualityInfos.Count <= 0)
            parse = true;

        if (parse)
        {
            parseStreamingInfo(ref mInfo, strPageSource, videoId);
        }

        // The loop runs over a copy, so every entry with an empty MediaUrl is dropped from the
        // list and every other entry gets its FileSize.
        foreach (QualityInfo qualityInfo in new List<QualityInfo>(mInfo.QualityInfos))
        {
            if (string.IsNullOrEmpty(qualityInfo.MediaUrl))
            {
                mInfo.QualityInfos.Remove(qualityInfo);
                continue;
            }
            int Size = 0;
            // When getMediaSize reports failure, FileSize keeps its previous value and the variant
            // stays in the list.
            if (WebProcessor.DownloadProcessor.getMediaSize(qualityInfo.MediaUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, out Size))
                qualityInfo.FileSize = Size;
        }

        // Fails when no stream variant is left after the empty-url entries were dropped.
        if (mInfo.QualityInfos.Count <= 0)
            throw new ParsingException();
    }


    /// <summary>
    /// Maps a numeric format code to a quality key string. Codes outside the listed cases, 44 among
    /// them, give "else", which callers treat as "skip this code". For example, 37 gives "1080pMP4"
    /// and 22 gives "480pFLV".
    /// </summary>
    private string getVarQualityType(int itag)
    {
        string varQualityType = String.Empty;           

        switch (itag)
        {

            case 13:
                varQualityType = "3GP144p";
                break;
            case 17:
                varQualityType = "MP4360p";
                break;
            case 18:
                varQualityType = "MP4720p";
                break;
            case 22:
                varQualityType = "480pFLV";
                break;
            case 34:
                varQualityType = "720pWEBM";
                break;
            case 43:
                varQualityType = "360pFLV";
                break;
            case 37:
                varQualityType = "1080pMP4";
                break;
            case 45:
                varQualityType = "720pMP4";
                break;
            case 44:
            default:
                varQualityType = "else";
                break;
        }           
        return varQualityType;
    }

    /// <summary>
    /// Builds a key-to-URL table from every "&amp;itag=N&amp;s=V&amp;" run in the source. The lazy
    /// group makes V stop at the next "&amp;". Returns false only for a null or empty source. A
    /// source with no matches still returns true, with an empty table, which parseVars then treats
    /// as "nothing found".
    /// </summary>
    private bool splitVideoURL(string strPageSource, ref System.Collections.Hashtable htVarValueTable)
    {
        if (string.IsNullOrEmpty(strPageSource))
            return false;
        htVarValueTable = Hashtable.Synchronized(new Hashtable());
        // For "...&itag=22&s=abc%2F1&...", group 1 is "22" and group 2 is "abc%2F1", stored as
        // "abc/1" under the code 22.
        MatchCollection mcURLMap = System.Text.RegularExpressions.Regex.Matches(strPageSource, "&itag=(\\d*)&s=(.*?)&", RegexOptions.Singleline);
        System.Collections.Generic.Dictionary<int, string> htUrlMapTable = new Dictionary<int, string>();
        foreach (Match m in mcURLMap)
        {
            // Dictionary.Add throws on a repeated code, and Convert.ToInt32 throws on an empty
            // digit group; parseVars turns either failure into a ParsingException.
            htUrlMapTable.Add(Convert.ToInt32(m.Groups[1].ToString()), Uri.UnescapeDataString(m.Groups[2].ToString()));
        }
        foreach (KeyValuePair<int, string> pair in htUrlMapTable)
        {
            // Only the first value per quality key is kept, and codes that map to "else" are
            // dropped, so the table holds only keys that parseVars knows.
            if (!htVarValueTable.ContainsKey(getVarQualityType(pair.Key)) &&
                !getVarQualityType(pair.Key).Equals("else"))
            {
                htVarValueTable.Add(getVarQualityType(pair.Key), pair.Value);
            }
        }
        return true;
    }

    /// <summary>
    /// Adds one QualityInfo per known quality key, pairing the key's URL with a bracketed display
    /// label; for example, "1080pMP4" gets "[1080p]" and "3GP144p" gets "[Extension]". Hashtable
    /// key order is unspecified, so the order of the added variants is not fixed.
    /// </summary>
    private void parseVars(ref MediaInfo mInfo, string streamSource)
    {
        try
        {
            Hashtable htVarValueTable = null;
            // Returns without adding anything when the source is empty or holds no known codes;
            // Resolve then sees an empty list and takes the fallback path or fails.
            if (!splitVideoURL(streamSource, ref htVarValueTable) || (htVarValueTable == null || htVarValueTable.Count <= 0))
                return;

            foreach (string varQualityType in htVarValueTable.Keys)
            {
                if (varQualityType.Equals("MP4720p"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[720p]"));
                 
                if (varQualityType.Equals("720pWEBM"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[720p]"));

                if (varQualityType.Equals("360pFLV"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[360p]"));

                if (varQualityType.Equals("480pFLV"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[480p]"));

                if (varQualityType.Equals("720pMP4"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[720p]"));

                if (varQualityType.Equals("1080pMP4"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[1080p]"));

                if (varQualityType.Equals("MP4360p"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[360p]"));

                if (varQualityType.Equals("3GP144p"))
                    mInfo.QualityInfos.Add(createQualityInfo(varQualityType, (string)htVarValueTable[varQualityType], "[Extension]"));
            }
        }
        catch
        {
            // Any failure inside, such as a bad code or a duplicate code in splitVideoURL, leaves
            // as a ParsingException.
            throw new ParsingException();
        }
    }

    /// <summary>
    /// The container is chosen from the format letters wherever they stand in type. For example,
    /// "MP4360p" and "720pMP4" give an MP4 container and "720pWEBM" a WEBM one. An FLV key matches
    /// no case and leaves ContainetType at its default.
    /// </summary>
    private QualityInfo createQualityInfo(string type, string videoUrl, string qualityType)
    {
        QualityInfo qualityInfo = new QualityInfo();
        qualityInfo.MediaUrl = videoUrl;
        qualityInfo.QualityType = qualityType;
        switch (Regex.Match(type, "3GP|MP4|WEB").Value)
        {
            case "3GP":
                qualityInfo.ContainetType = CommonLib.ContainerType.CONTAINER_TYPE_3GP;
                break;
            case "MP4":
                qualityInfo.ContainetType = CommonLib.ContainerType.CONTAINER_TYPE_MP4;
                break;
            case "WEB":
                qualityInfo.ContainetType = CommonLib.ContainerType.CONTAINER_TYPE_WEBM;
                break;
        }
        return qualityInfo;
    }

    private void checkAvailable(string strPageSource)
    {
        bool result = false;

        WebParser.isExpressionExist(strPageSource, "<h3 id=\"unavailable-message\" class=\"message\"><span dir=\"rtl\">[^<]*</span></h3>", out result);
        if (result)
        {
            throw new NeedLoginException();
        }

        WebParser.isExpressionExist(strPageSource, "div id=\"player-unavailable\" class=\"player-width player-height player-unavailable\">", out result);
        if (result)
        {
            throw new NeedLoginException();
        }

        WebParser.isExpressionExist(strPageSource, "Sorry about that. This video is no longer available due to a copyright", out result);
        if (result)
        {
            throw new NeedLoginException();
        }

        WebParser.isExpressionExist(strPageSource, "<h3 id=\"unavailable-message\" class=\"message\"><span dir=\"rtl\">[^<]*</span></h3>", out result);
        if (result)
        {
            throw new NeedLoginException();
        }
    }

    /// <summary>
    /// Takes the video id from a watch, embed or short-link address, tried in that order. The id is
    /// everything after the prefix up to the first "&amp;" or the end of the string. For example,
    /// "...watch?v=abc&amp;t=5" gives "abc". Returns null when no form matches.
    /// </summary>
    private string getYoutubeValue(string pageUrl)
    {
        string result = null;
        Match watchMatch = Regex.Match(pageUrl, "www.youtube.com/watch\\?v=([^&]*)");
        Match embedMatch = Regex.Match(pageUrl, "www.youtube.com/embed/([^&]*)");
        Match shortMatch = Regex.Match(pageUrl, "youtu.be/([^&]*)");
        if (watchMatch.Success)
        {
            result = watchMatch.Groups[1].ToString();
        }
        else if (embedMatch.Success)
        {
            result = embedMatch.Groups[1].ToString();
        }
        else if (shortMatch.Success)
        {
            result = shortMatch.Groups[1].ToString();
        }
        return result;
    }

    /// <summary>
    /// Fetches the sign-in page into the shared cookie container, then hands its HTML to signInGALX
    /// for the form post and redirect chain. Returns false when any step after the first request
    /// throws; exceptions from the first request itself propagate to the caller.
    /// </summary>
    public bool TryLogin(string id, string pw, ref MediaInfo tmpStreamingInfo)
    {
        bool ret = true;
        string url = mSignInUrl;
        string loginResponseString = null;

        HttpWebRequest loginFirstReq = (HttpWebRequest)HttpWebRequest.Create(url);

        // A container is created when none exists, so that the request and the Add calls below
        // have a target.
        if (tmpStreamingInfo.Cookie.Cookies == null)
            tmpStreamingInfo.Cookie.Cookies = new CookieContainer();

        loginFirstReq.CookieContainer = tmpStreamingInfo.Cookie.Cookies;


        using (HttpWebResponse loginFirstResponse = (HttpWebResponse)loginFirstReq.GetResponse())
        {
            using (StreamReader loginFirstStreamReader = new StreamReader(loginFirstResponse.GetResponseStream()))
            {
                loginResponseString = loginFirstStreamReader.ReadToEnd();
            }

            // Response cookies are copied into the container explicitly as well, so later requests
            // that reuse it send them.
            tmpStreamingInfo.Cookie.Cookies.Add(loginFirstResponse.Cookies);
        }

        try
        {
            string GALX = parseGALX(loginResponseString);

            signInGALX(id, pw, loginResponseString, url, ref tmpStreamingInfo);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            ret = false;
        }

        return ret;

    }

    /// <summary>
    /// Posts the sign-in form. The form action becomes the target, and the body is every
    /// &lt;input&gt; name=value pair joined by "&amp;", with the escaped id placed after "Email="
    /// and the escaped password after "Passwd=". For example, inputs Email and Passwd with empty
    /// values and the id "a@b" give "Email=a%40b&amp;Passwd=...". Throws on a missing action or
    /// input, a captcha page, a non-302 reply or a failed follow-up.
    /// </summary>
    private void signInGALX(string id, string pw, string loginResponseString, string loginReferer, ref MediaInfo tmpStreamingInfo)
    {
        Match actionMatch = Regex.Match(loginResponseString, "action=\"(.*?)\"");
        string requestDataPostUrl = null;
        if (actionMatch.Success)
            requestDataPostUrl = actionMatch.Groups[1].ToString();

        string parameters = null;
        MatchCollection inputMatches = Regex.Matches(loginResponseString, "<input(.*?)>", RegexOptions.Singleline);
        foreach (Match inputMatch in inputMatches)
        {
            string input = inputMatch.Groups[1].ToString();
            string inputName = Regex.Match(input, "name=\"(.*?)\"", RegexOptions.Singleline).Groups[1].ToString();
            string inputValue = Regex.Match(input, "value=\"(.*?)\"", RegexOptions.Singleline).Groups[1].ToString();
            parameters = parameters + inputName + "=" + inputValue + "&";
        }

        // With no <input> in the sign-in page, parameters is still null here and this line
        // throws. TryLogin then reports false.
        parameters = parameters.TrimEnd('&');
        parameters = parameters.Replace("Email=", "Email=" + Uri.EscapeDataString(id ?? string.Empty));
        parameters = parameters.Replace("Passwd=", "Passwd=" + Uri.EscapeDataString(pw ?? string.Empty));
        byte[] data = Encoding.ASCII.GetBytes(parameters);


        HttpWebRequest loginSecondReq = (HttpWebRequest)HttpWebRequest.Create(requestDataPostUrl);
        if (tmpStreamingInfo.Cookie.Cookies == null)
            tmpStreamingInfo.Cookie.Cookies = new CookieContainer();

        loginSecondReq.CookieContainer = tmpStreamingInfo.Cookie.Cookies;

        // Redirects are not followed, so the 302 status and its Location header stay readable for
        // the checks after the body is read.
        loginSecondReq.AllowAutoRedirect = false;
        loginSecondReq.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.22 (KHTML, like Gecko) Chrome/25.0.1364.152 Safari/537.22";
        loginSecondReq.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
        loginSecondReq.Method = "POST";
        loginSecondReq.ContentType = "application/x-www-form-urlencoded";
        loginSecondReq.Referer = loginReferer;
        loginSecondReq.ContentLength = data.Length;
        using (Stream requestStream = loginSecondReq.GetRequestStream())
        {
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
        }

        using (HttpWebResponse loginSecondResponse = (HttpWebResponse)loginSecondReq.GetResponse())
        {
            tmpStreamingInfo.Cookie.Cookies.Add(loginSecondResponse.Cookies);

            using (StreamReader loginSecondStreamReader = new StreamReader(loginSecondResponse.GetResponseStream()))
            {
                string result = loginSecondStreamReader.ReadToEnd();
                // A reply that contains the captcha area counts as a failed sign-in, even before
                // the status is checked.
                if ((result.Contains("captcha_area")))
                    throw new Exception();


                if (loginSecondResponse.StatusCode != HttpStatusCode.Found)
                    throw new Exception();

                if (!MoveVerifyURL(loginSecondResponse.Headers[HttpResponseHeader.Location], ref tmpStreamingInfo))
                    throw new Exception();
            }
        }
    }

    /// <summary>
    /// Completes sign-in across three requests that share the cookie container. It loads the
    /// redirect target and reads its hidden next_url, loads next_url without following redirects,
    /// and, when that reply is a 302 from a host whose name lacks "withyoutube", loads the Location
    /// address for its cookies. Returns true only on that last path. A page with no next_url leaves
    /// nextUrl null, and the request creation then throws.
    /// </summary>
    private bool MoveVerifyURL(string pageUrl, ref MediaInfo tmpStreamingInfo)
    {
        bool result = false;

        HttpWebRequest ageReq = (HttpWebRequest)HttpWebRequest.Create(pageUrl);

        if (tmpStreamingInfo.Cookie.Cookies == null)
            tmpStreamingInfo.Cookie.Cookies = new CookieContainer();
        ageReq.CookieContainer = tmpStreamingInfo.Cookie.Cookies;

        string ageResponseString = null;

        using (HttpWebResponse ageResponse = (HttpWebResponse)ageReq.GetResponse())
        {
            tmpStreamingInfo.Cookie.Cookies.Add(ageResponse.Cookies);

            using (StreamReader ageStreamReader = new StreamReader(ageResponse.GetResponseStream()))
            {
                ageResponseString = ageStreamReader.ReadToEnd();
            }

        }

        Match ageMatch = Regex.Match(ageResponseString, "<input type=\"hidden\" name=\"next_url\" value=\"(.*?)\">");

        string nextUrl = null;
        if (ageMatch.Success)
        {
            // The attribute value may carry entities such as "&amp;", which must read "&" in the
            // requested address.
            nextUrl = System.Web.HttpUtility.HtmlDecode(ageMatch.Groups[1].ToString());
        }

        ageReq = (HttpWebRequest)HttpWebRequest.Create(nextUrl);

        if (tmpStreamingInfo.Cookie.Cookies == null)
            tmpStreamingInfo.Cookie.Cookies = new CookieContainer();
        ageReq.CookieContainer = tmpStreamingInfo.Cookie.Cookies;

        ageReq.AllowAutoRedirect = false;
        string tmpUrl = String.Empty;

        using (HttpWebResponse ageResponse = (HttpWebResponse)ageReq.GetResponse())
        {


            tmpStreamingInfo.Cookie.Cookies.Add(ageResponse.Cookies);

            using (StreamReader ageStreamReader = new StreamReader(ageResponse.GetResponseStream()))
            {
                ageResponseString = ageStreamReader.ReadToEnd();

                string tmpHost = new Uri(nextUrl).Host;
                // A next_url host whose name contains "withyoutube" gives false even when the
                // status is 302.
                if (!(tmpHost.Contains("withyoutube")))
                {
                    if (ageResponse.StatusCode == HttpStatusCode.Found)
                    {
                        tmpUrl = ageResponse.Headers[HttpResponseHeader.Location];
                        result = true;
                    }
                }

            }
        }

        if (result)
        {
            ageReq = (HttpWebRequest)HttpWebRequest.Create(tmpUrl);

            if (tmpStreamingInfo.Cookie.Cookies == null)
                tmpStreamingInfo.Cookie.Cookies = new CookieContainer();
            ageReq.CookieContainer = tmpStreamingInfo.Cookie.Cookies;

            using (HttpWebResponse ageResponse = (HttpWebResponse)ageReq.GetResponse())
            {

                tmpStreamingInfo.Cookie.Cookies.Add(ageResponse.Cookies);


            }
        }

        return result;
    }

    /// <summary>
    /// Returns the value attribute that directly precedes name="GALX"; when the pattern is absent,
    /// the failed match's group is an empty string, not null.
    /// </summary>
    private string parseGALX(string loginResponseString)
    {
        Match GALXMatch = Regex.Match(loginResponseString, "value=\"(.*?)\" name=\"GALX\"", RegexOptions.Singleline);
        return GALXMatch.Groups[1].ToString();
    }

    /// <summary>
    /// Turns TryLogin's false result into a LoginException, which Resolve passes on unchanged.
    /// </summary>
    void signInMediaUrl(ref MediaInfo tmpStreamingInfo)
    {
        if (!TryLogin(tmpStreamingInfo.Login.Login, tmpStreamingInfo.Login.Password, ref tmpStreamingInfo))
            throw new LoginException();

    }

    /// <summary>
    /// Loads pageUrl with the proxy settings, reads the hidden next_url (percent-unescaped here,
    /// not HTML-decoded), then requests it with redirects allowed. Returns true when the final host
    /// lacks "withyoutube" and the status is 302, and in that case requests the same address once
    /// more to gather cookies. A failed first download throws LoginException.
    /// </summary>
    private bool goContinue(string pageUrl, ref MediaInfo tmpStreamingInfo)
    {
        bool ret = false;
        string strPageSource = null;

        System.Net.CookieContainer tmpCookies = tmpStreamingInfo.Cookie.Cookies;
        if (!WebProcessor.DownloadProcessor.requestSource(pageUrl, tmpStreamingInfo.Proxy.ProxyUrl, tmpStreamingInfo.Proxy.ProxyLogin, tmpStreamingInfo.Proxy.ProxyPassword, null, ref tmpCookies, out strPageSource))
            throw new LoginException();

        tmpStreamingInfo.Cookie.Cookies = tmpCookies;

        Match href = Regex.Match(strPageSource, "<input type=\"hidden\" name=\"next_url\" value=\"(.*?)\">");
        string strhref = null;
        if (href.Success)
        {
            strhref = Uri.UnescapeDataString(href.Groups[1].ToString());
        }

        HttpWebRequest continueReq = ContinueHttpWebRequest(strhref, tmpStreamingInfo);
        continueReq.AllowAutoRedirect = true;

        using (HttpWebResponse continueResponse = endGetResponse(continueReq, ref tmpStreamingInfo))
        {
            using (StreamReader continueStreamReader = new StreamReader(continueResponse.GetResponseStream()))
            {
                strPageSource = continueStreamReader.ReadToEnd();

                string tmpHost = new Uri(strhref).Host;
                if (!(tmpHost.Contains("withyoutube")) && continueResponse.StatusCode == HttpStatusCode.Found)
                {
                    ret = true;
                }
            }
        }

        if (ret)
        {
            continueReq = ContinueHttpWebRequest(strhref, tmpStreamingInfo);
            using (endGetResponse(continueReq, ref tmpStreamingInfo))
            {
            }
        }

        return ret;
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it. The cookie container must already
    /// exist, because its cookies are merged in before the response is returned.
    /// </summary>
    private HttpWebResponse endGetResponse(HttpWebRequest Req, ref MediaInfo tmpStreamingInfo)
    {
        HttpWebResponse response = (HttpWebResponse)Req.GetResponse();
        tmpStreamingInfo.Cookie.Cookies.Add(response.Cookies);
        return response;
    }

    /// <summary>
    /// Builds a GET request with browser-like headers and the shared cookies. With no proxy
    /// address, Proxy is set to null, so no system default proxy is used. Proxy credentials are
    /// attached only when both the proxy login and the proxy password are non-empty.
    /// </summary>
    private HttpWebRequest ContinueHttpWebRequest(string strUrl, MediaInfo tmpStreamingInfo)
    {
        HttpWebRequest Req = (HttpWebRequest)HttpWebRequest.Create(strUrl);
        Req.AllowAutoRedirect = true;

        Req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.22 (KHTML, like Gecko) Chrome/25.0.1364.152 Safari/537.22";
        Req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

        if (!string.IsNullOrEmpty(tmpStreamingInfo.Proxy.ProxyUrl)) {
            Req.Proxy = new WebProxy(tmpStreamingInfo.Proxy.ProxyUrl);
            if (!string.IsNullOrEmpty(tmpStreamingInfo.Proxy.ProxyLogin) && !string.IsNullOrEmpty(tmpStreamingInfo.Proxy.ProxyPassword))
                Req.Proxy.Credentials = new NetworkCredential(tmpStreamingInfo.Proxy.ProxyLogin, tmpStreamingInfo.Proxy.ProxyPassword);
        } else {
            Req.Proxy = null;
        }

        if (tmpStreamingInfo.Cookie.Cookies != null)
            Req.CookieContainer = tmpStreamingInfo.Cookie.Cookies;

        return Req;
    }

    private void openElementPage(ref MediaInfo mViInfo, string webSource, string videoId)
    {
        // Takes the text between "player": and the first "}}"; when there is no match, the
        // fragment is an empty string.
        Match tmpMatch = Regex.Match(webSource, "\"player\":(.*?)}}");
        string strParameter = tmpMatch.Groups[1].ToString();
        // The escaped id, page address and player fragment are the format arguments of a format
        // string made of mYoutubeGetInfoUrl plus fixed query options.
        string getVideoInfoUrlStr = string.Format(mYoutubeGetInfoUrl + "?&asv=3&hl=en_US&el=detailpage&vq=auto&", Uri.EscapeDataString(videoId), Uri.EscapeDataString(mViInfo.PageUrl), Uri.EscapeDataString(strParameter));
        string getVideoInfoSource = null;

        System.Net.CookieContainer tmpCookies = mViInfo.Cookie.Cookies;
        if (!WebProcessor.DownloadProcessor.requestSource(getVideoInfoUrlStr,
               mViInfo.Proxy.ProxyUrl, mViInfo.Proxy.ProxyLogin, mViInfo.Proxy.ProxyPassword,
               null, ref tmpCookies, out getVideoInfoSource))
            throw new ParsingException();

        mViInfo.Cookie.Cookies = tmpCookies;

        if (string.IsNullOrEmpty(getVideoInfoSource))
            throw new ParsingException();

        // The whole reply is unescaped before use, so an encoded "status%3Dfail" is caught here
        // and both parsers below work on plain text.
        getVideoInfoSource = Uri.UnescapeDataString(getVideoInfoSource);
        if (getVideoInfoSource.Contains("status=fail"))
            throw new ParsingException();

        // A ParsingException passes on as one; any other failure, such as a non-numeric length in
        // parseBasicInfo, becomes a plain Exception. Resolve catches both and switches to the
        // player fallback.
        try
        {
            parseBasicInfo(ref mViInfo, getVideoInfoSource);
            parseVars(ref mViInfo, getVideoInfoSource);
        }
        catch (ParsingException e)
        {
            throw new ParsingException();
        }
        catch
        {
            throw new Exception();
        }
    }

    /// <summary>
    /// Sets Title, Duration and ThumbUrl from the unescaped info text. The title comes from the
    /// first pattern that succeeds: quoted title ended by "&amp;", quoted title with no end marker,
    /// then "text": ended by ",". When all three come up empty, the method throws ParsingException.
    /// </summary>
    private void parseBasicInfo(ref MediaInfo mViInfo, string tmpVideoInfoSource)
    {
        string jsonYoutubeTitle = null;
        if (!WebParser.getHtmlElement(tmpVideoInfoSource, "\"title\": \"", "&", out jsonYoutubeTitle) &&
            !WebParser.getHtmlElement(tmpVideoInfoSource, "\"title\": \"", null, out jsonYoutubeTitle))
            WebParser.getHtmlElement(tmpVideoInfoSource, "\"text\":", ",", out jsonYoutubeTitle);

        if (string.IsNullOrEmpty(jsonYoutubeTitle))
            throw new ParsingException();

        HexProcessor.fromUTF8toString(jsonYoutubeTitle, out jsonYoutubeTitle);
        mViInfo.Title = jsonYoutubeTitle;

        string jsonYoutubeLength = null;
        WebParser.getHtmlElement(tmpVideoInfoSource, "\"length_seconds\": \"", "&", out jsonYoutubeLength);
        // Convert.ToInt32 throws on a non-numeric length; a missing length simply leaves Duration
        // unchanged.
        if (!string.IsNullOrEmpty(jsonYoutubeLength))
            mViInfo.Duration = Convert.ToInt32(jsonYoutubeLength);

        string jsonYoutubeImage = null;
        WebParser.getHtmlElement(tmpVideoInfoSource, "\"IMAGE_URL\": \"", "&", out jsonYoutubeImage);

        // Falls back to an image address with no end marker when the "&"-ended pattern found
        // nothing.
        if (string.IsNullOrEmpty(jsonYoutubeImage))
            WebParser.getHtmlElement(tmpVideoInfoSource, "\"IMAGE_URL\": \"", null, out jsonYoutubeImage);

        if (!string.IsNullOrEmpty(jsonYoutubeImage))
        {
            HexProcessor.fromUTF8toString(jsonYoutubeImage, out jsonYoutubeImage);
            mViInfo.ThumbUrl = jsonYoutubeImage;
        }
    }

    /// <summary>
    /// Finds the player data in the page, ended by "\"," or else by "}}". When neither is found,
    /// the reason is read from the unavailable-player block: no block throws NeedLoginException,
    /// "Tough day, eh" throws RegionException, and any other text throws ParsingException. When
    /// data is found, basic info and variants are read from it.
    /// </summary>
    private void parseStreamingInfo(ref MediaInfo mInfo, string webSource, string videoId)
    {
        string jsonPlayer = null;
        string jsonPlayerError = null;
        if (!WebParser.getHtmlElement(webSource, "\"player\": ", "\",", out jsonPlayer) &&
            !WebParser.getHtmlElement(webSource, "\"player\":", "}}", out jsonPlayer))
        {
            if (!WebParser.getHtmlElement(webSource, "<div id=\"player-unavailable\"", "</div>", out jsonPlayerError))
            {
                throw new NeedLoginException();
            }

            bool value = false;
            WebParser.isExpressionExist(jsonPlayerError, "Tough day, eh", out value);
            if (value)
                throw new RegionException();

            throw new ParsingException();
        }

        try
        {
            parsePlayerStreamingInfo(ref mInfo, videoId);

            parseVars(ref mInfo, jsonPlayer);
        }
        catch (ParsingException e)
        {
            throw new ParsingException();
        }
        catch (Exception e)
        {
            throw new Exception();
        }

    }

    /// <summary>
    /// Asks WebParser for the title and for length_seconds using the canonical page address, and
    /// sets the thumbnail address to that address plus ".jpg". A false result for the title lookup
    /// throws ParsingException.
    /// </summary>
    private void parsePlayerStreamingInfo(ref MediaInfo mInfo, string videoId) {
        string configUrl = mYoutubeDomain + videoId;

        List<string> lstVideoInfoKeys = new List<string>();
        lstVideoInfoKeys.Add("title");

        System.Collections.Hashtable htVideoInfoValues = new Hashtable();
        if (!WebParser.parseXmlValues(configUrl, lstVideoInfoKeys, out htVideoInfoValues))
            throw new ParsingException();

        // The title entry must be present; a missing entry gives null here, and ToString then
        // throws.
        mInfo.Title = htVideoInfoValues["title"].ToString();


        List<string> lstPlayerInfoKeys = new List<string>();
        lstPlayerInfoKeys.Add("length_seconds");

        System.Collections.Hashtable htPlayerValues = new Hashtable();
        // Duration is set only when parseXML succeeds and the length is non-empty; otherwise it
        // keeps its earlier value.
        if (WebParser.parseXML(configUrl, "json", lstPlayerInfoKeys, out htPlayerValues) && !string.IsNullOrEmpty(htPlayerValues["length_seconds"].ToString()))
            mInfo.Duration = Convert.ToInt32(htPlayerValues["length_seconds"]);
       
        mInfo.ThumbUrl = mYoutubeDomain + videoId + ".jpg";
     }
}
