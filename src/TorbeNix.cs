using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ZALVILIX.Infrastructure;
using Windows.UI.Xaml.Media.Imaging;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Graphics.Display;
using Windows.System.UserProfile;
using Windows.Devices.Geolocation;

namespace ZALVILIX
{
    /// <summary>
    /// Integrates your Windows application with the TorbeNix Network
    /// 
    /// Instantiate a TorbeNix object, and set 3 variables
    /// Publisher ID (give ad?) Adspace ID (Banner Size id?) clientToken (Application ID?)
    /// From then on, you only need to add a listener to the NewAdAvailable handler.
    /// This will call its assigned method you specify every time that a new ad is available.
    /// You can get the Image URL from the TorbeNix.AdImageURL property, and check its width/height with the respective properties
    /// GetAd will force the TorbeNix object to items again from the server - it will then notify you again of a new ad in the above manner
    /// a set of beacons is returned from the newly downloaded Ad from the Torbenix network. These correspond to viewing, clicking on, and closing the ad
    /// it is your responsibility to call callBeacons().
    /// </summary>
    public class TorbeNix:IDisposable
    {
    #region Smaa Definations
        public enum ErrorCodes
        {
            No_Ad_Available = 42,
            Missing_Parameters = 84,
            User_ID_Invalid = 101,
            Unknown_Publisher_Id = 106,
            Various_Errors = 107,
            Communications_Error = 108
        }

        public enum FormatRequested
        {
            all,
            img,
            txt,
            richmedia
        }

        public TorbeNix()
        {
            #region UWP
            Globals.InitializeGlobals(this);
            myDataAccess = new DataAccess();
            _adImage = new Windows.UI.Xaml.Media.Imaging.BitmapImage();
            beacons = new List<string>();

            // The session token is a Base64 SHA-256 hash of the current UTC time as a string. Two
            // instances created in the same second get the same token.
            var hashAlg = Windows.Security.Cryptography.Core.HashAlgorithmProvider.OpenAlgorithm(Windows.Security.Cryptography.Core.HashAlgorithmNames.Sha256);
            //this is just local session hash generation

            var buffSession = hashAlg.HashData(Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(DateTime.UtcNow.ToString(),
                                Windows.Security.Cryptography.BinaryStringEncoding.Utf8));

            _session = Windows.Security.Cryptography.CryptographicBuffer.EncodeToBase64String(buffSession);

            #endregion
        }

        public delegate void OnNewAdAvailable(object sender, EventArgs e);
        public event OnNewAdAvailable NewAdAvailable;
        public delegate void OnGetAdError(object sender,string ErrorCode, string ErrorDescription);
        public event OnGetAdError GetAdError;
        #region Private Member variables
        private DataAccess myDataAccess;
        public int gifImageCount;
        private int _adSpaceHeight = 80;
        private int _adSpaceWidth = 480;
        private string _adType = "image";
        private int _adInterval = 60000;
        private int _minAdInterval = 10000;
        private int _maxAdInterval = 240000;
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
        private string _link;
        private bool _locationUseOK = true;
        public string errorMessage1 = "";
        public string errorMessage2 = "";
        public string errorMessage3 = "";

        private string _adText;        
        private BitmapImage _adImage;
        private string _status;
        private string _id;
        private string _adId;
        private string _logId;
        private string _validStart;
        private string _validEnd;
        private string _validMax;
        private string _actionTarget;
        private string _actionType;
        private string _actionAcc;
        private string _mediaData;
        private List<string> beacons;
        
        private bool _beaconsFired;
        public Stream returnStream;
        public string returnContentType;
        private string _returnContentType = "";
        private string _errorCode;
        private string _errorDescription;
        private object lockIso = new object();
        private object lockXml = new object();
        private bool _debug;
        private bool _imageOK;
        private FormatRequested _format;
        private bool _modifyRM;
        private bool _coppa;
        private bool _formatStrict;
        private string _adImageFileName;
        private string adImageFileNamePrefix = "adImage";
        private string _adImageFileNameSuffix;
        private bool interstitialAd = false;
        private bool medrectAd = false;
        private bool leader = false;
        private bool sky = false;
        private bool _portrait = true;
        private string _session;
        #endregion
    #endregion

