/*
 * A first-run dialog whose Confirm button hands the work to its view model.
 */
using System.Windows;
using SmartHome.ViewModel;

namespace SmartHome
{
    public partial class FirstSettingWindow : Window
    {
        public FirstSettingWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DataContext must already be a FirstSettingWindowVM, or the cast throws.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ((FirstSettingWindowVM)DataContext).Confirm();
        }
    }
}
