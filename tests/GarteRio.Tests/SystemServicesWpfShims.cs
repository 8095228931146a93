// Stands in for the two WPF types that the linked system-service files touch (WPF does not run here):
// System.Windows.Application (AppUpdateService shuts the app down after starting its update script) and
// System.Windows.Threading.DispatcherTimer (AppToastController's auto-hide). The tests never reach either use.

namespace System.Windows
{
    public class Application
    {
        public static Application Current => null!;

        public void Shutdown() { }
    }
}

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }

#pragma warning disable CS0067
        public event EventHandler? Tick;
#pragma warning restore CS0067

        public void Start() { }

        public void Stop() { }
    }
}
