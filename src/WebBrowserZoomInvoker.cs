using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SmartHome
{
    /// <summary>
    /// Loads URL into the browser and, once each page has loaded, zooms it to the screen's
    /// logical DPI, e.g. 120 dpi gives 125%.
    /// </summary>
    public class WebBrowserZoomInvoker
    {
        private const int OLECMDID_OPTICAL_ZOOM = 63;
        private const int OLECMDEXECOPT_DONTPROMPTUSER = 2;
        private readonly WebBrowser webBrowser;

        public string URL { get; set; }

        public WebBrowserZoomInvoker(WebBrowser webBrowser)
        {
            this.webBrowser = webBrowser;
            // Attached once here, so loading further pages adds no handlers.
            webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
        }

        public void AddZoomInvoker()
        {
            webBrowser.Navigate(URL);
        }

        private void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            try
            {
                IntPtr hdc = Natives.GetDC(IntPtr.Zero);
                int zoom = Natives.GetDeviceCaps(hdc, 88) * 100 / 96;
                Natives.ReleaseDC(IntPtr.Zero, hdc);

                // The same ActiveX field that SetWebBrowserSilent reaches.
                FieldInfo fieldInfo = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                object wbAx = fieldInfo == null ? null : fieldInfo.GetValue(webBrowser);
                if (wbAx != null)
                {
                    wbAx.GetType().InvokeMember("ExecWB", BindingFlags.InvokeMethod, null, wbAx, new object[] { OLECMDID_OPTICAL_ZOOM, OLECMDEXECOPT_DONTPROMPTUSER, zoom, IntPtr.Zero });
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.ToString());
            }
        }
    }
}
