/*
 * Shows a full-window ad whose layout is set by constructor flags. The ad can be a web page in
 * webView, an image, or rich-media HTML in interstitialView under a tap-catching rectangle, plus
 * an optional message and close button. The constructor only stores its arguments, and
 * UserControl_Loaded applies them to the named elements. Taps, web view back-button clicks and
 * finished navigations are passed on through public events for the host to act on. When a popup is
 * given, the hardware back button closes it, and Close drops that hook and empties both web views.
 * Absolute links the page opens are sent to the interstitial instead of loading.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Phone.UI.Input;

namespace ZALVILIX
{
    public sealed partial class AdViewer : UserControl
    {

        /// <summary>
        /// Each delegate matches the XAML handler that raises it, so that handler's sender and
        /// arguments are passed on unchanged.
        /// </summary>
        public delegate void OnButtonCloseTap(object sender, TappedRoutedEventArgs e);
        public delegate void OnWebViewButtonCloseTap(object sender, RoutedEventArgs e);
        public delegate void OnImageAdImageTap(object sender, TappedRoutedEventArgs e);
        public delegate void OnTextBlockMessageTap(object sender, TappedRoutedEventArgs e);
        public delegate void OnNavigationCompleted(object sender, WebViewNavigationCompletedEventArgs args);

        public event OnButtonCloseTap ButtonCloseTap;
        public event OnWebViewButtonCloseTap WebViewButtonCloseTap;
        public event OnImageAdImageTap ImageAdImageTap;
        public event OnTextBlockMessageTap TextBlockMessageTap;
        public event OnNavigationCompleted NavigationCompleted;

        /// <summary>
        /// Read in UserControl_Loaded; showAnotherAdInWebView also sets _webViewUsed later.
        /// </summary>
        private bool _webViewUsed;
        private bool _imageAdUsed;
        private bool _textBlockMessageUsed;
        private bool _buttonClosedUsed;
        /// <summary>
        /// When non-null, the hardware back button is hooked and closes this popup; when null, back
        /// presses are left alone.
        /// </summary>
        private Popup _popup;

        /// <summary>
        /// Serves as the web view's page address and, when _adImage is null, as the image source.
        /// </summary>
        string _adImageUrl;
        BitmapImage _adImage;
        string _messageText;
        Brush _backgroundRequested;
        /// <summary>
        /// Only AdType and MediaData are read; null means a plain image ad.
        /// </summary>
        TorbeNix _torbeNix;
        /// <summary>
        /// Receives click-through URIs from webView_NavigationStarting.
        /// </summary>
        SomaInterstitialAd _interstitial;

        public AdViewer(bool webViewUsed, bool imageAdUsed, bool textBlockMessageUsed, bool buttonClosedUsed, string adImageUrl, BitmapImage adImage, string messageText, Brush BackgroundRequested, Popup popup = null, TorbeNix torbeNix = null, SomaInterstitialAd interstitial = null)
        {
            this.InitializeComponent();
            // Takes the window size once, at construction, so the ad covers the screen; an 800 by
            // 480 window gives an 800 by 480 root.
            LayoutRoot.Height = Window.Current.Bounds.Height;
            LayoutRoot.Width = Window.Current.Bounds.Width;
            // Only stored here; no element is touched until UserControl_Loaded runs.
            _webViewUsed = webViewUsed;
            _imageAdUsed = imageAdUsed;
            _textBlockMessageUsed = textBlockMessageUsed;
            _buttonClosedUsed = buttonClosedUsed;
            _adImageUrl = adImageUrl;
            _adImage = adImage;
            _messageText = messageText;
            _backgroundRequested = BackgroundRequested;
            _popup = popup;
            _torbeNix = torbeNix;
            _interstitial = interstitial;
        }

        /// <summary>
        /// Shows what the constructor's flags ask for and collapses the rest: the click-through page in
        /// webView with its back button, or the interstitial ad itself with its message and close button.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LayoutRoot.Background = _backgroundRequested;

            webView.Visibility = _webViewUsed ? Visibility.Visible : Visibility.Collapsed;
            webViewBackButton.Visibility = webView.Visibility;
            // The spinner shows until webView_NavigationCompleted hides it.
            progressSpinnerWebView.Visibility = webView.Visibility;
            if (_webViewUsed)
                webView.Navigate(new Uri(_adImageUrl));

            // Collapsed first so it stays hidden unless the rich-media branch below shows it.
            interstitialView.Visibility = Visibility.Collapsed;
            imageInterstitialAdIMage.Visibility = _imageAdUsed ? Visibility.Visible : Visibility.Collapsed;
            if (_imageAdUsed)
            {
                // The rectangle lies on top of interstitialView and takes the taps on the ad.
                if (_torbeNix != null && _torbeNix.AdType == "RICHMEDIA")
                {
                    // A transparent fill keeps the rectangle hit-testable while the HTML beneath
                    // shows through.
                    imageInterstitialAdIMage.Fill = new SolidColorBrush(Windows.UI.Colors.Transparent);
                    interstitialView.Visibility = Visibility.Visible;
                    interstitialView.NavigateToString(_torbeNix.MediaData);
                }
                else
                {
                    // A preloaded _adImage is used first; otherwise the image loads from
                    // _adImageUrl. Uniform stretch keeps the aspect ratio.
                    imageInterstitialAdIMage.Fill = new ImageBrush { ImageSource = _adImage ?? new BitmapImage(new Uri(_adImageUrl)), Stretch = Stretch.Uniform };
                }
            }

            textBlockMessage.Visibility = _textBlockMessageUsed ? Visibility.Visible : Visibility.Collapsed;
            // The text is set even when the block is collapsed.
            textBlockMessage.Text = _messageText;
            buttonCloseAd.Visibility = _buttonClosedUsed ? Visibility.Visible : Visibility.Collapsed;
            // The strip behind the close button follows the button's visibility.
            rectangleButtonStrip.Visibility = buttonCloseAd.Visibility;

            // HardwareButtons is absent on devices without a back button.
            if (_popup != null && ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons"))
                HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_popup != null && ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons"))
                HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
        }

        /// <summary>
        /// Called once the viewer's popup has closed: lets go of the pages its web views hold and of the
        /// back button.
        /// </summary>
        public void Close()
        {
            // Reuses the Unloaded handler to remove the back-button subscription; its arguments
            // are not read, so null is passed.
            UserControl_Unloaded(this, null);
            webView.NavigateToString(string.Empty);
            interstitialView.NavigateToString(string.Empty);
        }

        public void showAnotherAdInWebView(string adImageUrl)
        {
            // Visibility is not changed here, so the new page is seen only if webView is already
            // visible.
            _adImageUrl = adImageUrl;
            _webViewUsed = true;
            webView.Navigate(new Uri(_adImageUrl));
        }

        private void imageInterstitialAdIMage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Null check: raising an event with no subscribers would throw NullReferenceException.
            if (ImageAdImageTap != null)
                ImageAdImageTap(sender, e);
        }

        private void textBlockMessage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (TextBlockMessageTap != null)
                TextBlockMessageTap(sender, e);
        }

        private void buttonCloseAd_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (ButtonCloseTap != null)
                ButtonCloseTap(sender, e);
        }


        private void webView_NavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            // Hidden on success and failure alike, since NavigationCompleted fires for both.
            progressSpinnerWebView.Visibility = Visibility.Collapsed;
            if (NavigationCompleted != null)
                NavigationCompleted(sender, args);
        }

        private void imageInterstitialAdIMage_ImageOpened(object sender, RoutedEventArgs e)
        {
        }

        private void imageInterstitialAdIMage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void webViewBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (WebViewButtonCloseTap != null)
                WebViewButtonCloseTap(sender, e);
        }

        private void webView_NavigationFailed(object sender, WebViewNavigationFailedEventArgs e)
        {
            e.WebErrorStatus.ToString();
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // Acts only while the page is on screen and the popup is open; other presses pass
            // through unhandled.
            if (webView.Visibility == Visibility.Visible && _popup.IsOpen)
            {
                webView.Visibility = Visibility.Collapsed;
                progressSpinnerWebView.Visibility = Visibility.Collapsed;
                if (_popup.IsOpen)
                    _popup.IsOpen = false;
                if (!e.Handled)
                {
                    // Marking the press handled stops the system's default back action.
                    e.Handled = true;
                    if (webView.CanGoBack)
                        webView.GoBack();
                }
            }
        }
        /// <summary>
        /// Any absolute URI the page tries to open is cancelled here and passed to the interstitial
        /// as its click-through target, so the ad's links never load inside this web view. A
        /// navigation with no Uri, such as the ad's own NavigateToString, goes ahead. Needs a
        /// non-null interstitial whenever the page can navigate.
        /// </summary>
        private void webView_NavigationStarting(WebView sender, WebViewNavigationStartingEventArgs args)
        {
            // Relative URIs fall through and load normally.
            if (args.Uri != null && args.Uri.IsAbsoluteUri)
            {
                // Stored before showClickThruAd is called, so the target is in place when that
                // call runs.
                _interstitial.adClickThruUri = args.Uri.ToString();
                args.Cancel = true;
                _interstitial.showClickThruAd();
            }
        }
    }
}
