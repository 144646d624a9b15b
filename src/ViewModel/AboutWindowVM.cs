/*
 * A plain holder of one Version string, with no change notification.
 */
namespace SmartHome.ViewModel
{
    public class AboutWindowVM
    {
        public string Version { get; set; }
    }
}
