// Does an app's part with the ad engine: a banner ad of one size, then an interstitial.
// Usage: dotnet run --project example -- PUB ADSPACE [mma|leader|medrect|sky] [Debug]
using ZALVILIX;

int pub = args.Length > 0 ? int.Parse(args[0]) : 0;
int adspace = args.Length > 1 ? int.Parse(args[1]) : 0;
string size = args.Length > 2 ? args[2] : "mma";
// Debug is looked for at any position, so with only three arguments, as in 5 7 Debug, it also
// becomes the size and the request falls to GetAd.
bool debug = args.Contains("Debug");

var banner = NewTorbeNix();
// Any size other than the three named here, mma included, asks through GetAd.
await Show(banner, size switch
{
    "leader" => banner.GetLeaderAd,
    "medrect" => banner.GetMedRectAd,
    "sky" => banner.GetSkyAd,
    _ => banner.GetAd,
});
banner.Dispose();

var interstitial = NewTorbeNix();
await Show(interstitial, interstitial.GetInterstitialAd);
interstitial.callBeacons();
await Task.Delay(1000);
interstitial.Dispose();

TorbeNix NewTorbeNix()
{
    return new TorbeNix { Pub = pub, Adspace = adspace, Debug = debug };
}

async Task Show(TorbeNix torbeNix, Func<Task> request)
{
    var done = new TaskCompletionSource();
    torbeNix.NewAdAvailable += (sender, e) => done.TrySetResult();
    // TrySetResult lets whichever event comes first end the wait, and later events pass without
    // throwing.
    torbeNix.GetAdError += (sender, code, description) => done.TrySetResult();
    await request();
    // After 30 seconds without either event, the properties are printed as they stand.
    await Task.WhenAny(done.Task, Task.Delay(30000));
    Console.WriteLine($"Status: {torbeNix.Status}\nAdType: {torbeNix.AdType}\nAdImageUri: {torbeNix.AdImageUri}\nUri: {torbeNix.Uri}\n"
        + $"AdText: {torbeNix.AdText}\nMediaData: {torbeNix.MediaData}\nErrorCode: {torbeNix.ErrorCode}\nErrorDescription: {torbeNix.ErrorDescription}\n");
}
