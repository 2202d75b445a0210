using System;

using CommonLib;

class Program
{
    /// <summary>
    /// Arguments: page address [login password [proxy [proxy login, proxy password]]]. Prints the
    /// video's title, duration, thumbnail and a line per variant; on a failure, its kind and exit
    /// code 1.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: <page address> [<login> <password> [<proxy> [<proxy login> <proxy password>]]]");
            return 1;
        }

        MediaInfo mInfo = new MediaInfo();
        mInfo.PageUrl = args[0];
        mInfo.Login.Login = argument(args, 1);
        mInfo.Login.Password = argument(args, 2);
        mInfo.Proxy.ProxyUrl = argument(args, 3);
        mInfo.Proxy.ProxyLogin = argument(args, 4);
        mInfo.Proxy.ProxyPassword = argument(args, 5);

        try
        {
            new AuthenticatedMediaParser().Resolve(ref mInfo);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.GetType().Name);
            return 1;
        }

        Console.WriteLine("Title: " + mInfo.Title);
        Console.WriteLine("Duration: " + mInfo.Duration);
        Console.WriteLine("Thumbnail: " + mInfo.ThumbUrl);
        foreach (QualityInfo qualityInfo in mInfo.QualityInfos)
            Console.WriteLine(qualityInfo.QualityType + " " + qualityInfo.ContainetType + " " + qualityInfo.FileSize + " " + qualityInfo.MediaUrl);
        return 0;
    }

    private static string argument(string[] args, int index)
    {
        return index < args.Length ? args[index] : null;
    }
}
