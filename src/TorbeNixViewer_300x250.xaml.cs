using System;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Navigation;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI.Core;
using ZALVILIX.Infrastructure;
using Windows.UI.Xaml.Input;

namespace ZALVILIX
{
    public sealed partial class TorbeNixViewer_300x250 : UserControl
    {
        // Private variables
        private TorbeNix torbeNix;
        public Popup popup;
        private string adClickThruUri = "";
        /// <summary>
        /// Created fresh on every click-through, replacing the previous instance; the close-button
        /// handler is wired onto each new one.
        /// </summary>
        private AdViewer adViewer;
        private string adPixelHeight = "";
        private string adPixelWidth = "";
        private int _adspace;
        private int _pub;
        private int _adSpaceHeight;
        private int _adSpaceWidth;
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
        private int _adInterval;
        private string _background = "Theme";
        private bool _showErrors;
        private bool _locationUseOK = true;
        private bool _debug;
        private TorbeNix.FormatRequested _format = TorbeNix.FormatRequested.img; // default to image
        private bool _modifyRM;
        private bool _coppa;
        private bool _formatStrict;
        private bool _popupAd;
        /// <summary>
        /// Milliseconds the popup ad stays raised before the lower animation runs; the setter keeps
        /// it at 10000 or more.
        /// </summary>
        private int _popupAdDuration = 10000;
        /// <summary>
        /// Holds only "started" or "stopped" as set by StartAds and StopAds;
        /// Current_VisibilityChanged compares against these exact strings, so any other value set
        /// through Status stops the automatic restart and pause.
        /// </summary>
        private string _status = "stopped";

        // Declare the delegate (if using non-generic pattern).
        public delegate void OnAdAvailable(object sender, EventArgs e);

        // Declare an event.
        public event OnAdAvailable NewAdAvailable;

        // Declare the AdError delegate.
        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);

        // Declare an event.
        public event OnAdError AdError;

        // Declare the AdClick delegate.
        public delegate void OnAdClick(object sender, EventArgs e);

        // Declare an event.
        public event OnAdClick AdClick;

        private System.Threading.Timer animationTimer;
        private object showAdLock = new object();
        public string contentType;
        public double imageHeight;
        public double imageWidth;
        public string displayControl;
        public int adCounter;

        /// <summary>
        /// Registers for unhandled runtime errors for every instance created; the handler is never
        /// removed here.
        /// </summary>
        public TorbeNixViewer_300x250()
        {
            InitializeComponent();
            CoreApplication.UnhandledErrorDetected += CoreApplication_UnhandledErrorDetected;
        }

        // enable errors in updated nuget dependency that the main SOMA SDK package doesn't catch
        void CoreApplication_UnhandledErrorDetected(object sender, UnhandledErrorDetectedEventArgs e)
        {
            e.UnhandledError.ToString();
        }        

