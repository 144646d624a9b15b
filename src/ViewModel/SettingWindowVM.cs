/*
 * Backs the settings window's four check boxes. Each setter stores its field and then writes the
 * value under the program's key in HKCU\Software through SaveSetting, which FirstSettingWindowVM
 * shares. No change notification is raised.
 */
using Microsoft.Win32;

namespace SmartHome.ViewModel
{
    /// <summary>
    /// Each check box is saved as it changes, as a DWORD 1 or 0 under the name OpenSettingWin
    /// reads it from.
    /// </summary>
    public class SettingWindowVM
    {
        private bool powerOnCheck;
        private bool drawIconCheck;
        private bool smartMuteCheck;
        private bool enableDefaultVolumeCheck;

        public bool PowerOnCheck
        {
            get { return powerOnCheck; }
            set { powerOnCheck = value; SaveSetting("ShowHomepageOnBoot", value); }
        }

        public bool DrawIconCheck
        {
            get { return drawIconCheck; }
            set { drawIconCheck = value; SaveSetting("PinTaskbarIcon", value); }
        }

        public bool SmartMuteCheck
        {
            get { return smartMuteCheck; }
            set { smartMuteCheck = value; SaveSetting("SmartMute", value); }
        }

        public bool EnableDefaultVolumeCheck
        {
            get { return enableDefaultVolumeCheck; }
            set { enableDefaultVolumeCheck = value; SaveSetting("EnableDefaultVolume", value); }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, so the first save works on a fresh profile. A
        /// registry error is logged and swallowed, which leaves the field changed but the value
        /// unsaved.
        /// </summary>
        internal static void SaveSetting(string name, bool value)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Evritra\\SmartHome\\");
                key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
                key.Close();
            }
            catch (System.Exception e)
            {
                LogHelper.Info(e.Message);
            }
        }
    }
}
