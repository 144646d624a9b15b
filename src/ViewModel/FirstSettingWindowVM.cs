/*
 * View model for the first-run dialog: ticking the power-on box saves it at once through
 * SettingWindowVM.SaveSetting, and Confirm closes the dialog.
 */
namespace SmartHome.ViewModel
{
    public class FirstSettingWindowVM
    {
        private bool powerOnCheck;

        public bool PowerOnCheck
        {
            get { return powerOnCheck; }
            set { powerOnCheck = value; SettingWindowVM.SaveSetting("ShowHomepageOnBoot", value); }
        }

        /// <summary>
        /// The dialog that Confirm closes.
        /// </summary>
        public FirstSettingWindow FirstSetting { get; set; }

        /// <summary>
        /// FirstSetting must be assigned before this is called.
        /// </summary>
        public void Confirm()
        {
            FirstSetting.Close();
        }
    }
}
