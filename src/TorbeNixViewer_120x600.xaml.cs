/*
 * Shows ads fetched by a TorbeNix instance as an image, as text or as web content, and opens an
 * overlay when the user clicks through. The properties store settings in fields, and the targeting
 * setters also pass new values on to TorbeNix once it exists. StartAds creates or reuses TorbeNix,
 * copies the settings into it and calls GetSkyAd; each ad then comes back through NewAdAvailable
 * to torbeNix_NewAdAvailable, which chooses the visible surface and records the click-through Uri.
 * A tap on any surface leads to showClickThruAd, which opens a Popup holding an AdViewer and locks
 * rotation; popup_Closed undoes that and asks for another ad. Window visibility starts and stops
 * ads through the "started" and "stopped" values of _status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;

// The User Control item template is documented at http://go.microsoft.com/fwlink/?LinkId=234236
using ZALVILIX.Infrastructure;
using Windows.UI.Xaml.Input;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml.Navigation;

namespace ZALVILIX
{
    public sealed partial class TorbeNixViewer_120x600 : UserControl

    {
        /// <summary>
        /// Created in StartAds and null until then. The property setters test it for null, so
        /// settings made before the first start are only stored in the fields.
        /// </summary>
        TorbeNix torbeNix;

        /// <summary>
        /// An empty value means there is no click-through, and showClickThruAd opens no overlay. It
        /// is set from torbeNix.Uri on each ad and from any absolute navigation inside the web
        /// view.
        /// </summary>
        private string adClickThruUri = "";
        private string adPixelHeight = "";
        private string adPixelWidth = "";

        private string _background = "Theme";                                   //if not set default is theme

        /// <summary>
        /// Created on the first click-through and set back to null in popup_Closed, so the click
        /// after that builds a new Popup.
        /// </summary>
        public Popup popup;
        AdViewer adViewer;
        
        private int _adspace;
        private int _pub;
        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private TorbeNix.FormatRequested _format = TorbeNix.FormatRequested.img;
        /// <summary>
        /// Defaults to true. Like the other flag fields below, it reaches TorbeNix only when
        /// StartAds copies it.
        /// </summary>
        private bool _locationUseOK = true;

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
        /// <summary>
        /// One-shot timer made by showAd for each popup ad. When it fires, animationTimer_Tick runs
        /// the lowering animation.
        /// </summary>
        private Timer animationTimer;

        /// <summary>
        /// Milliseconds. Zero means unset, and UserControl_Loaded or StartAds then fills in 60000.
        /// </summary>
        private int _adInterval;
        private bool _showErrors;
        private bool _debug;
        private bool _modifyRM;
        private bool _coppa;
        private bool _formatStrict;
        private bool _popupAd;
        /// <summary>
        /// Milliseconds the popup ad stays raised. The PopupAdDuration setter keeps it at 10000 or
        /// more.
        /// </summary>
        private int _popupAdDuration = 10000;

        /// <summary>
        /// Compared as plain strings by Current_VisibilityChanged. StartAds writes "started",
        /// StopAds writes "stopped", and the Status setter can write any value.
        /// </summary>
        private string _status = "stopped";

        /// <summary>
        /// Lets only one torbeNix_NewAdAvailable call at a time change the display surfaces and the
        /// click-through fields.
        /// </summary>
        private object showAdLock = new object();

        /// <summary>
        /// These public fields describe the last ad shown: contentType is its AdType, imageHeight
        /// and imageWidth are filled when an image ad decodes, displayControl names the visible
        /// surface, and adCounter counts the ads shown.
        /// </summary>
        public string contentType;
        public double imageHeight;
        public double imageWidth;
        public string displayControl;
        public int adCounter;

        /// <summary>
        /// NewAdAvailable is raised after an ad is displayed. AdError is raised when TorbeNix
        /// reports the error status. AdClick is raised on every tap, even when there is no
        /// click-through Uri.
        /// </summary>
        public event OnAdAvailable NewAdAvailable;
        public event OnAdError AdError;
        public event OnAdClick AdClick;

        public delegate void OnAdAvailable(object sender, EventArgs e);
        public delegate void OnAdError(object sender, String ErrorCode, String ErrorDescription);
        public delegate void OnAdClick(object sender, EventArgs e);
 
        public TorbeNixViewer_120x600()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A size of zero means none was set, so the rendered size is used instead. For
            // example, a control that renders 600 high sets _adSpaceHeight to 600, and StartAds
            // then skips its default of 100. The int cast truncates, so 599.5 becomes 599.
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = (int)this.ActualHeight;
            }
            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = (int)this.ActualWidth;
            }

            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }
            // Ads start and stop with window visibility: showing the window restarts a stopped
            // control and hiding it stops a started one. UserControl_Unloaded unsubscribes, so a
            // reloaded control keeps one handler and one taken off the page is let go.
            Window.Current.VisibilityChanged += new WindowVisibilityChangedEventHandler(Current_VisibilityChanged);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // A new delegate made from the same method and target compares equal to the one added
            // in UserControl_Loaded, so this removes that subscription.
            Window.Current.VisibilityChanged -= new WindowVisibilityChangedEventHandler(Current_VisibilityChanged);
        }

        /// <summary>
        /// Only a change from the expected state does anything: Visible while already "started"
        /// does nothing, and any other _status value makes both branches do nothing.
        /// </summary>
        void Current_VisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            if (e.Visible)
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

        #region "settable properties"

        /// <summary>
        /// Targeting setters also push the new value to the live TorbeNix, so a change after StartAds
        /// reaches the next request; values set before start are applied in StartAds.
        /// </summary>
        public int Adspace
        {
            get
            {
                return _adspace;
            }
            set
            {
                _adspace = value;
                if (torbeNix != null)
                {
                    torbeNix.Adspace = _adspace;
                }
            }
        }

        public int Pub
        {
            get
            {
                return _pub;
            }
            set
            {
                _pub = value;
                if (torbeNix != null)
                {
                    torbeNix.Pub = _pub;
                }
            }
        }

        public int AdSpaceHeight
        {
            get
            {
                return _adSpaceHeight;
            }
            set
            {
                _adSpaceHeight = value;
                if (torbeNix != null)
                {
                    torbeNix.AdSpaceHeight = _adSpaceHeight;
                }
            }
        }

        public int AdSpaceWidth
        {
            get
            {
                return _adSpaceWidth;
            }
            set
            {
                _adSpaceWidth = value;
                if (torbeNix != null)
                {
                    torbeNix.AdSpaceWidth = _adSpaceWidth;
                }
            }
        }

        public int AdInterval
        {
            get
            {
                return _adInterval;
            }
            set
            {
                // Values from 10000 to 240000 ms, both ends included, are kept. Anything else is
                // reset to 60000 rather than clamped, so 300000 becomes 60000, not 240000, and
                // 5000 also becomes 60000.
                if (value >= 10000 && value <= 240000)
                {
                    _adInterval = value;
                }
                else
                {
                    _adInterval = 60000;
                }
                if (torbeNix != null)
                {
                    torbeNix.AdInterval = _adInterval;
                }
            }
        }

        /// <summary>
        /// This setter, and those of Debug, Format, ModifyRM, Coppa and FormatStrict, only store
        /// the value. A change made while ads run takes effect at the next StartAds.
        /// </summary>
        public bool LocationUseOK
        {
            get
            {
                return _locationUseOK;
            }
            set
            {
                _locationUseOK = value;
            }
        }

        public bool Debug
        {
            get
            {
                return _debug;
            }
            set
            {
                _debug = value;
            }
        }

        public TorbeNix.FormatRequested Format
        {
            get
            {
                return _format;
            }
            set
            {
                _format = value;
            }
        }

        public bool ModifyRM
        {
            get
            {
                return _modifyRM;
            }
            set
            {
                _modifyRM = value;
            }
        }

        public bool Coppa
        {
            get
            {
                return _coppa;
            }
            set
            {
                _coppa = value;
            }
        }

        public bool FormatStrict
        {
            get
            {
                return _formatStrict;
            }
            set
            {
                _formatStrict = value;
            }
        }

        public int Age
        {
            get
            {
                return _age;
            }
            set
            {
                _age = value;
                if (torbeNix != null)
                {
                    torbeNix.Age = _age;
                }
            }
        }

        public string Gender
        {
            get
            {
                return _gender;
            }
            set
            {
                // Only "m" or "f" is accepted, and the case must match. Any other value, null
                // included, leaves the earlier value in place, so a gender once set cannot be
                // cleared.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (torbeNix != null)
                    {
                        torbeNix.Gender = _gender;
                    }
                }
            }
        }

        public string Kws
        {
            get
            {
                return _kws;
            }
            set
            {
                _kws = value;
                if (torbeNix != null)
                {
                    torbeNix.Kws = _kws;
                }
            }
        }

        public string Qs
        {
            get
            {
                return _qs;
            }
            set
            {
                _qs = value;
                if (torbeNix != null)
                {
                    torbeNix.Qs = _qs;
                }
            }
        }

        public string City
        {
            get
            {
                return _city;
            }
            set
            {
                _city = value;
                if (torbeNix != null)
                {
                    torbeNix.City = _city;
                }
            }
        }

        public string Country
        {
            get
            {
                return _country;
            }
            set
            {
                _country = value;
                if (torbeNix != null)
                {
                    torbeNix.Country = _country;
                }
            }
        }

        public string Countrycode
        {
            get
            {
                return _countrycode;
            }
            set
            {
                _countrycode = value;
                if (torbeNix != null)
                {
                    torbeNix.Countrycode = _countrycode;
                }
            }
        }

        public string State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                if (torbeNix != null)
                {
                    torbeNix.State = _state;
                }
            }
        }

        public string Zip
        {
            get
            {
                return _zip;
            }
            set
            {
                _zip = value;
                if (torbeNix != null)
                {
                    torbeNix.Zip = _zip;
                }
            }
        }

        public string Gps
        {
            get
            {
                return _gps;
            }
            set
            {
                _gps = value;
                if (torbeNix != null)
                {
                    torbeNix.Gps = _gps;
                }
            }
        }

        /// <summary>
        /// Read by BannerBackground.Apply each time an ad is displayed, so a change shows with the
        /// next ad without a restart.
        /// </summary>
        public string BackgroundColor
        {
            get
            {
                return _background;
            }
            set
            {
                _background = value;
            }
        }

        /// <summary>
        /// When true, an image load failure or an error status shows a message in the text panel.
        /// </summary>
        public bool ShowErrors
        {
            get
            {
                return _showErrors;
            }
            set
            {
                _showErrors = value;
            }
        }

        /// <summary>
        /// Read by showAd each time an ad is displayed.
        /// </summary>
        public bool PopupAd
        {
            get
            {
                return _popupAd;
            }
            set
            {
                _popupAd = value;
            }
        }

        public int PopupAdDuration
        {
            get
            {
                return _popupAdDuration;
            }
            set
            {
                _popupAdDuration = value;
                // Only the lower bound is enforced: 5000 becomes 10000, and large values are kept
                // as given.
                if (_popupAdDuration < 10000)
                {
                    _popupAdDuration = 10000;
                }
            }
        }

        /// <summary>
        /// The setter writes the raw state. A value other than "started" or "stopped" makes
        /// Current_VisibilityChanged ignore both showing and hiding of the window.
        /// </summary>
        public string Status
        {
            get
            {
                return (_status);
            }

            set
            {
                _status = value;
            }
        }

        #endregion

        #region "Ad methods"

        /// <summary>
        /// Reuses the existing TorbeNix when there is one and pushes every stored setting to it
        /// before asking for an ad.
        /// </summary>
        public void StartAds()
        {
            // The status is set first, so a window hide that arrives while the start is still
            // running sees "started" and stops the ads.
            _status = "started";
            if (torbeNix == null)
            {
                torbeNix = new TorbeNix();
            }

            // Subscribes on every call after removing any earlier subscription, as StopAds and
            // Dispose do, so a start without a stop in between keeps it attached once.
            torbeNix.NewAdAvailable -= new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);
            torbeNix.NewAdAvailable += new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);

            // 100 is used only if neither AdSpaceHeight nor UserControl_Loaded gave a height.
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = 100;
            }
            if (_adSpaceWidth == 0)
            {
                // As with the height, 480 is used only if nothing gave a width.
                _adSpaceWidth = 480;
            }
            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

            // These settings are copied every time, zero and false included, so they always match
            // the fields.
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

            // Zero age and null strings mean unset and are not sent, so a value that was never
            // assigned does not overwrite what TorbeNix already holds.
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

            // Asks for an ad. The result comes back later through torbeNix_NewAdAvailable.
            torbeNix.GetSkyAd();
        }

        /// <summary>
        /// Hides the image and disposes TorbeNix but keeps the field, so a later StartAds reuses the
        /// disposed instance.
        /// </summary>
        public void StopAds()
        {
            _status = "stopped";
            if (torbeNix != null)
            {
                // Dispose removes the handler again. Removing a delegate that is not subscribed
                // has no effect, so the second removal is harmless.
                torbeNix.NewAdAvailable -= new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);
            }
            // Only the image surface is collapsed here. The text panel and the web view keep their
            // current visibility.
            imageAdImage.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            Dispose();
        }

        /// <summary>
        /// Leaves _status unchanged. When called on its own, a later window hide still finds
        /// "started" and runs StopAds.
        /// </summary>
        public void Dispose()
        {
            if (torbeNix != null)
            {
                torbeNix.NewAdAvailable -= new TorbeNix.OnNewAdAvailable(torbeNix_NewAdAvailable);
                torbeNix.Dispose();
            }
        }
        #endregion

        #region "animation"

        private void showAd()
        {
            // With PopupAd false the ad is shown in place with no animation and no timer.
            if (PopupAd == true)
            {
                //popup in
                popupAd.Begin();

                    // A period of 0 makes the timer fire once after _popupAdDuration ms. Each ad
                    // creates a new timer and replaces the field.
                    animationTimer = new Timer(animationTimer_Tick, new object(), _popupAdDuration, 0);
            }
        }

        private async void animationTimer_Tick(object myState)
        {
            //fade out
            try
            {
                // The timer callback runs on a thread-pool thread, while storyboards must be
                // started on the UI thread, so the call is marshalled through the main view's
                // dispatcher.
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    lowerAd.Begin();
                });
                // Infinite for both due time and period stops this timer from firing again.
                animationTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // Errors are logged, with TorbeNix passed for context, instead of leaving the
                // async void method.
                ErrorLog.PutError("Failure while lower ad", ex.Message, ex.StackTrace, "", torbeNix);
            }
        }

        #endregion

        #region "Control Event Handlers"

        private void imageAdImage_ImageFailed(object sender, Windows.UI.Xaml.ExceptionRoutedEventArgs e)
        {
            // With ShowErrors false nothing changes, and the image surface stays visible with no
            // picture.
            if (ShowErrors == true)
            {
                imageAdImage.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                textPanel.Visibility = Windows.UI.Xaml.Visibility.Visible;
                textPanel.Background = this.Background;
                textBlockText.Text = "Ad Image Open Failed";
                webView.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }
        }

        private void imageAdImage_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // The tapped surface is hidden before the click-through. The next ad makes a surface
            // visible again.
            imageAdImage.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            showClickThruAd();
        }

        private void textBlockText_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            textPanel.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            showClickThruAd();
        }

        private void showClickThruAd()
        {
            // Raised before the Uri check, so a handler is told about taps even when no overlay
            // opens.
            if (AdClick != null)
            {
                AdClick(new object(), new EventArgs());
            }
            if (adClickThruUri != String.Empty)
            {
                // Pins rotation to whatever the window's current shape is, so the overlay keeps
                // the orientation it opened in; a tall window (height greater than width) locks to
                // portrait. popup_Closed puts back the preference saved here.
                App.OldAutoRotationPreferences = DisplayInformation.AutoRotationPreferences;
                Rect bounds = Window.Current.Bounds;
                if (bounds.Height > bounds.Width)
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                }
                else
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                }

                // A Popup left over from an earlier click is reused. popup_Closed sets the field
                // to null, and after that a new one is created.
                if (popup == null)
                {
                    popup = new Popup();
                }

                adViewer = new AdViewer(true, false, false, false, adClickThruUri, null, string.Empty, this.Background, popup, null, null);

                adViewer.WebViewButtonCloseTap += new AdViewer.OnWebViewButtonCloseTap(adViewer_WebViewButtonCloseTap);

                popup.Child = adViewer;
                // The Closed handler is attached just after the popup opens. Closing it, for
                // example from adViewer_WebViewButtonCloseTap, leads to popup_Closed.
                popup.IsOpen = true;
                // Subscribes on every click after removing any earlier subscription, so a popup
                // opened again before it closed keeps one Closed handler.
                popup.Closed -= new EventHandler<Object>(popup_Closed);
                popup.Closed += new EventHandler<Object>(popup_Closed);

                // The spinner stays visible until torbeNix_NewAdAvailable hides it with the next
                // ad, which popup_Closed requests.
                torbeNix.Dispose();
                progressSpinner.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
        }

        void adViewer_WebViewButtonCloseTap(object sender, RoutedEventArgs e)
        {
            // Closing the popup raises Closed, and popup_Closed then does the cleanup.
            popup.IsOpen = false;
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
                    // The error status is checked before any surface is touched.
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
                        // On error the surfaces, adClickThruUri and adCounter keep their previous
                        // values, so the last ad stays shown and can still be tapped unless
                        // ShowErrors replaced it with the message.
                        return;
                    }

                    // Only the surface for the ad's type stays visible. The spinner that
                    // showClickThruAd left up is hidden with the rest.
                    imageAdImage.Visibility = Visibility.Collapsed;
                    textPanel.Visibility = Visibility.Collapsed;
                    webView.Visibility = Visibility.Collapsed;
                    rectangleForGestures.Visibility = Visibility.Collapsed;
                    progressSpinner.Visibility = Visibility.Collapsed;
                    // "IMG" and "TXT" are matched exactly. Any other AdType, an empty one
                    // included, is treated as markup in MediaData and shown in the web view.
                    if (torbeNix.AdType == "IMG")
                    {
                        var bitmap = new Windows.UI.Xaml.Media.Imaging.BitmapImage(new Uri(torbeNix.AdImageUri));
                        // The pixel size is known only after the bitmap decodes, so imageHeight
                        // and imageWidth are updated later, when ImageOpened fires.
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
                        // The gesture rectangle lies over the web view, so a tap on web content
                        // reaches rectangleForGestures_Tapped.
                        rectangleForGestures.Visibility = Visibility.Visible;
                        displayControl = "webView";
                    }
                    BannerBackground.Apply(_background, webViewPanel);

                    // A tap now opens the advertiser's page.
                    adClickThruUri = torbeNix.Uri;
                    contentType = torbeNix.AdType;
                    // Counts ads that were displayed. Error results return earlier and are not
                    // counted.
                    adCounter++;
                    // Runs the popup animation when PopupAd is set. NewAdAvailable is raised after
                    // the ad is visible.
                    showAd();
                    if (NewAdAvailable != null)
                    {
                        NewAdAvailable(this, e);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", torbeNix);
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
                // The close-button and Closed handlers are removed before the references are
                // dropped, so the released viewer and popup no longer call back into this control.
                adViewer.WebViewButtonCloseTap -= adViewer_WebViewButtonCloseTap;
                popup.IsOpen = false;
                popup.Closed -= popup_Closed;

                // Setting popup to null makes the next click-through create a new Popup in
                // showClickThruAd.
                popup = null;
                adViewer.Close();
                adViewer = null;

                // 25000 ms is 25 seconds, during which the last ad stays on screen before a new
                // one is requested.
                await Task.Delay(25000);
                // Uses the same TorbeNix instance that showClickThruAd disposed when the overlay
                // opened.
                torbeNix.GetSkyAd();
            });
        }

        private void rectangleForGestures_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Only the web surface is hidden. Its gesture rectangle stays visible until the next
            // ad resets the surfaces.
            webView.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            showClickThruAd();
        }

        /// <summary>
        /// An absolute navigation inside the ad's web view is cancelled and treated as a
        /// click-through, so the advertiser's page opens in the overlay rather than inside the
        /// small ad area. Any other navigation, one with no Uri such as the ad's own
        /// NavigateToString included, goes ahead in the web view.
        /// </summary>
        private void webView_NavigationStarting(WebView sender, WebViewNavigationStartingEventArgs args)
        {
            // A null Uri or a relative Uri lets the navigation proceed. Only an absolute Uri
            // replaces adClickThruUri and opens the overlay.
            if (args.Uri != null && args.Uri.IsAbsoluteUri)
            {
                adClickThruUri = args.Uri.ToString();
                args.Cancel = true;
                showClickThruAd();
            }
        }
        #endregion

    }
}
