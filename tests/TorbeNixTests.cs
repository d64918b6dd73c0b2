/*
 * Runs TorbeNix end to end against the AdServer stub held by the shared ServerFixture. Each test
 * builds an instance for pub 923 and adspace 4501 and runs one request through Fetch. It then
 * checks the instance's properties, the query string the stub recorded and the beacon hits it
 * logged. Fetch waits for the first of NewAdAvailable or GetAdError and disposes the instance
 * whether the request succeeds or throws. Some tests point HttpClient.DefaultProxy at a closed
 * port or a fixed-answer server, so the constructor puts the stub back before each test, and tests
 * run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Windows.Devices.Geolocation;
using Xunit;

namespace ZALVILIX.Tests;

[Collection("ad server")]
public sealed class TorbeNixTests
{
    private readonly ServerFixture fixture;

    public TorbeNixTests(ServerFixture fixture)
    {
        this.fixture = fixture;
        fixture.UseServer();
    }

    private static TorbeNix NewTorbeNix()
    {
        return new TorbeNix { Pub = 923, Adspace = 4501 };
    }

    /// <summary>Runs one request and waits for the engine's answer: (NewAdAvailable raised, code, description).</summary>
    private static async Task<(bool NewAd, string Code, string Description)> Fetch(TorbeNix torbeNix, Func<Task> request, bool withErrorHandler = true)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the engine's
        // event handler, so Dispose in the finally block does not run while the engine is still
        // raising the event.
        var answer = new TaskCompletionSource<(bool, string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // NewAdAvailable carries no error, so the code and description are read from the instance;
        // after an error status with no GetAdError handler, they hold the server's code.
        torbeNix.NewAdAvailable += (sender, e) => answer.TrySetResult((true, torbeNix.ErrorCode, torbeNix.ErrorDescription));
        if (withErrorHandler)
            torbeNix.GetAdError += (sender, code, description) => answer.TrySetResult((false, code, description));
        try
        {
            await request();
            // After 20 seconds without either event, WaitAsync throws TimeoutException, so the
            // test fails instead of hanging.
            return await answer.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            torbeNix.Dispose();
        }
    }

    private string LastRequest()
    {
        return fixture.Server.AdRequests.Last();
    }

    private List<string> BeaconHits(TorbeNix torbeNix)
    {
        string ad = "?ad=" + torbeNix.Uri.Split('/').Last() + "&";
        return fixture.Server.BeaconHits.Where(hit => hit.StartsWith(ad)).ToList();
    }

    private static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart (about 5 seconds), and returns quietly if the
        // condition never holds, so the assertion that follows reports the failure.
        for (int i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
    }

    [Fact]
    public async Task BannerAdArrivesThroughGetAdWithItsBeaconsFired()
    {
        var torbeNix = NewTorbeNix();
        torbeNix.Format = TorbeNix.FormatRequested.img;

        var answer = await Fetch(torbeNix, torbeNix.GetAd);

        Assert.True(answer.NewAd);
        Assert.Equal("success", torbeNix.Status);
        Assert.Equal("IMG", torbeNix.AdType);
        Assert.EndsWith("/img/320x50.png", torbeNix.AdImageUri);
        Assert.Contains("/landing/", torbeNix.Uri);
        Assert.Contains("&dimension=mma", LastRequest());
        // A banner fires both beacons by itself once the ad arrives; an interstitial does not.
        await Eventually(() => BeaconHits(torbeNix).Count == 2);
        torbeNix.callBeacons();
        await Task.Delay(500);
        // Exactly one hit per beacon after callBeacons shows that a banner's beacons are not sent
        // again on request. The hits are sorted because they can arrive in either order.
        Assert.Equal(new[] { "n=1", "n=2" }, BeaconHits(torbeNix).Select(hit => hit.Split('&').Last()).Order());
    }

    [Theory]
    [InlineData("leader", "&dimension=leader", "728x90")]
    [InlineData("medrect", "&dimension=medrect", "300x250")]
    [InlineData("sky", "&dimension=sky", "120x600")]
    [InlineData("interstitial", "&dimensionstrict=true&dimension=full_768x1024", "768x1024")]
    public async Task EachSizedRequestAsksForItsDimension(string size, string dimension, string imageSize)
    {
        var torbeNix = NewTorbeNix();
        torbeNix.Format = TorbeNix.FormatRequested.img;
        Func<Task> request = size switch
        {
            "leader" => torbeNix.GetLeaderAd,
            "medrect" => torbeNix.GetMedRectAd,
            "sky" => torbeNix.GetSkyAd,
            _ => torbeNix.GetInterstitialAd,
        };

        await Fetch(torbeNix, request);

        Assert.EndsWith(dimension, LastRequest());
        Assert.EndsWith("/img/" + imageSize + ".png", torbeNix.AdImageUri);
    }

    [Fact]
    public async Task InterstitialAfterABannerOnTheSameInstanceAsksForTheFullScreen()
    {
        var torbeNix = NewTorbeNix();
        await Fetch(torbeNix, torbeNix.GetMedRectAd);
        await Eventually(() => BeaconHits(torbeNix).Count == 2);
        await Task.Delay(500);

        // The first Fetch disposed this instance, and the request runs on it anyway. The assertion
        // checks that the medrect dimension does not carry over into the interstitial.
        await Fetch(torbeNix, torbeNix.GetInterstitialAd);

        Assert.EndsWith("&dimensionstrict=true&dimension=full_768x1024", LastRequest());
    }

    [Fact]
    public async Task InterstitialFiresNoBeaconUntilCallBeaconsWhichFiresEachOnce()
    {
        var torbeNix = NewTorbeNix();
        torbeNix.Format = TorbeNix.FormatRequested.txt;

        await Fetch(torbeNix, torbeNix.GetInterstitialAd);
        Assert.Equal("TXT", torbeNix.AdType);
        Assert.StartsWith("Ad ", torbeNix.AdText);
        await Task.Delay(500);
        // Nothing has reached the stub half a second after the ad arrived, so the interstitial's
        // beacons wait for callBeacons.
        Assert.Empty(BeaconHits(torbeNix));

        torbeNix.callBeacons();
        // The second call must send nothing more; the count and distinct count of 2 together rule
        // out a repeated beacon.
        torbeNix.callBeacons();
        await Eventually(() => BeaconHits(torbeNix).Count == 2);
        await Task.Delay(500);

        Assert.Equal(2, BeaconHits(torbeNix).Count);
        Assert.Equal(2, BeaconHits(torbeNix).Distinct().Count());
    }

    [Fact]
    public async Task ServerErrorArrivesThroughGetAdErrorOrElseNewAdAvailable()
    {
        var torbeNix = NewTorbeNix();
        torbeNix.Pub = 0;
        var answer = await Fetch(torbeNix, torbeNix.GetAd);
        Assert.False(answer.NewAd);
        Assert.Equal("84", answer.Code);
        Assert.StartsWith("Missing parameters", answer.Description);

        torbeNix = NewTorbeNix();
        torbeNix.Adspace = 0;
        // With no GetAdError handler, the error status arrives through NewAdAvailable, and Status
        // and ErrorCode on the instance hold "error" and 84.
        answer = await Fetch(torbeNix, torbeNix.GetAd, withErrorHandler: false);
        Assert.True(answer.NewAd);
        Assert.Equal("error", torbeNix.Status);
        Assert.Equal("84", answer.Code);
    }

    [Fact]
    public async Task LocationWithoutAFixStillAsksForTheAd()
    {
        Exception denied = Geolocator.Failure;
        // Swaps the stub's default access-denied failure for a COMException with a timeout
        // message. The finally block restores it for later tests.
        Geolocator.Failure = new COMException("This operation returned because the timeout period expired.", unchecked((int)0x800705B4));
        try
        {
            var torbeNix = NewTorbeNix();
            // Gps is set by hand, so it must be sent even though the location lookup fails.
            torbeNix.Gps = "53.8%2C-1.55";

            var answer = await Fetch(torbeNix, torbeNix.GetInterstitialAd);

            Assert.True(answer.NewAd);
            Assert.Contains("&gps=53.8%2C-1.55", LastRequest());
        }
        finally
        {
            Geolocator.Failure = denied;
        }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, and stopping the listener leaves nothing on it, so
    /// connecting there is refused.
    /// </summary>
    private static string ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    [Fact]
    public async Task UnreachableServerArrivesAsCommunicationsError()
    {
        HttpClient.DefaultProxy = new WebProxy(ClosedPort());
        var torbeNix = NewTorbeNix();

        var answer = await Fetch(torbeNix, torbeNix.GetAd);

        Assert.False(answer.NewAd);
        Assert.Equal(((int)TorbeNix.ErrorCodes.Communications_Error).ToString(), answer.Code);
        Assert.StartsWith("Communications failure retrieving ad", answer.Description);
    }

    [Fact]
    public async Task RequestCarriesOptionsAndTargetingOnlyWhenSet()
    {
        var torbeNix = NewTorbeNix();
        await Fetch(torbeNix, torbeNix.GetAd);
        string plain = LastRequest();
        // These are the defaults sent with nothing set: all formats, no rich-media changes, coppa
        // 0, portrait and an empty ownid.
        foreach (string option in new[] { "&format=all", "&modifyrm=false", "&coppa=0", "&portrait=true", "&client=sdkw10-100", "&ownid=" })
            Assert.Contains(option, plain);
        foreach (string name in new[] { "age", "gender", "kws", "qs", "city", "country", "countrycode", "state", "zip", "gps", "wpid" })
            Assert.DoesNotContain("&" + name + "=", plain);

        torbeNix = NewTorbeNix();
        torbeNix.Format = TorbeNix.FormatRequested.richmedia;
        torbeNix.Coppa = true;
        torbeNix.ModifyRM = true;
        torbeNix.Age = 33;
        torbeNix.Gender = "f";
        // The request still carries gender=f, so the later value "x" is not taken and the earlier
        // one stays.
        torbeNix.Gender = "x";
        torbeNix.Kws = "tea";
        torbeNix.Qs = "green+tea";
        torbeNix.City = "Leeds";
        torbeNix.Country = "England";
        torbeNix.Countrycode = "GB";
        torbeNix.State = "Yorkshire";
        torbeNix.Zip = "LS1";
        torbeNix.Gps = "53.8%2C-1.55";
        torbeNix.Portrait = false;
        await Fetch(torbeNix, torbeNix.GetAd);
        string set = LastRequest();
        foreach (string option in new[] { "&format=richmedia", "&modifyrm=true", "&coppa=1", "&age=33", "&gender=f", "&kws=tea", "&qs=green+tea",
            "&city=Leeds", "&country=England", "&countrycode=GB", "&state=Yorkshire", "&zip=LS1", "&gps=53.8%2C-1.55", "&portrait=false" })
            Assert.Contains(option, set);
        Assert.Equal("RICHMEDIA", torbeNix.AdType);
        // For rich media, the stub wraps the ad in a link to the same landing address that becomes
        // Uri.
        Assert.Contains(torbeNix.Uri, torbeNix.MediaData);
    }

    private sealed class Capture : TraceListener
    {
        public readonly System.Text.StringBuilder Text = new System.Text.StringBuilder();
        public override void Write(string message) { lock (Text) Text.Append(message); }
        public override void WriteLine(string message) { lock (Text) Text.AppendLine(message); }
    }

    [Fact]
    public async Task DebugWritesTheErrorEntryAndOnlyWithDebugOn()
    {
        HttpClient.DefaultProxy = new WebProxy(ClosedPort());
        var capture = new Capture();
        Trace.Listeners.Add(capture);
        try
        {
            var torbeNix = NewTorbeNix();
            await Fetch(torbeNix, torbeNix.GetAd);
            Assert.Equal("", capture.Text.ToString());

            torbeNix = NewTorbeNix();
            torbeNix.Debug = true;
            await Fetch(torbeNix, torbeNix.GetAd);
            string entry = capture.Text.ToString();
            Assert.Contains("SOMA Error", entry);
            Assert.Contains("Pub:923", entry);
            Assert.Contains("Adspace:4501", entry);
            Assert.Contains("Error: Error occurred during retrieval of ad XML", entry);
        }
        finally
        {
            Trace.Listeners.Remove(capture);
        }
    }

    [Fact]
    public void AdIntervalKeepsItsBounds()
    {
        var torbeNix = NewTorbeNix();
        // Both bounds are inclusive. An out-of-range value becomes 60000 rather than the nearer
        // bound: 9999 gives 60000, not 10000.
        torbeNix.AdInterval = 10000;
        Assert.Equal(10000, torbeNix.AdInterval);
        torbeNix.AdInterval = 240000;
        Assert.Equal(240000, torbeNix.AdInterval);
        torbeNix.AdInterval = 9999;
        Assert.Equal(60000, torbeNix.AdInterval);
        torbeNix.AdInterval = 240001;
        Assert.Equal(60000, torbeNix.AdInterval);
    }

    /// <summary>
    /// {0} takes the ad type. A test body that does not start with "&lt;" is put in here, so
    /// "VIDEO" yields type="VIDEO".
    /// </summary>
    private const string Ad = "<?xml version=\"1.0\"?><response><status>success</status><ads><ad id=\"7\" type=\"{0}\">"
        + "<link>http://ads.example/a.png</link><action target=\"http://ads.example/\"/></ad></ads></response>";

    /// <summary>
    /// HTTP 500 also comes out as code 108, with a Communications failure description, whereas an
    /// unreachable server gets Communications_Error.
    /// </summary>
    [Theory]
    [InlineData(200, "<response><status>success</status></response>", "Unknown ad type from Ralvato:")]
    [InlineData(200, "VIDEO", "Unknown ad type from Ralvato:VIDEO")]
    [InlineData(200, "<response><status>success</status><ads><ad id=\"7\" type=\"IMG\"><action target=\"http://ads.example/\"/></ad></ads></response>", "no Image url specified in Response XML")]
    [InlineData(200, "<response><status>success</status><ads><ad id=\"7\" type=\"IMG\"><link>http://ads.example/a.png</ads></response>", "Invalid XML was retrieved")]
    [InlineData(500, "IMG", "Communications failure retrieving ad: InternalServerError")]
    public async Task UnusableAnswerArrivesAsError108(int status, string body, string description)
    {
        // Answering repoints DefaultProxy, and await using stops this server when the test ends.
        await using var server = await ServerFixture.Answering(status, body.StartsWith("<") ? body : string.Format(Ad, body));
        var torbeNix = NewTorbeNix();

        var answer = await Fetch(torbeNix, torbeNix.GetAd);

        Assert.False(answer.NewAd);
        Assert.Equal("108", answer.Code);
        Assert.Equal(description, answer.Description);
    }
}
