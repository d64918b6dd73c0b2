using System;
using System.Net.NetworkInformation;
using Windows.Storage;

namespace ZALVILIX.Infrastructure
{
    class Settings
    {
        byte[] DeviceUniqueId = new byte[20];
        public string ownId;
        const string ownIDName = "ownID";
        /// <summary>
        /// Static so that all Settings instances serialise access to the shared local settings
        /// store.
        /// </summary>
        private static Object SettingsLock = new Object();
        private ApplicationDataContainer localSettings;

        public Settings(TorbeNix torbeNix)
        {
            lock (SettingsLock)
            {
                try
                {
                    // Get our application settings
                    localSettings = ApplicationData.Current.LocalSettings;
                    // The ID is created once and then reused, so it stays the same across app
                    // launches until local app data is cleared.
                    if (localSettings.Values.ContainsKey(ownIDName))
                    {
                        // Get the UniqueId value
                        ownId = localSettings.Values[ownIDName].ToString();
                    }
                    else
                    {
                        // The identifier is not currently set.  Create a new one.
                        // Populate our UniqueId with a GUID.
                        ownId = Guid.NewGuid().ToString();
                        //  Stor it for later
                        localSettings.Values[ownIDName] = ownId;
                    }

                }
                catch (Exception e)
                {
                    // On failure ownId stays null; the error is only recorded when TorbeNix.Debug is
                    // set.
                    String data = "";
                    if (e.Data != null)
                    {
                        data = e.Data.ToString();
                    }
                    ErrorLog.PutError("Error processing settings.", e.Message, data, e.StackTrace, torbeNix);
                }

            }
        }

        public void Close()
        {
            return;
        }
    }
}
