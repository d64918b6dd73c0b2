// Stands in for the Windows Runtime (device, location, advertising and display information): the device is
// this machine, location access is not granted, the advertising ID is off and the display is at 100%.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public Guid Id { get; } = Guid.TryParse(ReadFile("/etc/machine-id"), out Guid id) ? id : Guid.Empty;
        public string FriendlyName { get; } = Environment.MachineName;
        public string OperatingSystem { get; } = Environment.OSVersion.Platform.ToString();
        public string SystemManufacturer { get; } = ReadFile("/sys/class/dmi/id/sys_vendor");
        public string SystemProductName { get; } = ReadFile("/sys/class/dmi/id/product_name");

        private static string ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }
}

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public sealed class Geopoint
    {
        public BasicGeoposition Position { get; }
    }

    public sealed class Geocoordinate
    {
        public Geopoint Point { get; }
    }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geolocator
    {
        // What GetGeopositionAsync fails with: by default as Windows answers an app that has no location
        // access; a test may set another of its failures.
        public static Exception Failure = new UnauthorizedAccessException("Access to location is denied.");

        public uint? DesiredAccuracyInMeters { get; set; }

        public Task<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
        {
            return Task.FromException<Geoposition>(Failure);
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        public static string AdvertisingId
        {
            get { return string.Empty; }
        }
    }
}

namespace Windows.Graphics.Display
{
    public enum ResolutionScale
    {
        Scale100Percent = 100
    }

    public static class DisplayProperties
    {
        public static ResolutionScale ResolutionScale
        {
            get { return ResolutionScale.Scale100Percent; }
        }
    }
}
