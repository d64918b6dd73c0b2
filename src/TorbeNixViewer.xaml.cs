#pragma warning disable 1591

namespace ZALVILIX
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Windows.ApplicationModel.Core;
    using Windows.Graphics.Display;
    using Windows.UI.Core;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Controls.Primitives;
    using Windows.UI.Xaml.Input;
    using Windows.UI.Xaml.Media.Animation;
    using Windows.UI.Xaml.Media.Imaging;

    /// <summary>
    /// The TorbeNixViewer makes it easy to display ad banners in your app.
    /// </summary>
    public sealed partial class TorbeNixViewer : UserControl
    {
        #region Fields (33)

        private string adClickThruUri = "";
        private string adPixelHeight = "";
        private string adPixelWidth = "";
        private AdViewer adViewer;
        private int _adInterval;
        private int _adspace;
        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private int _age;
        private string _background = "Theme";
        private bool _coppa;
        private string _city;
        private string _country;
        private string _countrycode;
        private bool _debug;
        private bool _formatStrict;
        /// <summary>
        /// Image ads are requested unless the app picks another format.
        /// </summary>
        private TorbeNix.FormatRequested _format = TorbeNix.FormatRequested.img;
        private string _gender;
        private string _gps;
        private string _kws;
        private bool _locationUseOK = true;
        private bool _modifyRM;
        private bool _popupAd;
        /// <summary>
        /// The popup stays up for this many milliseconds, and PopupAdDuration never lets it fall
        /// below 10000.
        /// </summary>
        private int _popupAdDuration = 10000;
        private int _pub;
        private string _qs;
        private bool _showErrors;
        private string _state;
        /// <summary>
        /// The status holds either "started" or "stopped", and the visibility handler compares it
        /// against these exact strings.
        /// </summary>
        private string _status = "stopped";
        private string _zip;
        private Timer animationTimer;
        private readonly object showAdLock = new object();
        private TorbeNix torbeNix;
        public string contentType;
        public int adCounter;
        public Popup popup;
        public string displayControl;
        public double imageHeight;
        public double imageWidth;

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// The constructor of the ad control.
        /// </summary>
        public TorbeNixViewer()
        {
            this.InitializeComponent();
        }

        #endregion Constructors

        #region Delegates and Events (3)

        // Events (3)

        /// <summary>
        /// This event occurs when a new ad is available.
        /// </summary>
        public event OnAdAvailable NewAdAvailable;

        /// <summary>
        /// Occurs if any error has occured while requesting the ad. Useful
        /// for debugging the app.
        /// </summary>
        public event OnAdError AdError;

        /// <summary>
        /// An event that is called when the user clicks the Ad.
        /// </summary>
        public event OnAdClick AdClick;

        #endregion Delegates and Events

        #region Events Handlers

        /// <summary>
        /// UserControl Loaded event handler.
        /// NOTE: The sample code uses this to assign default dimensions to the control.
        /// You might want to change this for a professional product.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 0 means the size was never set, so the rendered size is used, truncated to whole
            // pixels. For example, an ActualHeight of 50.6 becomes 50.
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = (int)ActualHeight;
            }

            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = (int)ActualWidth;
            }

            // 0 means no interval was set. 60000 ms means one request a minute.
            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

            // Listening to window visibility lets ads pause while the app is hidden and resume
            // when it returns. UserControl_Unloaded removes the handler again, so a control that is
            // loaded more than once keeps one handler, and one taken off the page is let go.
            Windows.UI.Xaml.Window.Current.VisibilityChanged += Current_VisibilityChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Windows.UI.Xaml.Window.Current.VisibilityChanged -= Current_VisibilityChanged;
        }

        private void Current_VisibilityChanged(object sender, Windows.UI.Core.VisibilityChangedEventArgs e)
        {
            // The status checks keep a visibility change from starting ads that are already
            // started or stopping ads that are already stopped.
            if (e.Visible == true)
            {
                if (_status == "stopped")
                {
                    StartAds();
                }
            }
            else
            {
                if (_status == "started")
                {
                    StopAds();
                }
            }
        }

        #endregion Events Handlers

        #region Public Properties

        /// <summary>
        /// Gets or sets the ad space type.
        /// </summary>
        public int Adspace
        {
            get { return _adspace; }

            set
            {
                _adspace = value;
                // The same pattern is used by every forwarding setter. The field always keeps the
                // value. torbeNix only receives it once it exists, and StartAds copies all fields
                // across when it runs.
                if (torbeNix != null)
                    torbeNix.Adspace = _adspace;
            }
        }

        /// <summary>
        /// Gets or sets the publisher ID.
        /// </summary>
        public int Pub
        {
            get { return _pub; }

            set
            {
                _pub = value;
                if (torbeNix != null)
                    torbeNix.Pub = _pub;
            }
        }

        /// <summary>
        /// Gets or sets the Height for the Ad space   
        /// </summary>
        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }

            set
            {
                _adSpaceHeight = value;
                if (torbeNix != null)
                    torbeNix.AdSpaceHeight = _adSpaceHeight;
            }
        }

        /// <summary>
        /// Gets or sets the Width for the Ad space
        /// </summary>
        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }

            set
            {
                _adSpaceWidth = value;
                if (torbeNix != null)
                    torbeNix.AdSpaceWidth = _adSpaceWidth;
            }
        }

        /// <summary>
        /// Gets or sets the Ad Interval timer.
        /// Timer value must be between 10000 to 240000.
        /// If no value is set, default value of 60000 is used.
        /// </summary>
        public int AdInterval
        {
            get { return _adInterval; }

            set
            {
                // A value outside 10000 to 240000 falls back to 60000, not to the nearest limit.
                // For example, 5000 becomes 60000, and so does 300000.
                if (value >= 10000 && value <= 240000)
                {
                    _adInterval = value;
                }
                else
                {
                    _adInterval = 60000;
                }
                // Once ads have started, the new value is also pushed to the live ad source.
                // Before that, StartAds copies it across.
                if (torbeNix != null)
                    torbeNix.AdInterval = _adInterval;
            }
        }

        /// <summary>
        /// Gets or sets whether Location values can be used to send the geo 
        /// targetting data. This should onlyTRUE when user has given a 
        /// explicit permission for your app to use the location value.
        /// </summary>
        public bool LocationUseOK
        {
            get { return (_locationUseOK); }

            set { _locationUseOK = value; }
        }

        /// <summary>
        /// Debug value determines whether debugging mode is On or Off. When the
        /// value is true, then Debug messages will show back to the control.
        /// The default value is false.
        /// </summary>
        public bool Debug
        {
            get { return _debug; }

            set { _debug = value; }
        }

        /// <summary>
        /// Format determines what type of ad is requested for the control.
        /// The default is image.
        /// </summary>
        public TorbeNix.FormatRequested Format
        {
            get { return _format; }

            set { _format = value; }
        }

        /// <summary>
        /// ModifyRM determines whether the requested size of the banner can 
        /// be modified for different resolutions. If set to true, then the 
        /// requested size of the ad will be doubled for High Resolution devices.
        /// For example if the 'here' height x width is 50 x 320, then that
        /// will be modified to 100 x 640 for High Resolution devices.
        /// By default, it is false which means that the originally requested 
        /// size will be returned.
        /// </summary>
        public bool ModifyRM
        {
            get { return _modifyRM; }

            set { _modifyRM = value; }
        }

        /// <summary>
        /// Coppa value is used to determine whether the advertising can be slgihtly 
        /// different to allow for applications that are for children under the age 
        /// of 13.By default it is false. It should only be set to true after the 
        /// developer has provided their determination on whether their 
        /// application is intended for under 13 years application.
        /// </summary>
        public bool Coppa
        {
            get { return _coppa; }

            set { _coppa = value; }
        }

        /// <summary>
        /// If Format strict is set, then only the exact ad type will be shown.
        /// If it is not set, then if the requested ad is not found, then it
        /// will try to find a higher ranking ad. 
        /// </summary>
        public bool FormatStrict
        {
            get { return _formatStrict; }

            set { _formatStrict = value; }
        }

        /// <summary>
        /// Gets or sets the  age of the user of the app. The value can be sent 
        /// to the ad server as a more effective way to target advertising.
        /// But this property is not mandatory. 
        /// If no value is set, age is not sent.
        /// </summary>
        public int Age
        {
            get { return _age; }

            set
            {
                _age = value;
                if (torbeNix != null)
                    torbeNix.Age = _age;
            }
        }

        /// <summary>
        /// Gets or sets the gender of the user of the app. The value can be 
        /// sent to the ad server as a more effective way to target advertising.
        /// But this property is not mandatory.
        /// The strings must be exact match: "m" or "f". 
        /// This should only be set if the user has given an explicit permission to do so.
        /// If no value is set, gender is not sent.
        /// </summary>
        public string Gender
        {
            get { return _gender; }

            set
            {
                // Any value other than exactly "m" or "f" is ignored, and the previous gender is
                // kept. Case matters, so "M" is ignored as well.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (torbeNix != null)
                        torbeNix.Gender = _gender;
                }
            }
        }

        /// <summary>
        /// Gets or sets the keywords for the app. The value can be 
        /// sent to the ad server as a more effective way to target advertising.
        /// But this property is not mandatory. 
        /// If no value is set, keyword is not sent.
        /// </summary>
        public string Kws
        {
            get { return _kws; }

            set
            {
                _kws = value;
                if (torbeNix != null)
                    torbeNix.Kws = _kws;
            }
        }

        /// <summary>
        /// Gets or sets the search query used to find the app. The value can 
        /// be sent to the ad server as a more effective way to target advertising.
        /// But this property is not mandatory. 
        /// If not specified, search query is not sent.
        /// </summary>
        public string Qs
        {
            get { return _qs; }

            set
            {
                _qs = value;
                if (torbeNix != null)
                    torbeNix.Qs = _qs;
            }
        }

        /// <summary>
        /// Gets or sets the current city of the user of the app. The value can 
        /// be sent to the ad server as a more effective way to target advertising.
        /// But this property is not mandatory. 
        /// If no value is sent, city is not sent.
        /// This should only be set if the user has given explicit permission
        /// to do so.
        /// </summary>
        public string City
        {
            get { return _city; }

            set
            {
                _city = value;
                if (torbeNix != null)
                    torbeNix.City = _city;
            }
        }

        /// <summary>
        /// Gets or sets the current country of the user of the app. 
        /// The value can be sent to the ad server as a more effective way 
        /// to target advertising.
        /// But this property is not mandatory. 
        /// If no value is sent, country is not sent. 
        /// This should only be set if the user has given explicit permission to
        /// do so. Should be a string "US" or "UK".
        /// </summary>
        public string Country
        {
            get { return _country; }

            set
            {
                _country = value;
                if (torbeNix != null)
                    torbeNix.Country = _country;
            }
        }

        /// <summary>
        /// Gets or sets the country code of the user of the app. 
        /// The value can be sent to the ad server as a more effective way 
        /// to target advertising.
        /// But this property is not mandatory. 
        /// If no value is sent, country code is not sent.
        /// This should only be set if the user has given explicit permission to
        /// do so. Should be a string "uk" or "na".
        /// </summary>
        public string Countrycode
        {
            get { return _countrycode; }

            set
            {
                _countrycode = value;
                if (torbeNix != null)
                    torbeNix.Countrycode = _countrycode;
            }
        }

        /// <summary>
        /// Gets or sets the current state of the user of the app.
        /// The value can be sent to the ad server as a more effective way to 
        /// target advertising.
        /// But this property is not mandatory. 
        /// Should be a two charcter Us state for US and three character 
        /// province for Canadian locations. 
        /// If the user is not located in US or Canada, use full name of 
        /// the state. This property should only be used with explicit 
        /// permission by the user to do so.
        /// </summary>
        public string State
        {
            get { return _state; }

            set
            {
                _state = value;
                if (torbeNix != null)
                    torbeNix.State = _state;
            }
        }

        /// <summary>
        /// Gets or sets the zip or postal code the user of the app.
        /// The value can be sent to the ad server as a more effective way to
        /// target advertising.
        /// But this property is not mandatory. 
        /// If no value is sent, zip is not sent.
        /// This should only be set if the user has given explicit permission to
        /// do so.
        /// </summary>
        public string Zip
        {
            get { return _zip; }

            set
            {
                _zip = value;
                if (torbeNix != null)
                    torbeNix.Zip = _zip;
            }
        }

        /// <summary>
        /// Gets or sets the GPS location of the user of the app.
        /// The value can be sent to the ad server as a more effective way to
        /// target advertising.
        /// But this property is not mandatory. 
        /// If no value is sent, GPS is not sent.
        /// The syntax is "Latitide:11.23456,Longitude;12:34567,Altitude:12.34"
        /// This should only be set if the user has given explicit permission to
        /// do so.
        /// </summary>
        public string Gps
        {
            get { return _gps; }

            set
            {
                _gps = value;
                if (torbeNix != null)
                    torbeNix.Gps = _gps;
            }
        }

        /// <summary>
        /// Gets or sets the background color for the ad.The color should be 
        /// a Hex Color in the format #AARRGGBB or #RRGGBB, 
        /// where AA is the alpha channel, 
        /// RR the red channel, GG the green channel, BB the blue channel.
        /// If the valus is not set, control's default backgorund is used.
        /// The AA (Alpha) color is ignored when rendering 
        /// the ad since the alpha of the ad will always be set to 255.
        /// </summary>
        public string BackgroundColor
        {
            get { return _background; }

            set { _background = value; }
        }

        /// <summary>
        /// Gets or sets whether errors should be displayed in UI. 
        /// When the value is true, then any errors that may happen will
        /// be shown as a TextBlock in the control.
        /// </summary>
        public bool ShowErrors
        {
            get { return _showErrors; }

            set { _showErrors = value; }
        }

        /// <summary>
        /// Gets or sets  whether ads should be popped up and brought down at an angle.
        /// The default is false, which means that popups will not be shown.
        /// </summary>
        public bool PopupAd
        {
            get { return _popupAd; }

            set { _popupAd = value; }
        }

        /// <summary>
        /// Gets or sets  the duration for which the ad should stay in view when it pops up.
        /// Has to be greater or equal 10000 milleseconds. If not set, will default to 10000 milleseconds (=10 secconds).
        /// </summary>
        public int PopupAdDuration
        {
            get { return _popupAdDuration; }

            set
            {
                _popupAdDuration = value;
                // Values below the 10000 ms floor are raised to it. For example, 3000 becomes
                // 10000. There is no upper limit.
                if (_popupAdDuration < 10000)
                {
                    _popupAdDuration = 10000;
                }
            }
        }

        /// <summary>
        /// Gets or sets the status of the ad requests ("started" or "stopped").
        /// </summary>
        public string Status
        {
            get { return _status; }

            set { _status = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Call this method to start showing ads.
        /// Notifies when a new ad is available with an event.
        /// </summary>
        public void StartAds()
        {
            // The status is set before any work is done, so the visibility handler sees "started"
            // from now on.
            _status = "started";

            if (torbeNix == null)
            {
                /*
                * Initializes the TorbeNix object.
                */
                torbeNix = new TorbeNix();
            }
            // This handler is removed again in StopAds and Dispose. Removing it first keeps one
            // handler when StartAds runs twice without StopAds.
            torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
            torbeNix.NewAdAvailable += torbeNix_NewAdAvailable;

            /* 
            * Init values before requaesting a Ad.
            */
            // 100 and 480 are used only if neither the app nor Loaded has given a height or a width.
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = 100;
            }
            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = 480;
            }

            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

            // These settings are always sent, even when they are 0 or false, because they shape
            // every request.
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

            // An age of 0 and null strings count as "not given". They are not sent, so the server
            // receives only the targeting the app chose to provide.
            if (_age != 0)
            {
                torbeNix.Age = _age;
            }
            if (_city != null)
            {
                torbeNix.City = _city;
            }
            if (_country != null)
            {
                torbeNix.Country = _country;
            }
            if (_countrycode != null)
            {
                torbeNix.Countrycode = _countrycode;
            }
            if (_gender != null)
            {
                torbeNix.Gender = _gender;
            }
            if (_gps != null)
            {
                torbeNix.Gps = _gps;
            }
            if (_kws != null)
            {
                torbeNix.Kws = _kws;
            }
            if (_qs != null)
            {
                torbeNix.Qs = _qs;
            }
            if (_state != null)
            {
                torbeNix.State = _state;
            }
            if (_zip != null)
            {
                torbeNix.Zip = _zip;
            }

            // GetAd is the last step, so that every setting above is in place before the first
            // request.
            torbeNix.GetAd();
        }

        /// <summary>
        /// This method is used to stop the ad requests.
        /// Call StartAds() after this to start all over again.
        /// </summary>
        public void StopAds()
        {
            // The status is set first, so that a visibility change during shutdown does not stop
            // the ads a second time.
            _status = "stopped";
            if (torbeNix != null)
            {
                torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
            }
            // The current banner is hidden right away instead of staying on screen after stopping.
            imageAdImage.Visibility = Visibility.Collapsed;

            // Stopping also disposes the ad source. StartAds pushes every setting to it again, so
            // starting over begins from the current property values.
            Dispose();
        }

        /// <summary>
        /// Unsubscribes from the ad source and disposes it.
        /// </summary>
        public void Dispose()
        {
            if (torbeNix != null)
            {
                // Unsubscribing first means that no late ad notification reaches this control once
                // the source is being disposed.
                torbeNix.NewAdAvailable -= torbeNix_NewAdAvailable;
                torbeNix.Dispose();
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Pops up the ad and schedules lowering it after the popup duration.
        /// </summary>
        private void showAd()
        {
            // Nothing happens unless PopupAd is true. Without it the ad is neither animated nor
            // lowered.
            if (PopupAd == true)
            {
                popupAd.Begin();

                // A period of 0 makes the timer fire only once, _popupAdDuration milliseconds
                // after the ad pops up (10000 by default, so about 10 seconds). The Timer is
                // stored in a field so that it stays referenced until it fires.
                this.animationTimer = new Timer(animationTimer_Tick, new object(), _popupAdDuration, 0);
            }
        }

        private async void animationTimer_Tick(object myState)
        {
            try
            {
                // The timer callback runs on a thread-pool thread. A Storyboard has to be started
                // on the UI thread, so the lowering animation is sent through the main view's
                // dispatcher.
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                CoreDispatcherPriority.Normal, BeginLowerAd);

                // Changing both due time and period to Infinite stops the timer from firing again.
                // It is then ready to be replaced by the next showAd call.
                animationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // This method is async void, so an exception that escaped it could not be observed
                // by any caller. It is logged here instead of being left to propagate.
                ZALVILIX.Infrastructure.ErrorLog.PutError("Failure while lower ad", ex.Message, ex.StackTrace, "", torbeNix);
            }
        }

        #endregion

        #region User Interaction

        public delegate void OnAdAvailable(object sender, EventArgs e);

        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);

        public delegate void OnAdClick(object sender, EventArgs e);

        private void imageAdImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (ShowErrors)
            {
                // Without ShowErrors a failed image is not reported in the control. With it, the
                // image is swapped for a text message drawn on the control's own background.
                imageAdImage.Visibility = Visibility.Collapsed;
                textPanel.Visibility = Visibility.Visible;
                textPanel.Background = this.Background;
                textBlockText.Text = "Ad Image Open Failed";
                webView.Visibility = Visibility.Collapsed;
            }
        }

        private void imageAdImage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // The tapped element is hidden before the advertiser's page opens. The same happens
            // for the text and gesture handlers below.
            imageAdImage.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        private void textBlockText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            textPanel.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        private void showClickThruAd()
        {
            // The app is notified of every tap before any page opens, including taps when there is
            // no address. The sender is a new, plain object, not this control.
            if (AdClick != null)
            {
                /*
                 * By calling the click we allow the app to track clicks, and
                 * also record analytics.
                 */
                AdClick(new object(), new EventArgs());
            }

            // adClickThruUri starts as an empty string, and empty means no click-through address
            // is known yet. In that case only the AdClick event is raised and no popup opens.
            if (adClickThruUri != string.Empty)
            {
                adViewer = new AdViewer(true, false, false, false, adClickThruUri,
                                                    null, string.Empty, this.Background, null, null, null);
                adViewer.WebViewButtonCloseTap += adViewer_WebViewButtonCloseTap;

                var windowBounds = Windows.UI.Xaml.Window.Current.Bounds;
                double height = windowBounds.Height;
                double width = windowBounds.Width;
                // The rotation preference is fixed to the window's current shape while the
                // advertiser's page is shown. For example, a 480 x 800 window gives Portrait. A
                // square window gives Landscape, because the test is strictly greater-than.
                // popup_Closed puts back the preference saved here.
                App.OldAutoRotationPreferences = DisplayInformation.AutoRotationPreferences;
                if (height > width)
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                }
                else
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                }

                // A single Popup is created on the first click and reused for later clicks. Each
                // click replaces only its Child.
                if (popup == null)
                {
                    popup = new Popup();
                }

                adViewer = new AdViewer(true, false, false, false, adClickThruUri,
                                                    null, string.Empty, this.Background, popup, null, null);
                adViewer.WebViewButtonCloseTap += adViewer_WebViewButtonCloseTap;

                // Add the WebView page to the popup.
                popup.Child = adViewer;
                popup.IsOpen = true;
                // Removed first, so a popup opened again before it closed keeps one Closed handler.
                popup.Closed -= popup_Closed;
                popup.Closed += popup_Closed;
                // The ad source is disposed while the advertiser's page is open. After this,
                // torbeNix is used again by popup_Closed, StartAds or a property setter.
                torbeNix.Dispose();
                // The spinner is left visible behind the popup until torbeNix_NewAdAvailable
                // shows the next ad.
                progressSpinner.Visibility = Visibility.Visible;
            }
        }

        private void adViewer_WebViewButtonCloseTap(object sender, RoutedEventArgs e)
        {
            // Closing only hides the popup. The Popup instance is kept for the next click-through.
            this.popup.IsOpen = false;
        }

        /// <summary>
        /// TorbeNix raises NewAdAvailable through the dispatcher, so this runs on the UI thread.
        /// Errors arrive here too, since the control does not subscribe GetAdError.
        /// </summary>
        private void torbeNix_NewAdAvailable(object sender, EventArgs e)
        {
            lock (showAdLock)
            {
                try
                {
                    if (torbeNix.Status == "error")
                    {
                        if (AdError != null)
                        {
                            AdError(this, torbeNix.ErrorCode, torbeNix.ErrorDescription);
                        }
                        if (ShowErrors)
                        {
                            imageAdImage.Visibility = Visibility.Collapsed;
                            textPanel.Visibility = Visibility.Visible;
                            textPanel.Background = this.Background;
                            textBlockText.Text = torbeNix.ErrorDescription;
                            webView.Visibility = Visibility.Collapsed;
                        }
                        return;
                    }

                    // Only the surface for the ad's type stays visible. The spinner that
                    // showClickThruAd left up is hidden with the rest.
                    imageAdImage.Visibility = Visibility.Collapsed;
                    textPanel.Visibility = Visibility.Collapsed;
                    webView.Visibility = Visibility.Collapsed;
                    rectangleForGestures.Visibility = Visibility.Collapsed;
                    progressSpinner.Visibility = Visibility.Collapsed;
                    if (torbeNix.AdType == "IMG")
                    {
                        var bitmap = new BitmapImage(new Uri(torbeNix.AdImageUri));
                        bitmap.ImageOpened += (s, args) => { imageHeight = bitmap.PixelHeight; imageWidth = bitmap.PixelWidth; };
                        imageAdImage.Source = bitmap;
                        imageAdImage.Visibility = Visibility.Visible;
                        displayControl = "imageAdImage";
                    }
                    else if (torbeNix.AdType == "TXT")
                    {
                        textBlockText.Text = torbeNix.AdText;
                        textPanel.Visibility = Visibility.Visible;
                        displayControl = "textBlockText";
                    }
                    else
                    {
                        webView.NavigateToString(torbeNix.MediaData);
                        webView.Visibility = Visibility.Visible;
                        rectangleForGestures.Visibility = Visibility.Visible;
                        displayControl = "webView";
                    }
                    BannerBackground.Apply(_background, webViewPanel);

                    // A tap now opens the advertiser's page.
                    adClickThruUri = torbeNix.Uri;
                    contentType = torbeNix.AdType;
                    adCounter++;
                    showAd();
                    if (NewAdAvailable != null)
                    {
                        NewAdAvailable(this, e);
                    }
                }
                catch (Exception ex)
                {
                    ZALVILIX.Infrastructure.ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", torbeNix);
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
                adViewer.WebViewButtonCloseTap -= adViewer_WebViewButtonCloseTap;
                popup.IsOpen = false;
                popup.Closed -= popup_Closed;

                popup = null;
                adViewer.Close();
                adViewer = null;

                await Task.Delay(25000);
                torbeNix.GetAd();
            });
        }

        private void rectangleForGestures_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // The gesture rectangle lies on top of the WebView, so a tap here stands for a tap on
            // a web ad.
            webView.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        private void webView_NavigationStarting(WebView sender,
        WebViewNavigationStartingEventArgs args)
        {
            // Only absolute URIs are taken as click-throughs. Other navigations, and those with no
            // Uri such as the ad's own NavigateToString, go ahead inside the banner's WebView.
            if (args.Uri != null && args.Uri.IsAbsoluteUri)
            {
                adClickThruUri = args.Uri.ToString();
                // Cancelling keeps the advertiser's page out of the small banner WebView. The page
                // is then opened full-window in the popup through showClickThruAd.
                args.Cancel = true;
                showClickThruAd();

            }
        }

        private void BeginLowerAd()
        {
            lowerAd.Begin();
        }

        #endregion
    }
}

#pragma warning restore 1591
