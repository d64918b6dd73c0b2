// Stands in for the Windows Runtime (the main view's dispatcher and BitmapImage): there is no UI thread
// here, so the dispatcher runs each handler at once.
using System.Threading.Tasks;

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority
    {
        Normal = 0
    }

    public sealed class CoreDispatcher
    {
        public Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            agileCallback();
            return Task.CompletedTask;
        }
    }

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }
}

namespace Windows.ApplicationModel.Core
{
    using Windows.UI.Core;

    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public class BitmapImage
    {
    }
}
