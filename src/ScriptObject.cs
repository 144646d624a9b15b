/*
 * Exposes methods to page script through COM visibility, and each method forwards unchanged to the
 * MainWindow.Instance method of the same name.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace SmartHome
{
    /// <summary>
    /// The page's window.external: each member is a call the page makes into the program.
    /// </summary>
    [ComVisible(true)]
    public class ScriptObject
    {
        public ScriptObject(WebBrowser webBrowser)
        {
        }

        public void GetAllNoExpiredMsg()
        {
            MainWindow.Instance.GetAllNoExpiredMsg();
        }

        /// <summary>
        /// msgId arrives from script as a string and is passed on untouched.
        /// </summary>
        public void ChangeMsgReadStatus(string msgId)
        {
            MainWindow.Instance.ChangeMsgReadStatus(msgId);
        }

        public void SendDeviceInitPlayStatus()
        {
            MainWindow.Instance.SendDeviceInitPlayStatus();
        }

        public void ChangeCheckNetwork()
        {
            MainWindow.Instance.ChangeCheckNetwork();
        }

        public void OpenFirstSettingWin()
        {
            MainWindow.Instance.OpenFirstSettingWin();
        }
    }
}
