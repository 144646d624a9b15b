/*
 * A settings dialog whose only logic clears MainWindow.Instance.IsOpenSetting once the window has
 * closed.
 */
using System;
using System.Windows;

namespace SmartHome
{
    public partial class SetWindow : Window
    {
        public SetWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            MainWindow.Instance.IsOpenSetting = false;
        }
    }
}
