/*
 * An about dialog whose only logic clears MainWindow.Instance.IsOpenAbout once the window has
 * closed.
 */
using System;
using System.Windows;

namespace SmartHome
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            MainWindow.Instance.IsOpenAbout = false;
        }
    }
}