        // Public Properties used by consumer app to set adspace, pick up delegate events, etc.

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Zero means the host set no size, so the laid-out size is used.
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = (int)ActualHeight;
            }
            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = (int)ActualWidth;
            }
            // Zero means AdInterval was never set; 60000 ms (one minute) is the fallback refresh
            // interval.
            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

            // wire up event handling when the app is suspended so we can remove timer (needed on Windows 8.1)
            Window.Current.VisibilityChanged += Current_VisibilityChanged;

        }

        // UserControl_Loaded subscribes again, so a reloaded control keeps one handler and one taken
        // off the page is let go.
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Window.Current.VisibilityChanged -= Current_VisibilityChanged;
        }

        /// <summary>
        /// Also fires on rotation, so the status check keeps a visible-to-visible event from
        /// restarting ads that are already running.
        /// </summary>
        void Current_VisibilityChanged(object sender, Windows.UI.Core.VisibilityChangedEventArgs e)
        {
            // visibility changed is fired when devices rotates - have to check here that app visibility has changed.
            if (e.Visible)
            {
                // restart ads if they are stopped
                if (_status == "stopped")
                {
                    StartAds();
                }
            }
            else
            {
                // stop the ads
                if (_status == "started")
                {
                    // Pauses refreshing while the app is hidden; StopAds also disposes torbeNix, and
                    // StartAds later reuses that same instance.
                    StopAds();
                }
            }
        }

        public int Adspace
        {
            get { return this._adspace; }
            set
            {
                this._adspace = value;
                if (torbeNix != null)
                {
                    torbeNix.Adspace = this._adspace;
                }
            }
        }

        public int Pub
        {
            get { return this._pub; }
            set
            {
                this._pub = value;
                if (torbeNix != null)
                {
                    torbeNix.Pub = this._pub;
                }
            }
        }
        
        public int AdSpaceHeight
        {
            get { return this._adSpaceHeight; }
            set
            {
                this._adSpaceHeight = value;
                if (torbeNix != null)
                {
                    torbeNix.AdSpaceHeight = this._adSpaceHeight;
                }
            }
        }

        public int AdSpaceWidth
        {
            get { return this._adSpaceWidth; }
            set
            {
                this._adSpaceWidth = value;
                if (torbeNix != null)
                {
                    torbeNix.AdSpaceWidth = this._adSpaceWidth;
                }
            }
        }

        public int AdInterval
        {
            get { return this._adInterval; }
            set
            {
                // Accepts 10 to 240 seconds in milliseconds; anything outside, including zero or
                // negative, falls back to 60000 rather than being clamped, e.g. 300000 becomes
                // 60000, not 240000.
                if (value >= 10000 && value <= 240000)
                {
                    this._adInterval = value;
                }
                else
                {
                    this._adInterval = 60000;
                }
                if (torbeNix != null)
                {
                    torbeNix.AdInterval = this._adInterval;
                }
            }
        }

        public bool LocationUseOK
        {
            get { return this._locationUseOK; }
            set { this._locationUseOK = value; }
        }

        public bool Debug
        {
            get { return this._debug; }
            set { this._debug = value; }
        }

        public TorbeNix.FormatRequested Format
        {
            get { return this._format; }
            set { this._format = value; }
        }

        public bool ModifyRM
        {
            get { return this._modifyRM; }
            set { this._modifyRM = value; }
        }

        public bool Coppa
        {
            get { return this._coppa; }
            set { this._coppa = value; }
        }

        public bool FormatStrict
        {
            get { return this._formatStrict; }
            set { this._formatStrict = value; }
        }

        public int Age
        {
            get { return this._age; }
            set
            {
                this._age = value;
                if (torbeNix != null)
                {
                    torbeNix.Age = this._age;
                }
            }
        }

        public string Gender
        {
            get { return this._gender; }
            set
            {
                // Only "m" or "f" are stored; any other value, including null, is ignored and the
                // previous gender stays.
                if (value == "m" || value == "f")
                {
                    this._gender = value;
                    if (torbeNix != null)
                    {
                        torbeNix.Gender = this._gender;
                    }
                }
            }
        }

        public string Kws
        {
            get { return this._kws; }
            set
            {
                this._kws = value;
                if (torbeNix != null)
                {
                    torbeNix.Kws = this._kws;
                }
            }
        }

        public string Qs
        {
            get { return this._qs; }
            set
            {
                this._qs = value;
                if (torbeNix != null)
                {
                    torbeNix.Qs = this._qs;
                }
            }
        }

        public string City
        {
            get { return this._city; }
            set
            {
                this._city = value;
                if (torbeNix != null)
                {
                    torbeNix.City = this._city;
                }
            }
        }

        public string Country
        {
            get { return _country; }
            set
            {
                this._country = value;
                if (torbeNix != null)
                {
                    torbeNix.Country = this._country;
                }
            }
        }

        public string Countrycode
        {
            get { return _countrycode; }
            set
            {
                this._countrycode = value;
                if (torbeNix != null)
                {
                    torbeNix.Countrycode = this._countrycode;
                }
            }
        }

        public string State
        {
            get { return this._state; }
            set
            {
                this._state = value;
                if (torbeNix != null)
                {
                    torbeNix.State = this._state;
                }
            }
        }

        public string Zip
        {
            get { return this._zip; }
            set
            {
                this._zip = value;
                if (torbeNix != null)
                {
                    torbeNix.Zip = this._zip;
                }
            }
        }

        public string Gps
        {
            get { return this._gps; }
            set
            {
                this._gps = value;
                if (torbeNix != null)
                {
                    torbeNix.Gps = this._gps;
                }
            }
        }

        public string BackgroundColor
        {
            get { return this._background; }
            set { this._background = value; }
        }

        public bool ShowErrors
        {
            get { return this._showErrors; }
            set { this._showErrors = value; }
        }

        public bool PopupAd
        {
            get { return this._popupAd; }
            set { this._popupAd = value; }
        }

        public int PopupAdDuration
        {
            get { return this._popupAdDuration; }
            set
            { 
                this._popupAdDuration = value;
                // Raised to 10000 instead of rejected, e.g. 3000 becomes 10000.
                if(this._popupAdDuration < 10000)
                {
                   this._popupAdDuration = 10000;
                }
            }
        }

        public string Status
        {
            get { return _status; }
            set{ this._status = value;}
        }

        // Public methods.

        public void StartAds()
        {
            // Set first so a visibility change during setup sees the ads as running.
            this._status = "started";

            if (torbeNix == null)
            {
                torbeNix = new TorbeNix();
            }

	    // Runs on every start; removing it first, as StopAds and Dispose do, keeps a second
	    // start, with or without a stop between, from adding a second subscription.
	    torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
	    torbeNix.NewAdAvailable += torbeNix_NewAdAvailable;

            // 100 is used only when neither the host nor UserControl_Loaded gave a height.
            if (this._adSpaceHeight == 0)
            {
                this._adSpaceHeight = 100;
            }

            if (this._adSpaceWidth == 0)
            {
                this._adSpaceWidth = 480;
            }

            if (this._adInterval == 0)
            {
                this._adInterval = 60000;
            }

	    // Set public Properties
            torbeNix.Adspace = this._adspace;
            torbeNix.Pub = this._pub;
            torbeNix.AdSpaceHeight = this._adSpaceHeight;
            torbeNix.AdSpaceWidth = this._adSpaceWidth;
            torbeNix.AdInterval = this._adInterval;
            torbeNix.Debug = this._debug;
            torbeNix.LocationUseOK = this._locationUseOK;
            torbeNix.Format = this._format;
            torbeNix.ModifyRM = this._modifyRM;
            torbeNix.Coppa = this._coppa;
            torbeNix.FormatStrict = this._formatStrict;
            // Zero age and null strings are treated as "not set" and are not copied, so values
            // already on a reused torbeNix stay in place.
            if (this._age != 0)
            {
                torbeNix.Age = this._age;
            }
            if (this._city != null)
            {
                torbeNix.City = this._city;
            }
            if (this._country != null)
            {
                torbeNix.Country = this._country;
            }
            if (this._countrycode != null)
            {
                torbeNix.Countrycode = this._countrycode;
            }
            if (this._gender != null)
            {
                torbeNix.Gender = this._gender;
            }
            if (this._gps != null)
            {
                torbeNix.Gps = this._gps;
            }
            if (this._kws != null)
            {
                torbeNix.Kws = this._kws;
            }
            if (this._qs != null)
            {
                torbeNix.Qs = this._qs;
            }
            if (this._state != null)
            {
                torbeNix.State = this._state;
            }
            if (this._zip != null)
            {
                torbeNix.Zip = this._zip;
            }

            // Must come after all properties are copied so the first request carries the full
            // targeting.
            torbeNix.GetMedRectAd();
        }

        public void StopAds()
        {
            this._status = "stopped";

            // Unwire it
            if (torbeNix != null)
            {
                torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
            }

            // sets the visibility of the adimage to collapsed; invisible and non-clickable
            imageAdImage.Visibility = Visibility.Collapsed;

            // Dispose removes the handler a second time; removing an absent handler has no effect,
            // so the repeat is harmless.
            Dispose();
        }

        public void Dispose()
        {
            // cleanup and other stuff
            if (torbeNix != null)
            {
                // Unwire it
	        torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
                torbeNix.Dispose();
            }
        }
        private void showAd()
        {
            // The timer is created only in popup mode; it fires once after _popupAdDuration ms
            // with no repeat period.
            if (PopupAd)
            {
                this.popupAd.Begin();
                // A new timer replaces the field on each call; only the latest one is reachable
                // for Change in animationTimer_Tick.
                this.animationTimer = new System.Threading.Timer(animationTimer_Tick, new object(), this._popupAdDuration, 0);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread, so the storyboard has to be started through the main
        /// view's dispatcher; async void, so the catch is the only thing that sees failures here.
        /// </summary>
        private async void animationTimer_Tick(object myState) 
        {
            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, beginLowerAd);
                // Disables the one-shot timer after the animation has been queued.
                this.animationTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            catch(Exception ex)
            {
                ErrorLog.PutError("Failure while lower ad", ex.Message, ex.StackTrace, "", torbeNix);
            }
        }

        private void imageAdImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // With ShowErrors off, a failed image load leaves the panels as they are and shows no
            // message.
            if (ShowErrors)
            {
                imageAdImage.Visibility = Visibility.Collapsed;
                textPanel.Visibility = Visibility.Visible;
                textPanel.Background = this.Background;
                textBlockText.Text = "Ad Image Open Failed";
                webView.Visibility = Visibility.Collapsed;
            }
        }

        private void imageAdImage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Hiding the image first keeps repeated taps from opening further click-throughs while
            // the popup is up.
            imageAdImage.Visibility = Visibility.Collapsed; // remove the ad to prevent control lock
            showClickThruAd();
        }

        private void textBlockText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            textPanel.Visibility = Visibility.Collapsed; // remove the ad to prevent control lock
            showClickThruAd();
        }

        /// <summary>
        /// Every caller collapses the element that was tapped before calling this. AdClick is
        /// raised even when there is no click-through address and no popup opens.
        /// </summary>
        private void showClickThruAd()
        {
            // delegate/event for ad click
            if (AdClick != null)
            {
                AdClick(new object(), new EventArgs());
            }

            // show the AdViewer Control popup
            if (adClickThruUri != String.Empty)
            {
                // keep the current orientation while the click-through ad is shown
                Rect bounds = Window.Current.Bounds;

                // A square window (height equal to width) locks to landscape. popup_Closed puts
                // back the preference saved here.
                App.OldAutoRotationPreferences = DisplayInformation.AutoRotationPreferences;
                if (bounds.Height > bounds.Width)
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                }
                else
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                }

                // AdViewer - bool webViewUsed, imageAdUsed, textBlockMessageUsed, buttonClosedUsed, adImageUrl, adImage, messageText, BackgroundRequested, popup, torbeNix, interstitial
                if (this.popup == null)
                {
                    // The Popup is reused across clicks, but a new AdViewer becomes its child each
                    // time.
                    this.popup = new Popup();
                }
                this.adViewer = new AdViewer(true, false, false, false, this.adClickThruUri, null, "",
                        this.Background, this.popup, null, null);

                // Wire up event handling for the close button
                this.adViewer.WebViewButtonCloseTap += adViewer_WebViewButtonCloseTap;

                this.popup.Child = this.adViewer;
                this.popup.IsOpen = true;

                // Wire up event handling for the click thru popup, once while it is open
                this.popup.Closed -= popup_Closed;
                this.popup.Closed += popup_Closed;

                // stop ads so they aren't refreshing behind the popup
                torbeNix.Dispose();

                // show ad loading indicator
                progressSpinner.Visibility = Visibility.Visible;
            }
        }

        private void adViewer_WebViewButtonCloseTap(object sender, RoutedEventArgs e)
        {
            // Close the popup
            this.popup.IsOpen = false;
        }

        /// <summary>
        /// TorbeNix raises NewAdAvailable through the dispatcher, so this runs on the UI thread.
        /// Errors arrive here too, since the control does not subscribe GetAdError.
        /// </summary>
        private void torbeNix_NewAdAvailable(object sender, EventArgs e)
        {
            lock (this.showAdLock)
            {
                try
                {
                    if (this.torbeNix.Status == "error")
                    {
                        if (this.AdError != null)
                        {
                            this.AdError(this, this.torbeNix.ErrorCode, this.torbeNix.ErrorDescription);
                        }
                        if (this.ShowErrors)
                        {
                            this.imageAdImage.Visibility = Visibility.Collapsed;
                            this.textPanel.Visibility = Visibility.Visible;
                            this.textPanel.Background = this.Background;
                            this.textBlockText.Text = this.torbeNix.ErrorDescription;
                            this.webView.Visibility = Visibility.Collapsed;
                        }
                        return;
                    }

                    // Only the surface for the ad's type stays visible. The spinner that
                    // showClickThruAd left up is hidden with the rest.
                    this.imageAdImage.Visibility = Visibility.Collapsed;
                    this.textPanel.Visibility = Visibility.Collapsed;
                    this.webView.Visibility = Visibility.Collapsed;
                    this.rectangleForGestures.Visibility = Visibility.Collapsed;
                    this.progressSpinner.Visibility = Visibility.Collapsed;
                    if (this.torbeNix.AdType == "IMG")
                    {
                        var bitmap = new BitmapImage(new Uri(this.torbeNix.AdImageUri));
                        bitmap.ImageOpened += (s, args) => { this.imageHeight = bitmap.PixelHeight; this.imageWidth = bitmap.PixelWidth; };
                        this.imageAdImage.Source = bitmap;
                        this.imageAdImage.Visibility = Visibility.Visible;
                        this.displayControl = "imageAdImage";
                    }
                    else if (this.torbeNix.AdType == "TXT")
                    {
                        this.textBlockText.Text = this.torbeNix.AdText;
                        this.textPanel.Visibility = Visibility.Visible;
                        this.displayControl = "textBlockText";
                    }
                    else
                    {
                        this.webView.NavigateToString(this.torbeNix.MediaData);
                        this.webView.Visibility = Visibility.Visible;
                        this.rectangleForGestures.Visibility = Visibility.Visible;
                        this.displayControl = "webView";
                    }
                    BannerBackground.Apply(this._background, this.webViewPanel);

                    // A tap now opens the advertiser's page.
                    this.adClickThruUri = this.torbeNix.Uri;
                    this.contentType = this.torbeNix.AdType;
                    this.adCounter++;
                    this.showAd();
                    if (this.NewAdAvailable != null)
                    {
                        this.NewAdAvailable(this, e);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", this.torbeNix);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread: puts the rotation preference back, releases the popup and the viewer,
        /// then asks for ads again after a pause in which the cached ad stays shown.
        /// </summary>
        private async void popup_Closed(object sender, object e)
        {
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                DisplayInformation.AutoRotationPreferences = App.OldAutoRotationPreferences;
                this.adViewer.WebViewButtonCloseTap -= adViewer_WebViewButtonCloseTap;
                this.popup.IsOpen = false;
                this.popup.Closed -= this.popup_Closed;

                this.popup = null;
                this.adViewer.Close();
                this.adViewer = null;

                await Task.Delay(25000);
                this.torbeNix.GetMedRectAd();
            });
        }

        private void rectangleForGestures_Tapped(Object sender, TappedRoutedEventArgs e)
        {
            // disable webView so no longer clickable
            webView.Visibility = Visibility.Collapsed;

            showClickThruAd();
        }

        private void webView_NavigationStarting(Windows.UI.Xaml.Controls.WebView sender, Windows.UI.Xaml.Controls.WebViewNavigationStartingEventArgs args)
        {
            // Only absolute addresses are taken over; relative navigations, and those with no Uri
            // such as the ad's own NavigateToString, continue inside the WebView.
            if (args.Uri != null && args.Uri.IsAbsoluteUri)
            {
                this.adClickThruUri = args.Uri.ToString();
                // Cancelling keeps the click-through page from loading inside the ad area; it
                // opens in the AdViewer popup instead.
                args.Cancel = true;

                // call defined popup - AdViewer
                showClickThruAd();
            }
        }

        private void beginLowerAd()
        {
            this.lowerAd.Begin();
        }
    }
}
