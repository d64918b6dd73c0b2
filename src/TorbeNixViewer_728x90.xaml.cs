using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.Web.Http;

namespace ZALVILIX
{
    /// <summary>
    /// UserControl with ad display functionalities.
    /// </summary>
    public sealed partial class TorbeNixViewer_728x90 : UserControl
    {
        // ********************************************************************
        // MEMBERS
        // ********************************************************************
        // Media
        private TorbeNix torbeNix;
        /// <summary>
        /// Shared with AdViewer, which receives it in its constructor, and released in
        /// popup_Closed.
        /// </summary>
        public Popup popup;
        AdViewer adViewer;

        // TorbeNixViewer parameters with default values
        private int _adspace = 0;
        private int _pub = 0;
        private int _adSpaceHeight = 0;
        private int _adSpaceWidth = 0;
        private int _age = 0;
        private string _gender = null;
        private string _kws = null;
        private string _qs = null;
        private string _city = null;
        private string _country = null;
        private string _countrycode = null;
        private string _state = null;
        private string _zip = null;
        private string _gps = null;
        private int _adInterval = 0;
        private bool _showErrors = false;
        private bool _debug = false;
        private bool _modifyRM = false;
        private bool _coppa = false;
        private bool _formatStrict = false;
        private bool _popupAd = false;

        // Internal
        private string adClickThruUri = "";
        private string adPixelHeight = "";
        private string adPixelWidth = "";
        private string _background = "Theme";
        private bool _locationUseOK = true;
        private TorbeNix.FormatRequested _format = TorbeNix.FormatRequested.img;
        private int _popupAdDuration = 10000;

        Timer animationTimer;
        public string contentType = null;
        public double imageHeight = 0.0;
        public double imageWidth = 0.0;
        public string displayControl = null;
        public int adCounter = 0;

        private string _status = "stopped";
        /// <summary>
        /// Declared for ad display but not taken by any method shown here.
        /// </summary>
        object showAdLock = new object();



        // ********************************************************************
        // EVENTS
        // ********************************************************************
        public event OnAdAvailable NewAdAvailable;
        public delegate void OnAdAvailable(object sender, EventArgs e);

        public event OnAdError AdError;
        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);

        public event OnAdClick AdClick;
        public delegate void OnAdClick(object sender, EventArgs e);

        // ********************************************************************
        // CONSTRUCTORS
        // ********************************************************************
        /// <summary>
        /// Constructor
        /// </summary>
        public TorbeNixViewer_728x90()
        {
            this.InitializeComponent();
        }

        // ********************************************************************
        // EVENT HANDLERS
        // ********************************************************************
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Zero means "not set". The rendered size is used instead, truncated toward zero, so
            // an ActualHeight of 90.6 gives 90.
            if (this._adSpaceHeight == 0)
            {
                this._adSpaceHeight = (int)ActualHeight;
            }

            if (this._adSpaceWidth == 0)
            {
                this._adSpaceWidth = (int)ActualWidth;
            }

