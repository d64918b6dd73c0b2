using Windows.Graphics.Display;

namespace ZALVILIX
{
    /// <summary>
    /// What the library keeps for the whole app.
    /// </summary>
    static class App
    {
        /// <summary>
        /// The rotation preference in force before a banner's showClickThruAd locked Portrait or
        /// Landscape; its popup_Closed puts it back.
        /// </summary>
        internal static DisplayOrientations OldAutoRotationPreferences = DisplayOrientations.None;
    }
}
