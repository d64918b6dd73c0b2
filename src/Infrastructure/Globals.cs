/*
 * Holds process-wide static state filled by InitializeGlobals: the assembly's full name, a short
 * version string, device details from EasClientDeviceInformation, and the user-agent and client
 * strings built from them. DataAccess sends userAgent as its user-agent header and ErrorLog prints
 * MyFullName, so InitializeGlobals must run before either is used. It also creates the Settings
 * instance, which loads or creates the stored ownID value, and Dispose reaches that instance.
 */
using System;
using System.Reflection;
using Windows.Storage;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace ZALVILIX.Infrastructure
{
    class Globals
    {
        public static String HttpUrl = "http://soma.ralvato.net/oapi/reqAd.jsp";

        // Target Entity Version Information
        public static string MyFullName;
        
        // Device Information
        public static string DeviceManufacturer;
        public static string DeviceName;
        public static string DeviceFirmwareVersion;
        public static string DeviceHardwareVersion;
        public static string DeviceID;
        public static string AnonymousUserId;
        public static string DeviceFriendlyName;
        public static string OperatingSystem;
        public static string DeviceIDhexString;

        // Web Request Information
        public static string userAgent;
        public static string client;
        public static string version;

        // Module / Application Information
        public static string appPath = "SOMA";
        public static int    adImageCount = 0;
        public static int    htmlFileCount = 0;

        // Save our settings
        internal static Settings mySettings;

        public static void InitializeGlobals(TorbeNix torbeNix)
        {
            mySettings = new Settings(torbeNix);

            // Determine the host version we are running

            //Standard assembly name
            MyFullName = typeof(TorbeNix).GetTypeInfo().Assembly.FullName;
            //this string has smthg like this: "ZALVILIX, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"
            int indexOfPV = MyFullName.IndexOf("Version");
            version = MyFullName.Substring(indexOfPV + 8, 1)
                    + MyFullName.Substring(indexOfPV + 10, 1)
                    + MyFullName.Substring(indexOfPV + 12, 1);

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            DeviceManufacturer = deviceInfo.SystemManufacturer;
            DeviceName = deviceInfo.SystemProductName;
            DeviceFriendlyName = deviceInfo.FriendlyName;
            OperatingSystem = deviceInfo.OperatingSystem;
            DeviceID = deviceInfo.Id.ToString();
            // The manufacturer and product name go inside the parentheses of a fixed browser-style
            // string.
            userAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0; " + DeviceManufacturer + "; " + DeviceName + ")";
            client = "sdkw10-" + version;

            // Get the Logging Module initialized
            ErrorLog.Initialize();
        }

        public static void Dispose()
        {
            mySettings.Close();
        }
    }
}