            if (this._adInterval == 0)
            {
                this._adInterval = 60000;
            }
            // Subscribes on every Loaded, and UserControl_Unloaded unsubscribes, so a control loaded
            // more than once keeps one handler and one taken off the page is let go.
            Windows.UI.Xaml.Window.Current.VisibilityChanged += Current_VisibilityChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Windows.UI.Xaml.Window.Current.VisibilityChanged -= Current_VisibilityChanged;
        }

        /// <summary>
        /// Ads stop while the window is hidden and restart when it is shown again. The exact status
        /// strings "started" and "stopped" decide which branch runs, so a Status set to any other
        /// string blocks both.
        /// </summary>
        private void Current_VisibilityChanged(object sender, Windows.UI.Core.VisibilityChangedEventArgs e)
        {
            if (!e.Visible)
            {
                if (this._status == "started")
                {
                    this.StopAds();
                }
            }
            else
            {
                if (this._status == "stopped")
                {
                    this.StartAds();
                }
            }
        }

        // ********************************************************************
        // BINDABLE PROPERTIES
        // ********************************************************************
        /// <summary>
        /// Mandatory. Integer. Ad space identifier.
        /// </summary>
        public int Adspace 
        {
            get
            {
                return this._adspace;
            }

            set
            {
                this._adspace = value;

                // Setters forward the value at once only after StartAds has created TorbeNix. Before
                // that, StartAds copies the stored field. Debug, Format, ModifyRM, Coppa,
                // FormatStrict and LocationUseOK reach TorbeNix only through StartAds.
                if (this.torbeNix != null)
                {
                    this.torbeNix.Adspace = this._adspace;
                }
            }
        }
        /// <summary>
        /// Mandatory. Integer. Publisher identifier.
        /// </summary>
        public int Pub 
        {
            get
            {
                return this._pub;
            }

            set
            {
                this._pub = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Pub = this._pub;
                }
            }
        }

        /// <summary>
        /// Optional. Integer. Height of the allocated ad space.
        /// </summary>
        public int AdSpaceHeight 
        {
            get
            {
                return this._adSpaceHeight;
            }

            set
            {
                this._adSpaceHeight = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.AdSpaceHeight = this._adSpaceHeight;
                }
            }
        }

        /// <summary>
        /// Optional. Integer. Width of the allocated ad space. When set programmatically, will override the ad space width of the xaml container.
        /// </summary>
        public int AdSpaceWidth 
        {
            get
            {
                return this._adSpaceWidth;
            }

            set
            {
                this._adSpaceWidth = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.AdSpaceWidth = this._adSpaceWidth;
                }
            }
        }

        /// <summary>
        /// Optional. Integer. From 10000 to 240000 (4mn). AdInterval is an optional parameter in milliseconds that is used to calculate how often the TorbeNixViewer will pull an ad. If the value is missing or below/above these limits, the TorbeNixViewer will pull an ad every 60,000 milliseconds, or one minute.
        /// </summary>
        public int AdInterval 
        {
            get
            {
                return this._adInterval;
            }

            set
            {
                // Any value outside 10000–240000 ms becomes 60000. For example, 5000 or 300000
                // both give one request per minute.
                if (value >= 10000 && value <= 240000)
                {
                    this._adInterval = value;
                }
                else
                {
                    this._adInterval = 60000;
                }

                if (this.torbeNix != null)
                {
                    this.torbeNix.AdInterval = this._adInterval;
                }
            }
        }

        /// <summary>
        /// Optional. true|false (default-true). Used to send location parameters.
        /// </summary>
        public bool LocationUseOK 
        {
            get
            {
                return this._locationUseOK;
            }

            set
            {
                this._locationUseOK = value;
            }
        }

        /// <summary>
        /// Optional. true|false (default-false).
        /// </summary>
        public bool Debug
        {
            get
            {
                return this._debug;
            }

            set
            {
                this._debug = value;
            }
        }

        /// <summary>
        /// Optional. Default is image. Defines the ad creative format.
        /// </summary>
        public TorbeNix.FormatRequested Format
        {
            get
            {
                return this._format;
            }

            set
            {
                this._format = value;
            }
        }

        /// <summary>
        /// Optional.  true|false (Default is false).
        /// </summary>
        public bool ModifyRM
        {
            get
            {
                return this._modifyRM;
            }

            set
            {
                this._modifyRM = value;
            }
        }

        /// <summary>
        /// Optional. true|false (Default is false).
        /// </summary>
        public bool Coppa
        {
            get
            {
                return this._coppa;
            }

            set
            {
                this._coppa = value;
            }
        }

        /// <summary>
        /// Optional. true|false (Default is false).
        /// </summary>
        public bool FormatStrict
        {
            get
            {
                return this._formatStrict;
            }

            set
            {
                this._formatStrict = value;
            }
        }

        /// <summary>
        /// Optional. Integer.
        /// </summary>
        public int Age
        {
            get
            {
                return this._age;
            }

            set
            {
                this._age = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Age = this._age;
                }
            }
        }

        /// <summary>
        /// Optional. Equal to m or f. 
        /// </summary>
        public string Gender
        {
            get
            {
                return this._gender;
            }

            set
            {
                // Values other than "m" or "f" are ignored, and the previous gender stays in
                // effect. Null can never clear it.
                if ((value == "m") || (value == "f"))
                {
                    this._gender = value;

                    if (this.torbeNix != null)
                    {
                        this.torbeNix.Gender = this._gender;
                    }
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string Kws
        {
            get
            {
                return this._kws;
            }

            set
            {
                this._kws = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Kws = this._kws;
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string Qs
        {
            get
            {
                return this._qs;
            }

            set
            {
                this._qs = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Qs = this._qs;
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string City
        {
            get
            {
                return this._city;
            }

            set
            {
                this._city = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.City = this._city;
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string Country
        {
            get
            {
                return this._country;
            }

            set
            {
                this._country = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Country = this._country;
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string Countrycode
        {
            get
            {
                return this._countrycode;
            }

            set
            {
                this._countrycode = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Countrycode = this._countrycode;
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string State
        {
            get
            {
                return this._state;
            }

            set
            {
                this._state = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.State = this._state;
                }
            }
        }

        /// <summary>
        /// Optional. String.
        /// </summary>
        public string Zip
        {
            get
            {
                return this._zip;
            }

            set
            {
                this._zip = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Zip = this._zip;
                }
            }
        }

        /// <summary>
        /// Optional. Location data formatted as a latitude/longitude pair (47.6097,-122.3331).
        /// </summary>
        public string Gps
        {
            get
            {
                return this._gps;
            }

            set
            {
                this._gps = value;

                if (this.torbeNix != null)
                {
                    this.torbeNix.Gps = this._gps;
                }
            }
        }

        /// <summary>
        /// Optional. Background design of the hiding ad frame. Defaults to Theme.
        /// </summary>
        public string BackgroundColor 
        {
            get
            {
                return this._background;
            }

            set
            {
                this._background = value;
            }
        }

        /// <summary>
        /// Optional. True|False. Shows a message when the ad image fails to open.
        /// </summary>
        public bool ShowErrors 
        {
            get
            {
                return this._showErrors;
            }

            set
            {
                this._showErrors = value;
            }
        }

        /// <summary>
        /// Optional. True|False. When enabled, ad is displayed on top of the application. The duration is defined with the PopupAdDuration and defaults to 10 seconds.
        /// </summary>
        public bool PopupAd
        {
            get
            {
                return this._popupAd;
            }

            set
            {
                this._popupAd = value;
            }
        }

        /// <summary>
        /// Optional. Duration in milliseconds a popup ad is displayed. Values below 10000 are raised to 10000.
        /// </summary>
        public int PopupAdDuration
        {
            get
            {
                return this._popupAdDuration;
            }

            set
            {
                this._popupAdDuration = value;
                // Raises short durations to the minimum. For example, 3000 is stored as 10000.
                if (this._popupAdDuration < 10000)
                {
                    this._popupAdDuration = 10000;
                }
            }
        }


        public string Status
        {
            get
            {
                return this._status;
            }

            set
            {
                this._status = value;
            }
        }

        public void StartAds ()
        {
            this._status = "started";

            if (this.torbeNix == null)
            {
                this.torbeNix = new TorbeNix();
            }
            // The handler is removed before it is added, so a second call keeps one; StopAds and
            // Dispose remove it. Removing with a new delegate instance works because delegates
            // compare equal on target and method. Removing a handler that is not attached does
            // nothing.
            this.torbeNix.NewAdAvailable -= new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);
            this.torbeNix.NewAdAvailable += new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);

            // Update TorbeNix Properties
            // Fallback sizes for when neither a property nor the Loaded handler set a height or a
            // width, for example when StartAds runs before Loaded.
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

            // Every call pushes the full configuration to TorbeNix.
            this.torbeNix.Adspace = this._adspace;
            this.torbeNix.Pub = this._pub;
            this.torbeNix.AdSpaceHeight = this._adSpaceHeight;
            this.torbeNix.AdSpaceWidth = this._adSpaceWidth;
            this.torbeNix.AdInterval = this._adInterval;
            this.torbeNix.Debug = this._debug;
            this.torbeNix.LocationUseOK = this._locationUseOK;
            this.torbeNix.Format = this._format;
            this.torbeNix.ModifyRM = this._modifyRM;
            this.torbeNix.Coppa = this._coppa;
            this.torbeNix.FormatStrict = this._formatStrict;

            // Optional targeting values are forwarded only when set (age not 0, strings not null).
            // When TorbeNix is reused, a value left unset here is not overwritten.
            if (this._age != 0)
            {
                this.torbeNix.Age = this._age;
            }

            if (this._city != null)
            {
                this.torbeNix.City = this._city;
            }

            if (this._country != null)
            {
                this.torbeNix.Country = this._country;
            }
            if (this._countrycode != null)
            {
                this.torbeNix.Countrycode = this._countrycode;
            }

            if (this._gender != null)
            {
                this.torbeNix.Gender = this._gender;
            }
            if (this._gps != null)
            {
                this.torbeNix.Gps = this._gps;
            }
            if (this._kws != null)
            {
                this.torbeNix.Kws = this._kws;
            }
            if (this._qs != null)
            {
                this.torbeNix.Qs = this._qs;
            }
            if (this._state != null)
            {
                this.torbeNix.State = this._state;
            }
            if (this._zip != null)
            {
                this.torbeNix.Zip = this._zip;
            }

            // Requests the first ad right away. Later requests are paced by TorbeNix using
            // AdInterval.
            this.torbeNix.GetLeaderAd();
        }

        /// <summary>
        /// Hides the image and disposes TorbeNix. The instance is kept, and a later StartAds reuses
        /// it and re-subscribes.
        /// </summary>
        public void StopAds ()
        {
            this._status = "stopped";

            if (this.torbeNix != null)
            {
                this.torbeNix.NewAdAvailable -= new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);

            }
            imageAdImage.Visibility = Visibility.Collapsed;


            Dispose();
        }

        public void Dispose()
        {
            if (this.torbeNix != null)
            {
                this.torbeNix.NewAdAvailable -= new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);
                this.torbeNix.Dispose();
            }
        }

        /// <summary>
        /// Only popup mode animates. The one-shot timer lowers the ad again after PopupAdDuration,
        /// which the setter keeps at 10000 ms or more.
        /// </summary>
        private void showAd()
        {
            if (this.PopupAd == true)
            {
                this.popupAd.Begin();

                // Lower the ad once the popup duration has elapsed
                // A period of 0 makes the timer fire once, after _popupAdDuration ms. Each popup
                // replaces animationTimer with a new one.
                this.animationTimer = new Timer(animationTimer_Tick, new object(), this._popupAdDuration, 0);
            }
        }

        /// <summary>
        /// Timer callbacks run on a thread-pool thread, so the storyboard has to be started through
        /// the main view's dispatcher.
        /// </summary>
        private async void animationTimer_Tick(Object myState)
        {
            // Run on UI thread
            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { this.lowerAd.Begin(); });
                // Disarms the one-shot timer once the ad has been lowered. If the dispatch throws,
                // this line is skipped and the error is logged.
                this.animationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception e)
            {
                Infrastructure.ErrorLog.PutError("Failure while lower ad", e.Message, e.StackTrace, "", this.torbeNix);
            }
        }

        /// <summary>
        /// The fallback message is shown only when ShowErrors is set. Otherwise the failed image
        /// stays as it is.
        /// </summary>
        private void imageAdImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (this.ShowErrors == true)
            {
                imageAdImage.Visibility = Visibility.Collapsed;
                textPanel.Visibility = Windows.UI.Xaml.Visibility.Visible;
                textPanel.Background = this.Background;
                textBlockText.Text = "Ad Image Open Failed";
                webView.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The image is hidden before the click-through opens, so it is not shown again behind the
        /// popup.
        /// </summary>
        private void imageAdImage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            this.imageAdImage.Visibility = Visibility.Collapsed;

            this.showClickThruAd();
        }

        void textBlockText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            this.textPanel.Visibility = Visibility.Collapsed;

            this.showClickThruAd();
        }

        /// <summary>
        /// AdClick is raised on every tap. The full-screen viewer opens only when a click-through
        /// URI has been captured.
        /// </summary>
        private void showClickThruAd()
        {
            if (AdClick != null)
            {
                AdClick(new object(), new EventArgs());
            }

            if (this.adClickThruUri != String.Empty)
            {
                // Set rotation preference based on display ratio
                var bounds = Window.Current.Bounds;

                // Locks rotation to the current shape while the full-screen ad is shown. For
                // example, 480 wide by 800 high gives Portrait, and a square window gives
                // Landscape. popup_Closed restores App.OldAutoRotationPreferences.
                App.OldAutoRotationPreferences = DisplayInformation.AutoRotationPreferences;
                if (bounds.Height > bounds.Width)
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                }
                else
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                }

                // Add a popup to display ad full screen and clear memory after display
                if (this.popup == null)
                {
                    // The popup is created once and kept until popup_Closed sets it to null.
                    this.popup = new Popup();
                }

                // The viewer gets the captured click-through URI, this control's Background and
                // the popup it lives in.
                this.adViewer = new AdViewer(true, false, false, false, adClickThruUri, null, string.Empty, this.Background, this.popup, null, null);
                this.adViewer.WebViewButtonCloseTap += new AdViewer.OnWebViewButtonCloseTap(adViewer_WebViewButtonCloseTap);
                this.popup.Child = this.adViewer;
                this.popup.IsOpen = true;
                // Closed is subscribed each time the viewer opens, after removing any earlier
                // subscription; popup_Closed unsubscribes. This keeps one handler on the popup.
                this.popup.Closed -= this.popup_Closed;
                this.popup.Closed += this.popup_Closed;

                // Stops ad fetching while the full-screen ad is open. popup_Closed requests a new
                // ad afterwards.
                this.torbeNix.Dispose();

                // The spinner shows over the banner area while the full-screen ad is up.
                progressSpinner.Visibility = Visibility.Visible;
            }
        }

        void adViewer_WebViewButtonCloseTap(object sender, RoutedEventArgs e)
        {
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
                        var bitmap = new Windows.UI.Xaml.Media.Imaging.BitmapImage(new Uri(this.torbeNix.AdImageUri));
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
                    Infrastructure.ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", this.torbeNix);
                }
            }
        }

        /// <summary>
        /// Cleanup runs on the UI thread. It restores rotation, detaches both handlers and releases
        /// the viewer and popup, so the next tap builds fresh ones.
        /// </summary>
        private async void popup_Closed(object sender, object e)
        {
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async() => 
            {
                Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = App.OldAutoRotationPreferences;
                adViewer.WebViewButtonCloseTap -= adViewer_WebViewButtonCloseTap;
                this.popup.IsOpen = false;
                this.popup.Closed -= popup_Closed;

                this.popup = null;
                adViewer.Close();
                this.adViewer = null;

                // Wait before refreshing the ad
                // while displaying cached one.
               await Task.Delay(25000);
                // After a 25 s pause, during which the cached ad stays visible, fetching resumes.
                // This uses the TorbeNix instance disposed when the viewer opened.
                this.torbeNix.GetLeaderAd();
            });
        }

        /// <summary>
        /// The transparent rectangle is the last child of webViewPanel, so it sits on top and
        /// receives taps meant for the image, text and web view.
        /// </summary>
        void rectangleForGestures_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Prevent web view from rendering RM ad and launching browser (IE). 
            this.webView.Visibility = Visibility.Collapsed;

            this.showClickThruAd();
        }

        /// <summary>
        /// Only absolute URIs are captured. The navigation is cancelled and the target is opened in
        /// the full-screen popup instead of in the banner's web view. Relative navigations, and
        /// those with no Uri such as the ad's own NavigateToString, proceed normally.
        /// </summary>
        private void webView_NavigationStarting(WebView sender, WebViewNavigationStartingEventArgs args)
        {
            if (args.Uri != null && args.Uri.IsAbsoluteUri)
            {
                this.adClickThruUri = args.Uri.ToString();
                args.Cancel = true;
                this.showClickThruAd();
            }
        }
    }
}
