// A plain stand-in for the ad network's server. It answers GET /oapi/reqAd.jsp with one ad built from the
// request, in the XML that TorbeNix parses, and records each ad request and each beacon hit.
using System.Collections.Concurrent;
using System.Security;

namespace ZALVILIX.Stubs;

public sealed class AdServer
{
    private static readonly string[] AnyType = { "IMG", "TXT", "RICHMEDIA" };
    private static readonly Dictionary<string, string> Sizes = new()
    {
        ["mma"] = "320x50", ["leader"] = "728x90", ["medrect"] = "300x250", ["sky"] = "120x600",
    };
    private int adCount;

    public ConcurrentQueue<string> AdRequests { get; } = new();
    public ConcurrentQueue<string> BeaconHits { get; } = new();

    public WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.MapGet("/oapi/reqAd.jsp", (HttpRequest request) => Results.Content(AnswerAd(request), "text/xml"));
        app.MapGet("/oapi/beacon", (HttpRequest request) =>
        {
            BeaconHits.Enqueue(request.QueryString.Value);
            Console.WriteLine("beacon hit: " + request.QueryString.Value);
            return Results.Ok();
        });
        return app;
    }

    private string AnswerAd(HttpRequest request)
    {
        AdRequests.Enqueue(request.QueryString.Value);
        Console.WriteLine("ad request: " + request.QueryString.Value);
        var query = request.Query;
        if (string.IsNullOrEmpty(query["pub"]) || query["pub"] == "0" || string.IsNullOrEmpty(query["adspace"]) || query["adspace"] == "0")
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<response><status>error</status>"
                + "<error><code>84</code><desc>Missing parameters: pub and adspace are required</desc></error></response>";

        int id = Interlocked.Increment(ref adCount);
        string type = query["format"].ToString() switch
        {
            "IMG" => "IMG", "txt" => "TXT", "richmedia" => "RICHMEDIA", _ => AnyType[id % AnyType.Length],
        };
        string dimension = query["dimension"].ToString();
        string size = dimension.StartsWith("full_") ? dimension.Substring(5) : Sizes.GetValueOrDefault(dimension, "320x50");
        string[] wh = size.Split('x');
        string server = "http://" + request.Host;
        string target = server + "/landing/" + id;
        string content = type switch
        {
            "TXT" => "<adtext>Ad " + id + ": visit the advertiser</adtext>",
            "RICHMEDIA" => "<mediadata>" + SecurityElement.Escape("<html><body><a href=\"" + target + "\"><div style=\"width:" + wh[0]
                + "px;height:" + wh[1] + "px\">Ad " + id + "</div></a></body></html>") + "</mediadata>",
            _ => "",
        };
        string user = query["ownid"].ToString() + query["wpid"].ToString();
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<response><status>success</status>"
            + "<user><id>" + SecurityElement.Escape(user) + "</id></user>"
            + "<ads><ad id=\"" + id + "\" type=\"" + type + "\" width=\"" + wh[0] + "\" height=\"" + wh[1] + "\">"
            + "<log-id>log-" + id + "</log-id>"
            + "<valid start=\"" + DateTime.UtcNow.ToString("s") + "\" end=\"" + DateTime.UtcNow.AddHours(1).ToString("s") + "\" max=\"1\"/>"
            + "<link>" + server + "/img/" + size + ".png</link>"
            + "<action target=\"" + target + "\" type=\"url\" acc=\"browser\"/>"
            + content
            + "<beacons><beacon>" + server + "/oapi/beacon?ad=" + id + "&amp;n=1</beacon>"
            + "<beacon>" + server + "/oapi/beacon?ad=" + id + "&amp;n=2</beacon></beacons>"
            + "</ad></ads></response>";
    }
}
