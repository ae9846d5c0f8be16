/*
 * Dialog that shows the running program's version and closes when OK is clicked.
 */
using Misaria.Norterel.Standalone.Common.Util;
using System.Windows;

namespace Misaria.Norterel.Standalone.Setup
{
    /// <summary>
    /// バージョン表示ダイアログ
    /// </summary>
    public partial class VersionWindow : Window
    {
        public VersionWindow()
        {
            InitializeComponent();
            // versionText is declared in the XAML and exists only after InitializeComponent, so
            // this line must follow it.
            versionText.Text = ApplicationVersionUtils.GetCurrentVersion();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
