/*
 * Wraps a full-screen ad that is shown in a XAML Popup. Callers set request and targeting
 * properties and call LoadInterstitial, which copies the cached values into a shared TorbeNix,
 * records the window orientation and awaits GetInterstitialAd. When TorbeNix raises
 * NewAdAvailable, the handler either reports AdError or builds a hidden AdViewer in the popup and
 * raises this class's NewAdAvailable; ShowInterstitial then makes that viewer visible and fires
 * beacons, so it must follow that event. Tapping the ad opens a second popup with the
 * click-through page. Closing that page or tapping the close button ends the interstitial through
 * CloseInterstitial, which resets rotation and raises AdClosed.
 */
using ZALVILIX.Infrastructure;
using System;
using System.Diagnostics;
using Windows.Graphics.Display;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace ZALVILIX {
    /// <summary>
    /// Full-screen ad wrapper: setters cache request details and forward them to the shared TorbeNix
    /// once it exists; LoadInterstitial copies all cached values again before each request.
    /// </summary>
    public class SomaInterstitialAd {
        /// <summary>
        /// Raised only after PreloadInterstitial has built the hidden viewer. The viewer is built
        /// only when this event has a subscriber, so a caller that plans to call ShowInterstitial
        /// must subscribe before loading.
        /// </summary>
        public delegate void OnAdAvailable(object sender, EventArgs e);
        public event OnAdAvailable NewAdAvailable;
        /// <summary>
        /// Receives TorbeNix's error code and description when the response status is "error"; no
        /// viewer is built in that case.
        /// </summary>
        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);
        public event OnAdError AdError;

        /// <summary>
        /// Raised at the start of every showClickThruAd call, before any URI check, with a new
        /// Object as sender rather than this.
        /// </summary>
        public delegate void OnAdClick(object sender, EventArgs e);
        public event OnAdClick AdClick;

        /// <summary>
        /// Raised by CloseInterstitial, which runs from the close button or when the click-through
        /// popup closes.
        /// </summary>
        public delegate void OnAdClosed(object sender, EventArgs e);
        public event OnAdClosed AdClosed;

        /// <summary>
        /// Created once in the constructor and reused for every ad; PreloadInterstitial replaces
        /// its Child, and image ads also receive it through the AdViewer constructor.
        /// </summary>
        private Popup popup;
        /// <summary>
        /// Created on the first click-through and kept, so its Closed handler is attached only
        /// once.
        /// </summary>
        private Popup adClickPopup;

        /// <summary>
        /// Rebuilt for each ad in PreloadInterstitial and null until the first ad without an error
        /// status arrives with a NewAdAvailable subscriber.
        /// </summary>
        private AdViewer adViewer;
        private AdViewer adViewerClickAd;

        /// <summary>
        /// Null until the first LoadInterstitial. Setters forward values only once it exists, so
        /// values set earlier wait in the fields below and are copied on load.
        /// </summary>
        private TorbeNix torbeNix;
        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private int _adInterval;
        private int _adspace;
        private int _pub;
        private int _age;
        private string _gender;
        private string _kws;
        private string _qs;
        private string _city;
        private string _country;
        private string _countrycode;
        private string _state;
        private string _zip;
        private string _gps;
        private bool _showErrors;
        private bool _debug;
        private bool _modifyRM;
        private bool _coppa;
        private bool _formatStrict;
        /// <summary>
        /// Location use starts allowed and the format starts as image ads until the caller changes
        /// them.
        /// </summary>
        private bool _locationUseOK = true;
        private TorbeNix.FormatRequested _format = TorbeNix.FormatRequested.img;
        /// <summary>
        /// When empty, a click uses the ad's TorbeNix.Uri and copies it here; it is cleared when
        /// the click-through popup closes.
        /// </summary>
        public string adClickThruUri = "";
        private Brush _background;
        private object showAdLock = new object();

        public int adCounter;

        /// <summary>
        /// Each forwarding setter stores the value first, then pushes it to an existing TorbeNix at
        /// once, so a change takes effect even without a new LoadInterstitial.
        /// </summary>
        public int Adspace {
            get { return _adspace; }
            set {
                _adspace = value;
                if (torbeNix != null) {
                    torbeNix.Adspace = _adspace;
                }
            }
        }

        public int Pub {
            get { return _pub; }
            set {
                _pub = value;
                if (torbeNix != null) {
                    torbeNix.Pub = _pub;
                }
            }
        }

        public int AdSpaceHeight {
            get { return _adSpaceHeight; }
            set {
                _adSpaceHeight = value;
                if (torbeNix != null) {
                    torbeNix.AdSpaceHeight = _adSpaceHeight;
                }
            }
        }

        public int AdSpaceWidth {
            get { return _adSpaceWidth; }
            set {
                _adSpaceWidth = value;
                if (torbeNix != null) {
                    torbeNix.AdSpaceWidth = _adSpaceWidth;
                }
            }
        }

        /// <summary>
        /// These flags are not forwarded by their setters; they reach TorbeNix only on the next
        /// LoadInterstitial.
        /// </summary>
        public bool LocationUseOK {
            get { return _locationUseOK; }
            set { _locationUseOK = value; }
        }

        public bool Debug {
            get { return _debug; }
            set { _debug = value; }
        }

        public TorbeNix.FormatRequested Format {
            get { return _format; }
            set { _format = value; }
        }

        public bool ModifyRM {
            get { return _modifyRM; }
            set { _modifyRM = value; }
        }

        public bool Coppa {
            get { return _coppa; }
            set { _coppa = value; }
        }

        public bool FormatStrict {
            get { return _formatStrict; }
            set { _formatStrict = value; }
        }

        public int Age {
            get { return _age; }
            set {
                _age = value;
                if (torbeNix != null) {
                    torbeNix.Age = _age;
                }
            }
        }

        /// <summary>
        /// Only "m" or "f" is accepted; any other value, null included, is ignored and the previous
        /// value kept. For example, setting "x" after "f" leaves "f".
        /// </summary>
        public string Gender {
            get { return _gender; }
            set {
                if (value == "m" || value == "f") {
                    _gender = value;
                    if (torbeNix != null) {
                        torbeNix.Gender = _gender;
                    }
                }
            }
        }

        public string Kws {
            get { return _kws; }
            set {
                _kws = value;
                if (torbeNix != null) {
                    torbeNix.Kws = _kws;
                }
            }
        }

        public string Qs {
            get { return _qs; }
            set {
                _qs = value;
                if (torbeNix != null) {
                    torbeNix.Qs = _qs;
                }
            }
        }

        public string City {
            get { return _city; }
            set {
                _city = value;
                if (torbeNix != null) {
                    torbeNix.City = _city;
                }
            }
        }

        public string Country {
            get { return _country; }
            set {
                _country = value;
                if (torbeNix != null) {
                    torbeNix.Country = _country;
                }
            }
        }

        public string Countrycode {
            get { return _countrycode; }
            set {
                _countrycode = value;
                if (torbeNix != null) {
                    torbeNix.Countrycode = _countrycode;
                }
            }
        }

        public string State {
            get { return _state; }
            set {
                _state = value;
                if (torbeNix != null) {
                    torbeNix.State = _state;
                }
            }
        }

        public string Zip {
            get { return _zip; }
            set {
                _zip = value;
                if (torbeNix != null) {
                    torbeNix.Zip = _zip;
                }
            }
        }

        public string Gps {
            get { return _gps; }
            set {
                _gps = value;
                if (torbeNix != null) {
                    torbeNix.Gps = _gps;
                }
            }
        }

        public bool ShowErrors {
            get { return _showErrors; }
            set { _showErrors = value; }
        }

        /// <summary>
        /// While no brush is set, the current theme's page background brush is used; setting null
        /// restores that fallback. The "as" cast yields null if the resource is not a Brush.
        /// </summary>
        public Brush Background {
            get {
                if (_background == null) {
                    return Application.Current.Resources["ApplicationPageBackgroundThemeBrush"] as Brush;
                }

                return _background;
            }
            set { _background = value; }
        }

        /// <summary>
        /// Only the main popup is made here; TorbeNix and the viewers are created later.
        /// </summary>
        public SomaInterstitialAd() {
            popup = new Popup();
        }

        /// <summary>
        /// Because it is async void, callers cannot await the result; the outcome arrives only
        /// through the NewAdAvailable or AdError events.
        /// </summary>
        public async void LoadInterstitial() {
            if (torbeNix == null) {
                torbeNix = new TorbeNix();
            }
            // The handler removes itself on first call, so it is attached again here for each
            // load; otherwise only the first load would ever be reported. Removing it first keeps
            // one handler when a load starts before the previous one was answered.
            torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
            torbeNix.NewAdAvailable += torbeNix_NewAdAvailable;

            torbeNix.Adspace = _adspace;
            torbeNix.Pub = _pub;
            torbeNix.AdSpaceHeight = _adSpaceHeight;
            torbeNix.AdSpaceWidth = _adSpaceWidth;
            torbeNix.AdInterval = _adInterval;

            torbeNix.Debug = _debug;
            torbeNix.LocationUseOK = _locationUseOK;
            torbeNix.Format = _format;
            torbeNix.ModifyRM = _modifyRM;
            torbeNix.Coppa = _coppa;
            torbeNix.FormatStrict = _formatStrict;

            // Unset targeting values (zero age, null strings) are skipped so they do not overwrite
            // values already held by a reused TorbeNix.
            if (_age != 0) torbeNix.Age = _age;
            if (_city != null) torbeNix.City = _city;
            if (_country != null) torbeNix.Country = _country;
            if (_countrycode != null) torbeNix.Countrycode = _countrycode;
            if (_gender != null) torbeNix.Gender = _gender;
            if (_gps != null) torbeNix.Gps = _gps;
            if (_kws != null) torbeNix.Kws = _kws;
            if (_qs != null) torbeNix.Qs = _qs;
            if (_state != null) torbeNix.State = _state;
            if (_zip != null) torbeNix.Zip = _zip;

            // Height greater than width selects portrait. A 480×800 window gives portrait, while
            // 800×480 or a square window gives landscape. PreloadInterstitial later locks rotation
            // to this choice.
            var bounds = Windows.UI.Xaml.Window.Current.Bounds;
            if (bounds.Height > bounds.Width) {
                torbeNix.Portrait = true;
            }
            else {
                torbeNix.Portrait = false;
            }

            // The response is handled in torbeNix_NewAdAvailable, not after this await.
            await torbeNix.GetInterstitialAd();
        }

        /// <summary>
        /// Requires PreloadInterstitial to have built adViewer. Beacons are fired on every call,
        /// and BeaconsFired is set only after they run.
        /// </summary>
        public void ShowInterstitial() {
            adViewer.Visibility = Visibility.Visible; 
            torbeNix.callBeacons();
            torbeNix.BeaconsFired = true;
        }

        /// <summary>
        /// Locks rotation to the orientation recorded at request time and picks the viewer content
        /// from the status and AdType. It then opens the popup with the viewer collapsed, so the ad
        /// is in place but stays invisible until ShowInterstitial.
        /// </summary>
        private void PreloadInterstitial() {
            if (torbeNix.Portrait) 
                DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
            else
                DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;

            // An error response still gets a viewer, showing a text message built from the
            // description and the code.
            if (torbeNix.Status == "error") {
                adViewer = new AdViewer(
                    false, false, true, true, String.Empty, null,
                    torbeNix.ErrorDescription + " == error code: " + torbeNix.ErrorCode, this.Background,
                    null, null, null);
            }
            else if (torbeNix.AdType == "TXT") {
                // Text ads show AdText as a message, with no image.
                adViewer = new AdViewer(
                    false, false, true, true, String.Empty, null,
                    torbeNix.AdText, this.Background,
                   null, null, null);
            }
            else if (torbeNix.AdType == "RICHMEDIA") {
                // Rich media and every other type load AdImageUri and receive the popup, the
                // TorbeNix and this instance.
                adViewer = new AdViewer(false, true, false, true, torbeNix.AdImageUri, null,
                    String.Empty, this.Background, popup,torbeNix, this);
            }
            else {
                adViewer = new AdViewer(false, true, false, true, torbeNix.AdImageUri, null,
                    String.Empty, this.Background, popup, torbeNix, this);
            }

            // Handlers are attached to each new viewer. The previous viewer stops being shown
            // because the popup's Child is replaced.
            adViewer.ButtonCloseTap += new AdViewer.OnButtonCloseTap(buttonCloseAd_Tap);
            adViewer.ImageAdImageTap +=new AdViewer.OnImageAdImageTap(imageInterstitialAdIMage_Tap);
            adViewer.TextBlockMessageTap += new AdViewer.OnTextBlockMessageTap(adViewer_TextBlockMessageTap);

            popup.Child = adViewer;

            // The popup is open while its child is collapsed, so nothing appears until
            // ShowInterstitial.
            popup.IsOpen = true;
            adViewer.Visibility = Visibility.Collapsed;
        }
     
        private void imageInterstitialAdIMage_Tap(object sender, TappedRoutedEventArgs e) {
            showClickThruAd();
        }

        private void adViewer_TextBlockMessageTap(object sender, TappedRoutedEventArgs e) {
            showClickThruAd();
        }

        /// <summary>
        /// Opens the click-through page only when either the ad's URI or the override is non-empty;
        /// AdClick is raised even when no page opens.
        /// </summary>
        public void showClickThruAd() {
            if (this.AdClick != null) {
                this.AdClick(new Object(), new EventArgs());
            }


            if (torbeNix.Uri != string.Empty || this.adClickThruUri !=string.Empty) {
                // The first click builds and subscribes a viewer, while a later click unsubscribes
                // and drops the existing one. In both cases a new viewer bound to adClickPopup is
                // built below and replaces it.
                if (adViewerClickAd == null) {

                    // A preset override wins; otherwise the ad's URI is copied into it and kept
                    // until the click-through popup closes.
                    if (this.adClickThruUri == string.Empty) {
                        this.adClickThruUri = this.torbeNix.Uri;
                    }

                    adViewerClickAd = new AdViewer(true, false, false, false, this.adClickThruUri, null,String.Empty, this.Background);
                    adViewerClickAd.NavigationCompleted += new AdViewer.OnNavigationCompleted(adViewerClickAd_NavigationCompleted);
                    adViewerClickAd.WebViewButtonCloseTap += new AdViewer.OnWebViewButtonCloseTap(adViewerClickAd_WebViewButtonCloseTap);
                }
                else {
                    adViewerClickAd.NavigationCompleted -= new AdViewer.OnNavigationCompleted(adViewerClickAd_NavigationCompleted);
                    adViewerClickAd.WebViewButtonCloseTap -= new AdViewer.OnWebViewButtonCloseTap(adViewerClickAd_WebViewButtonCloseTap);
                    adViewerClickAd = null;
                }

                if (adClickPopup == null) {
                    adClickPopup = new Popup();
                    adClickPopup.Closed += adClickPopup_Closed;
                }

                if (adClickThruUri == "") {
                    adClickThruUri = torbeNix.Uri;
                }
                        // This viewer, bound to adClickPopup, is the one actually shown; its
                        // handlers are attached fresh each time.
                        adViewerClickAd = new AdViewer(true, false, false, false, adClickThruUri,
                        null, String.Empty, Background, adClickPopup);

                        adViewerClickAd.NavigationCompleted += new AdViewer.OnNavigationCompleted(adViewerClickAd_NavigationCompleted);
                        adViewerClickAd.WebViewButtonCloseTap += new AdViewer.OnWebViewButtonCloseTap(adViewerClickAd_WebViewButtonCloseTap);
                    

                // The popup opens first, and then the new viewer is set as its child.
                adClickPopup.IsOpen = true;
                adClickPopup.Child = adViewerClickAd;
            }
        }

        /// <summary>
        /// Only hides the click-through popup; its Closed event then runs adClickPopup_Closed,
        /// which ends the interstitial.
        /// </summary>
        private void adViewerClickAd_WebViewButtonCloseTap(object sender, RoutedEventArgs e) {
            adClickPopup.IsOpen = false;
        }

        /// <summary>
        /// Once the target page has loaded, the main ad popup is closed and only the page remains.
        /// AdClosed is not raised here but when the page popup closes.
        /// </summary>
        private void adViewerClickAd_NavigationCompleted(object sender, Windows.UI.Xaml.Controls.WebViewNavigationCompletedEventArgs args) {
            popup.IsOpen = false;
        }

        /// <summary>
        /// Closing the target page clears the ad's URI and the click-through URI taken from it, so
        /// the next ad opens its own page, and ends the whole interstitial, raising AdClosed.
        /// </summary>
        private void adClickPopup_Closed(object sender, Object e) {
            if (adClickPopup != null) {
                adClickPopup.IsOpen = false;
            }

            torbeNix.Uri = string.Empty;
            this.adClickThruUri = string.Empty;
            CloseInterstitial();
        }

        private void buttonCloseAd_Tap(object sender, TappedRoutedEventArgs e) {
            CloseInterstitial();
        }

        /// <summary>
        /// Clears the rotation lock set by PreloadInterstitial, hides the ad and notifies
        /// listeners. It can run more than once, for example from the close button and later from
        /// the page popup.
        /// </summary>
        public void CloseInterstitial() {
            DisplayInformation.AutoRotationPreferences = DisplayOrientations.None;
            popup.IsOpen = false;

            if (this.AdClosed != null) {
                this.AdClosed(this, new EventArgs());

            }
        }

        private void torbeNix_NewAdAvailable(object sender, EventArgs e) {
            // Detaching first makes each response report at most once; LoadInterstitial attaches
            // the handler again for the next request.
            torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;

            try {
                if (torbeNix.Status == "error") {
                    if (this.AdError != null)
                        this.AdError(this, torbeNix.ErrorCode, torbeNix.ErrorDescription);
                    return;
                }

                // Without a subscriber the viewer is not built, so the ad cannot be shown.
                if (NewAdAvailable != null) {
                    PreloadInterstitial();
                    NewAdAvailable(this, e);
                }
            }
            catch (Exception ex) {
                // Exceptions from the preload or from a subscriber's handler are logged with the
                // TorbeNix instead of propagated, and AdError is not raised for them.
                ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", torbeNix);
            }
        }
    }
}
