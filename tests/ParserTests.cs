/*
 * These xUnit tests run the authenticated parser end to end against a local HTTP server that the
 * static constructor starts once. The YOUTUBE_SITE and SIGNIN_SITE variables redirect the parser's
 * addresses to that server. Each test builds a MediaInfo through resolve. It then compares the
 * title, duration, thumbnail and a sorted, host-free list of variants, or expects a given
 * exception type. The expected values depend on the videos.txt that the server reads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using CommonLib;
using Xunit;

public class ParserTests
{
    static string mSite;

    // The stand-in site (stubs/MediaSite) serves these tests on a free port; both settings point
    // the parser at it.
    static ParserTests()
    {
        mSite = "http://127.0.0.1:" + freePort();
        MediaSite.Start(new Uri(mSite).Port);
        // These must be set before any parser is built, because MediaParserBase reads them only in
        // its constructor. Both point at the same host, so watch, info and sign-in requests all
        // reach the local server.
        Environment.SetEnvironmentVariable("YOUTUBE_SITE", mSite);
        Environment.SetEnvironmentVariable("SIGNIN_SITE", mSite);
    }

    private static int freePort()
    {
        // Port 0 asks the OS for an unused port, and the listener is stopped at once so the server
        // can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static MediaInfo resolve(string pageUrl, string login = null, string password = null, string proxyUrl = null)
    {
        MediaInfo mInfo = new MediaInfo();
        mInfo.PageUrl = pageUrl;
        mInfo.Login.Login = login;
        mInfo.Login.Password = password;
        mInfo.Proxy.ProxyUrl = proxyUrl;
        new AuthenticatedMediaParser().Resolve(ref mInfo);
        return mInfo;
    }

    private static string[] variants(MediaInfo mInfo)
    {
        // Stripping the host and sorting make the comparison independent of the chosen port and of
        // the parser's variant order, e.g. "[720p] 1000000 /media/pub0001/18".
        return mInfo.QualityInfos.Select(q => q.QualityType + " " + q.FileSize + " " + q.MediaUrl.Replace(mSite, "")).OrderBy(v => v).ToArray();
    }

    [Fact]
    public void ResolvesThroughTheVideoInfoReply()
    {
        MediaInfo mInfo = resolve("https://www.youtube.com/watch?v=pub0001");

        Assert.Equal("Café crème à la française", mInfo.Title);
        Assert.Equal(212, mInfo.Duration);
        Assert.Equal(mSite + "/vi/pub0001/default.jpg", mInfo.ThumbUrl);
        Assert.Equal(new[] { "[1080p] 3100000 /media/pub0001/37", "[720p] 1000000 /media/pub0001/18", "[720p] 1500000 /media/pub0001/34", "[720p] 2200000 /media/pub0001/45" }, variants(mInfo));
    }

    [Fact]
    public void FallsBackToTheWatchPageWhenTheVideoInfoReplyFails()
    {
        MediaInfo mInfo = resolve("https://www.youtube.com/watch?v=fall001");

        Assert.Equal("Read from the watch page", mInfo.Title);
        Assert.Equal(61, mInfo.Duration);
        // On the watch-page path the thumbnail comes out as the watch address with ".jpg"
        // appended, as this assertion pins down.
        Assert.Equal(mSite + "/watch?v=fall001.jpg", mInfo.ThumbUrl);
        Assert.Equal(new[] { "[360p] 600000 /media/fall001/43", "[720p] 400000 /media/fall001/18" }, variants(mInfo));
    }

    [Fact]
    public void AcceptsTheEmbedShortAndEncodedFormsAndRefusesOthers()
    {
        // All three forms must resolve to video id pub0002; the third is the percent-encoded watch
        // address.
        foreach (string pageUrl in new[] { "https://www.youtube.com/embed/pub0002", "https://youtu.be/pub0002", "https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3Dpub0002" })
            Assert.Equal("Morning walk", resolve(pageUrl).Title);

        Assert.Throws<ParsingException>(() => resolve("https://www.example.com/video/pub0002"));
    }

    [Fact]
    public void RefusesRemovedAndRegionBlockedVideos()
    {
        Assert.Throws<NeedLoginException>(() => resolve("https://youtu.be/gone001"));
        Assert.Throws<RegionException>(() => resolve("https://youtu.be/regn001"));
    }

    [Fact]
    public void SignsInAndResolvesTheVideoThatNeedsAnAccount()
    {
        MediaInfo mInfo = resolve("https://youtu.be/acct001", "viewer@example.com", "open-sesame");

        Assert.Equal("Members only", mInfo.Title);
        Assert.Equal(new[] { "[720p] 700000 /media/acct001/18", "[720p] 900000 /media/acct001/45" }, variants(mInfo));
    }

    [Fact]
    public void AWrongPasswordFailsTheSignInAndResolveReportsIt()
    {
        MediaInfo mInfo = new MediaInfo();
        // A direct TryLogin call on an empty MediaInfo reports the wrong password as false, while
        // Resolve turns the same failure into LoginException.
        Assert.False(new AuthenticatedMediaParser().TryLogin("viewer@example.com", "guess", ref mInfo));

        Assert.Throws<LoginException>(() => resolve("https://youtu.be/pub0002", "viewer@example.com", "guess"));
    }

    [Fact]
    public void RequestsGoThroughTheGivenProxy()
    {
        // The server itself acts as the proxy here, so the variants must match those of a direct
        // request.
        Assert.Equal(variants(resolve("https://youtu.be/pub0002")), variants(resolve("https://youtu.be/pub0002", proxyUrl: mSite)));

        // Nothing listens on a port that was just freed, so the requests fail and Resolve ends in
        // ParsingException.
        Assert.Throws<ParsingException>(() => resolve("https://youtu.be/pub0002", proxyUrl: "http://127.0.0.1:" + freePort()));
    }

    [Fact]
    public void DropsEveryVariantWithoutAnAddressAndSizesTheRest()
    {
        MediaInfo mInfo = resolve("https://youtu.be/gaps001");

        // gaps001 lists variants with no address; only the three that have one remain, each with
        // its listed size.
        Assert.Equal(new[] { "[1080p] 1400000 /media/gaps001/37", "[720p] 1200000 /media/gaps001/34", "[720p] 1300000 /media/gaps001/45" }, variants(mInfo));
    }

    [Fact]
    public void TakesTheContainerFromTheFormatLettersAnywhereInTheKey()
    {
        MediaInfo mInfo = resolve("https://youtu.be/pub0001");

        Assert.Equal(ContainerType.CONTAINER_TYPE_WEBM, mInfo.QualityInfos.Single(q => q.MediaUrl.EndsWith("/34")).ContainetType);
        Assert.Equal(ContainerType.CONTAINER_TYPE_MP4, mInfo.QualityInfos.Single(q => q.MediaUrl.EndsWith("/45")).ContainetType);
        Assert.Equal(ContainerType.CONTAINER_TYPE_MP4, mInfo.QualityInfos.Single(q => q.MediaUrl.EndsWith("/37")).ContainetType);
    }
}