    #region Public Properties


        public int Adspace
        {
            get { return _adspace; }
            set { _adspace = value; }
        }
        public int Pub
        {
            get { return _pub; }
            set { _pub = value; }
        }

        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set { _adSpaceHeight = value; }
        }
        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set { _adSpaceWidth = value; }
        }

        public int AdInterval
        {
            get { return _adInterval; }
            set
            {
                // Values outside the range of 10000 to 240000 milliseconds reset the interval to
                // 60000. The new value takes effect only when the timer is next restarted after an
                // ad.
                if (value >= _minAdInterval && value <= _maxAdInterval)
                    _adInterval = value;
                else
                    _adInterval = 60000;
            }
        }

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
            get { return _debug; }
            set { _debug = value; }
        }

        public FormatRequested Format
        {
            get { return _format; }
            set { _format = value; }
        }

        public bool ModifyRM
        {
            get { return _modifyRM; }
            set { _modifyRM = value; }
        }

        public bool Coppa
        {
            get { return _coppa; }
            set { _coppa = value; }
        }

        public bool FormatStrict
        {
            get { return _formatStrict; }
            set { _formatStrict = value; }
        }

        public int Age
        {
            get { return _age; }
            set { _age = value; }
        }

        public string Gender
        {
            get { return _gender; }
            set 
            { 
                // Only "m" or "f" are accepted; any other value is ignored and the earlier value
                // is kept.
                if(value=="m" || value== "f")
                    _gender = value;
            }
        }

        public string Kws
        {
            get { return _kws; }
            set { _kws = value; }
        }

        public string Qs
        {
            get { return _qs; }
            set { _qs = value; }
        }

        public string City
        {
            get { return _city; }
            set { _city = value; }
        }

        public string Country
        {
            get { return _country; }
            set { _country = value; }
        }

        public string Countrycode
        {
            get { return _countrycode; }
            set { _countrycode = value; }
        }

        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string Zip
        {
            get { return _zip; }
            set { _zip = value; }
        }

        public string Gps
        {
            get { return _gps; }
            set { _gps = value; }
        }

        public string Uri
        {
            get { return _actionTarget; }
            set { _actionTarget = value; }
        }

        public string AdImageUri
        {
            get { return _link; }
            set { _link = value; }
        }

        public string MediaData
        {
            get { return _mediaData; }
            set { _mediaData = value; }
        }

        public string AdType
        {
            get { return _adType; }
            set { _adType = value; }
        }

        public string AdText
        {
            get { return _adText; }
            set { _adText = value; }
        }
        public BitmapImage AdImage
        {
            get { return _adImage; }
            set { _adImage = value; }
        }
        public string AdImageFileName
        {
            get { return _adImageFileName; }
            set { _adImageFileName = value; }
        }
        public string ContentType
        {
            get { return _adImageFileNameSuffix; }
        }
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
        public string ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }
        public bool BeaconsFired
        {
            get { return _beaconsFired; }
            set { _beaconsFired = value; }
        }
        public string ErrorDescription
        {
            get { return _errorDescription; }
            set { _errorDescription = value; }
        }

        public bool ImageOK
        {
            get { return _imageOK; }
            set { _imageOK = value; }
        }

        public bool Portrait
        {
            get { return _portrait; }
            set { _portrait = value; }
        }
    #endregion

        #region Ad methods
        /// <summary>
        /// First call method, This starts the time in the background - it asynchronously gets an ad, notifies subscribers of the 
        /// new AD by calling the notification method.
        /// </summary>
        /// <returns></returns>
        public async Task GetAd()
        {
            // The timer is started with a due time of zero only once it is in getAdLoop, where the
            // first tick looks for it, so the first request starts at once on a thread-pool
            // thread. Calling GetAd again disposes the old timer, so one loop runs.
            await cleanUpIsoStore();
            //Set the TorbeNix Networks Loop - and start the loop
            if (getAdLoop != null)
                getAdLoop.Dispose();
            getAdLoop = new System.Threading.Timer(adTimer_Tick, new object(), Timeout.Infinite, this._adInterval);
            getAdLoop.Change(0, this._adInterval);
        }
        /// <summary>
        /// Asynchronus call to get MedRect Ad, Medrect ads do not display when Data Plan is Restricted
        /// </summary>
        /// <returns></returns>
        public async Task GetMedRectAd()
        {
            medrectAd = true;
            await GetAd();
        }

        /// <summary>
        /// Asynchronus call to get Leader Ad, Leader ads do not display when Data Plan is Restricted
        /// </summary>
        /// <returns></returns>
        public async Task GetLeaderAd()
        {
            leader = true;
            await GetAd();
        }

        /// <summary>
        /// Asynchronus call to get Sky Ad, Sky ads do not display when Data Plan is Restricted
        /// </summary>
        /// <returns></returns>
        public async Task GetSkyAd()
        {
            sky = true;
            await GetAd();
        }
        /// <summary>
        /// Asynchronus call to get Interstitial Ad, Interstitial ads do not display when Data Plan is Restricted
        /// </summary>
        /// <returns></returns>
        public async Task GetInterstitialAd()
        {
            // The interstitial is requested once, directly, without the timer loop. The flag makes
            // notifyUser skip the automatic beacons and the timer restart. The banner size flags
            // are cleared, so a full-screen size is asked for.
            interstitialAd = true;
            medrectAd = false;
            leader = false;
            sky = false;
            await cleanUpIsoStore();
            await getAdFileAsync();
        }
        #endregion


        /// <summary>
        /// Clean up isolated storage, remove any Ad Images previously created
        /// </summary>
        private async Task cleanUpIsoStore()
        {
            ///clean up isolated storage here 
            ///we delete all ad image files we have previously created
            StorageFolder folder = await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(Globals.appPath,
                                                                                                        CreationCollisionOption.OpenIfExists);
                try
                {
                    var files = await folder.GetFilesAsync();
                    if (files != null)
                    {
                        foreach (StorageFile file in files)
                        {
                            // Removes only files whose names start with "adImage" and are longer
                            // than that prefix, so other files in the app folder are kept.
                            if (file.Name.Length > adImageFileNamePrefix.Length && file.Name.Substring(0, adImageFileNamePrefix.Length) == adImageFileNamePrefix)
                                await file.DeleteAsync();
                        }
                    }
                }
                catch ( Exception)
                {
                    //possible that the file list is not available yet
                    //so move on, it will eventually get deleted.
                }
        }
        private Timer getAdLoop;

        /// <summary>
        /// tick event, attempt to get Ad file external from Soma Network
        /// </summary>
        /// <param name="myState"></param>
        private async void adTimer_Tick(object myState)
        {
            // Stops the timer before the download starts, so a slow request cannot overlap the
            // next tick; notifyUser restarts it in its finally block once the ad has been handled.
            // A null timer means Dispose has run, so the tick does nothing.
            if (getAdLoop != null)
                getAdLoop.Change(Timeout.Infinite, Timeout.Infinite);
            else
                return;

            //starts the first phase of Ad download our asynchronous method on data acces object will get a fully downloaded Ad
            //or fail trying
            await getAdFileAsync();
        }

        

        /// <summary>
        /// First stage of getting an Ad method asynchronously calls the Soma Network server to get an XML of the Ad details
        /// Subscribes to the Data Access object's NewFileAvailable event, which calls the next stage of ad downloading
        /// </summary>
        /// <returns></returns>
        private async Task getAdFileAsync()
        {
            Geolocator myGeoLocator = null;
            // Location is read only when allowed. The timeout is 10 seconds, and a fix up to 5
            // minutes old is accepted. If no fix can be had (access denied, the location service
            // off or the timeout passed), _gps keeps its earlier value, which may be empty or set
            // by the caller.
            if (_locationUseOK)
            {
                myGeoLocator = new Geolocator();
                myGeoLocator.DesiredAccuracyInMeters = 50;
                try
                {   
                        var myGeoPosition = await myGeoLocator.GetGeopositionAsync(maximumAge: TimeSpan.FromMinutes(5), timeout: TimeSpan.FromSeconds(10));
                        var myGeoCoordinates = myGeoPosition.Coordinate;
                        // Latitude and longitude are joined by a URL-encoded comma, for example
                        // 51.5 and -0.12 give "51.5%2C-0.12".
                        _gps = myGeoCoordinates.Point.Position.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%2C"
                            + myGeoCoordinates.Point.Position.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            // Clears the results of the previous ad before the new request, so a field missing
            // from the next response reads as empty instead of the old value. _mediaData is not
            // cleared here and keeps its last value.
            _status = string.Empty;
            _id = string.Empty;
            _adId = string.Empty;
            _adType = string.Empty;
            _logId = string.Empty;
            _validEnd = string.Empty;
            _validMax = string.Empty;
            _validStart = string.Empty;
            _link = string.Empty;
            _actionAcc = string.Empty;
            _actionTarget = string.Empty;
            _actionType = string.Empty;
            _adText = string.Empty;
            _errorCode = string.Empty;
            _errorDescription = string.Empty;
            // Beacons from the previous ad are dropped and the fired flag is reset, so callBeacons
            // will fire the new ad's beacons once.
            beacons.Clear();
            _beaconsFired = false;

            StringBuilder sb = new StringBuilder();
            sb.Append(Globals.HttpUrl);
            sb.Append("?adspace=" + _adspace);
            sb.Append("&pub=" + _pub);
            sb.Append("&beacon=true");
            sb.Append("&client=" + Globals.client);
            sb.Append("&apiver=413");

            if (_format == FormatRequested.img)
                sb.Append("&format=IMG");
            else if (_format == FormatRequested.all)
                sb.Append("&format=all");
            else if (_format == FormatRequested.richmedia)
                sb.Append("&format=richmedia");
            else if (_format == FormatRequested.txt)
                sb.Append("&format=txt");
            else
                sb.Append("&format=all");

            if (_modifyRM)
                sb.Append("&modifyrm=true");
            else
                sb.Append("&modifyrm=false");

            if (_coppa)
                sb.Append("&coppa=" + "1");
            else
                sb.Append("&coppa=" + "0");

            // The FormatStrict property is not read here; this parameter is always sent as true.
            sb.Append("&formatstrict=true");  // Always strict for now

            sb.Append("&response=XML");
            if (Globals.DeviceName != null && Globals.DeviceName != "")
                sb.Append("&devicemodel=" + Globals.DeviceName);

            sb.Append("&osname=" + Globals.OperatingSystem);
            if (Globals.DeviceManufacturer != null && Globals.DeviceManufacturer != "")
                sb.Append("&devicemake=" + Globals.DeviceManufacturer);
            
            // An age of zero or less counts as unset and is left out of the request.
            if (_age > 0)
                sb.Append("&age=" + _age.ToString());
            // Parameters from here on are sent only when they hold a value. Their values are
            // appended as they stand, so the caller must supply them already URL-encoded.
            if (_gender != string.Empty && _gender != null)
                sb.Append("&gender=" + _gender);
            if (_kws != string.Empty && _kws != null)
                sb.Append("&kws=" + _kws);
            if (_qs != string.Empty && _qs != null)
                sb.Append("&qs=" + _qs);
            if (_city != string.Empty && _city != null)
                sb.Append("&city=" + _city);
            if (_country != string.Empty && _country != null)
                sb.Append("&country=" + _country);
            if (_countrycode != string.Empty && _countrycode != null)
                sb.Append("&countrycode=" + _countrycode);
            if (_gps != string.Empty && _gps != null)
                sb.Append("&gps=" + _gps);
            if (_state != string.Empty && _state != null)
                sb.Append("&state=" + _state);
            if (_zip != string.Empty && _zip != null)
                sb.Append("&zip=" + _zip);
            if (_portrait)
                sb.Append("&portrait=true");
            else
                sb.Append("&portrait=false");

            sb.Append("&session="+System.Uri.EscapeDataString(_session));

            // If the advertising ID cannot be read, no device identifier is sent. An empty ID is
            // replaced by Globals.DeviceID under the ownid parameter.
            try
            {
                var id = AdvertisingManager.AdvertisingId;
                if (id != null && id != String.Empty)
                    sb.Append("&wpid=" + id);
                else
                    sb.Append("&ownid=" + Globals.DeviceID);
            }
            catch(Exception)
            {
                //do nothing.
            }
            //For each ad type, we need to tell server what format we accept
            if (medrectAd)
                sb.Append("&dimension=medrect");
            else if (leader)
                sb.Append("&dimension=leader");
            else if (sky)
                sb.Append("&dimension=sky");
            else if (interstitialAd)
            {
                //for interstitial we need to specify the screen resolution.
                sb.Append("&dimensionstrict=true");
                // When the display scale is above 100%, the smaller 320x480 full-screen size is
                // requested; otherwise 768x1024 is asked for. Width and height swap when the
                // device is not in portrait.
                if (DisplayProperties.ResolutionScale > Windows.Graphics.Display.ResolutionScale.Scale100Percent)
                {
                    if(_portrait)
                        sb.Append("&dimension=full_320x480");
                    else
                        sb.Append("&dimension=full_480x320");
                }
                else
                {
                    if(_portrait)
                        sb.Append("&dimension=full_768x1024");
                    else
                        sb.Append("&dimension=full_1024x768");
                }

            }
            else
            {
                //320x48,300x48,336x48,639x150,480x80,216x36
                sb.Append("&dimension=mma");
            }

            // The handler is added before every request and removed at the start of
            // DataAccess_NewFileAvailable, so it stays attached for one response at a time;
            // removing that line would make each response run the parser once for every earlier
            // request.
            myDataAccess.NewFileAvailable += new DataAccess.OnFileAvailable(DataAccess_NewFileAvailable);
            await myDataAccess.GetFileAsync(sb.ToString(), this);
            // Failures inside GetFileAsync are reported through errorMessage1 rather than by an
            // exception, so they are logged here after the call.
            if (errorMessage1 != "")
            {
                ErrorLog.PutError("GetAd adImage XML failed", this.errorMessage1, this.errorMessage2, this.errorMessage3, this);
            }
        }

        /// <summary>
        /// Event Watcher for internal object, this notifies by event any interested subscribers to the new Ad file downloaded event
        /// else, notifies them that no ad was available.
        /// </summary>
        private void DataAccess_NewFileAvailable()
        {

            // Detaches this handler at once, paired with the subscription made before each
            // request, so a later request finds no leftover handler from this one.
            myDataAccess.NewFileAvailable -= new DataAccess.OnFileAvailable(DataAccess_NewFileAvailable);

            XDocument returnDoc = null;
            try
            {
                lock (lockXml)
                {
                    // DataAccess reports a failed download by filling errorMessage1; a non-empty
                    // value skips parsing and turns the result into error code 108.
                    if (errorMessage1 == "")
                    {
                        // A response of 100 bytes or less is not parsed at all; the fields keep
                        // the empty values set before the request, so _adType stays empty and the
                        // result ends in the unknown ad type branch.
                        if (returnStream != null && returnStream.Length > 100)
                        {
                            returnDoc = XDocument.Load(returnStream, LoadOptions.PreserveWhitespace);
                            if (returnDoc != null)
                            {
                                // Only the local names of the elements are compared, so any XML
                                // namespace on the response is ignored.
                                foreach (XElement element in returnDoc.Root.Elements())
                                {
                                    if (element.Name.LocalName == "status")
                                    {
                                        _status = element.Value;
                                    }
                                    else if (element.Name.LocalName == "error")
                                    {
                                        foreach (XElement error in element.Elements())
                                        {
                                            if (error.Name.LocalName == "code")
                                                _errorCode = error.Value;
                                            else if (error.Name.LocalName == "desc")
                                                _errorDescription = error.Value;
                                        }
                                    }
                                    else if (element.Name.LocalName == "user")
                                    {
                                        foreach (XElement id in element.Elements())
                                        {
                                            if (id.Name.LocalName == "id")
                                            {
                                                _id = id.Value;
                                            }
                                        }
                                    }
                                    else if (element.Name.LocalName == "ads")
                                    {
                                        foreach (XElement ad in element.Elements())
                                        {
                                            if (ad.Name.LocalName == "ad")
                                            {
                                                //Can have multiple ads coming in
                                                //Get attributes of ad
                                                foreach (XAttribute adAttribute in ad.Attributes())
                                                {
                                                    if (adAttribute.Name.LocalName == "id")
                                                        _adId = adAttribute.Value;
                                                    else if (adAttribute.Name.LocalName == "type")
                                                        _adType = adAttribute.Value;
                                                }

                                                //Get ad elements
                                                foreach (XElement adElement in ad.Elements())
                                                {
                                                    if (adElement.Name.LocalName == "log-id")
                                                        _logId = adElement.Value;
                                                    else if (adElement.Name.LocalName == "valid")
                                                    {
                                                        foreach (XAttribute validAttribute in adElement.Attributes())
                                                        {
                                                            if (validAttribute.Name.LocalName == "start")
                                                                _validStart = validAttribute.Value;
                                                            else if (validAttribute.Name.LocalName == "end")
                                                                _validEnd = validAttribute.Value;
                                                            else if (validAttribute.Name.LocalName == "max")
                                                                _validMax = validAttribute.Value;
                                                        }
                                                    }
                                                    else if (adElement.Name.LocalName == "mediadata")
                                                    {
                                                        _mediaData = adElement.Value;
                                                    }
                                                    else if (adElement.Name.LocalName == "link")
                                                        _link = adElement.Value;
                                                    else if (adElement.Name.LocalName == "action")
                                                    {
                                                        foreach (XAttribute actionAttribute in adElement.Attributes())
                                                        {
                                                            if (actionAttribute.Name.LocalName == "target")
                                                                _actionTarget = actionAttribute.Value;
                                                            else if (actionAttribute.Name.LocalName == "type")
                                                                _actionType = actionAttribute.Value;
                                                            else if (actionAttribute.Name.LocalName == "acc")
                                                                _actionAcc = actionAttribute.Value;
                                                        }
                                                    }
                                                    else if (adElement.Name.LocalName == "adtext")
                                                        _adText = adElement.Value;
                                                    else if (adElement.Name.LocalName == "beacons")
                                                    {
                                                        foreach (XElement beacon in adElement.Elements())
                                                        {
                                                            if (beacon.Name.LocalName == "beacon")
                                                                this.beacons.Add(beacon.Value);
                                                        }
                                                    }
                                                } // for each ad element
                                            } // for each ad in ads
                                        } // for each child of ads element
                                    }// if element is ads
                                }//for each root element
                            }// if returnDoc is not null
                        }//if returnstream is not null
                    }
                    else
                    {
                        ErrorLog.PutError("Error occurred during retrieval of ad XML", this.errorMessage1, this.errorMessage2, this.errorMessage3, this);
                        _status = "error";
                        _errorCode = "108";
                        _errorDescription = "Communications failure retrieving ad: " + errorMessage1;
                    }
                }
            }
            catch (Exception ex)
            {
                string dbgInfo = "";
                if (ex.InnerException != null)
                    dbgInfo = ex.InnerException.ToString();
                // When the document did load, its full text replaces the inner-exception detail,
                // because it is more useful for finding the bad element.
                if (returnDoc != null)
                    dbgInfo = returnDoc.ToString();
                    
                ErrorLog.PutError("Parsing Soma Response XML has failed", ex.Message, dbgInfo, ex.StackTrace, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Invalid XML was retrieved";
                 
            }
            ///We have the file, the XML, and parse it - its all up to the user to do whatever they want with the image now..
            if (_status == "error")
            {
                //notify of error
                /*                
                 * Status: error.
                Details: Notifies publishers of error conditions. Check the description and code tags for details of what the error was.
                 * <error><code>108</code><desc>The site the ad was being retrieved from is down for some reason.</desc></error>
                 */

                notifyUser();
            }
            else if (_adType == "IMG")
            {
                // An image ad without a link is reported as error 108, and notifyUser restarts the
                // timer.
                if (_link == string.Empty)
                {
                    string dbgInfo = "";
                    if (returnDoc != null) dbgInfo = returnDoc.ToString();
                    ErrorLog.PutError("no Image url specified in Response XML", "", "", dbgInfo, this);
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "no Image url specified in Response XML";
                    notifyUser();
                }
                ///we have the link - get the ad image file
                else
                {
                    try
                    {
                        notifyUser();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.PutError("HTTP Get for Ad Image failed", ex.Message, ex.InnerException.ToString(), ex.StackTrace, this);
                    }
                }
            }
            else if (_adType == "TXT" || _adType =="RICHMEDIA")
            {
                notifyUser();
            }
            else
            {
                string dbgInfo = "";
                if (returnDoc != null) dbgInfo = returnDoc.ToString();
                    // Any type other than IMG, TXT or RICHMEDIA, including the empty type left by
                    // an unparsed response, is reported as error 108.
                    ErrorLog.PutError("Unknown AdType: "+ _adType ,"", "Response Ignored", dbgInfo, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Unknown ad type from Ralvato:" + _adType;
                notifyUser();
            }

        }

        /// <summary>
        /// Notify any subscribers of successful and complete ad
        /// Notify them of ad failure or error
        /// </summary>
        private async void notifyUser()
        {
            //let user know the NewAdAvailable  event has triggered
            try
            {

                // The error event is raised only when it has a subscriber. Without one, an error
                // result falls through to NewAdAvailable, so those subscribers must check Status.
                if (GetAdError != null && _status == "error")
                {

                    // GetAdError runs on the caller's thread, which may be a timer thread, whereas
                    // NewAdAvailable below is marshalled to the UI dispatcher.
                    this.GetAdError(new object(), _errorCode, _errorDescription);
                }
                else if (NewAdAvailable != null)
                {
                    // broadcast event we have an image.
                    // This event is raised on the main view's dispatcher, so handlers can work
                    // with UI objects such as the BitmapImage.
                    await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                                                                    {
                                                                        this.NewAdAvailable(new object(), new EventArgs());
                                                                    });
                }
                // Beacons are fired automatically for every non-interstitial ad, right after the
                // subscribers have been notified, and marked fired so callBeacons does not fire
                // them again. For interstitials the caller must use callBeacons.
                if (!interstitialAd)
                {
                    _beaconsFired = true;
                    foreach (string beacon in beacons)
                    {
                        await myDataAccess.GetBeaconAsync(beacon, this);
                    }
                }
            }
            catch (Exception ex)
            {
                string dbgInfo = "";
                if (ex.InnerException != null)
                    dbgInfo = ex.InnerException.ToString();
                
                ErrorLog.PutError("Notifying User of new ad has failed", ex.Message, dbgInfo, ex.StackTrace, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Notifying User of new ad has failed, "+ex.Message;
            }
            finally
            {
                // An interstitial is fetched once by GetInterstitialAd and has no loop, so the
                // flag is reset here and the timer is left alone; every other ad restarts the
                // timer with the current interval as both due time and period.
                if (interstitialAd == true)
                    interstitialAd = false;
                else
                {
                    if (getAdLoop != null)
                        getAdLoop.Change(_adInterval, _adInterval);
                }
            }
        }

        /// <summary>
        /// call the Soma Network beacons to let we let them know we displayed the ad
        /// </summary>
        public async void callBeacons()
        {
            // Fires each beacon at most once per ad: _beaconsFired is set before the first beacon
            // and cleared only when a new ad request starts, so repeated calls for the same ad,
            // even while the first is still firing, do nothing.
            if (beacons != null && beacons.Count > 0 && !_beaconsFired)
            {
                _beaconsFired = true;
                foreach (string beacon in beacons)
                {
                    await myDataAccess.GetBeaconAsync(beacon, this);
                }
            }
        }

        /// <summary>
        /// Stops the ad loop. Setting the field to null makes a tick that is already queued exit,
        /// and makes notifyUser skip its restart.
        /// </summary>
        public void Dispose()
        {
            if (getAdLoop != null)
            {
                getAdLoop.Dispose();
                getAdLoop = null;
            }
            Globals.Dispose();
        }
    }
}
