using System.Windows;

namespace BootLoadApp
{
    /// <summary>
    /// PrivateConfiguration.xaml 的交互逻辑
    /// </summary>
    public partial class PrivateConfiguration : Window
    {
        private readonly MainWindow mainWindow;

        /// <summary>
        /// Shows the download baud rate and the long-reply mode of the given main window.
        /// </summary>
        public PrivateConfiguration(MainWindow mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;
            this.Owner = mainWindow;
            this.PrivateBaudRateTextBox.Text = mainWindow.privateBaudRate.ToString();
            this.ISNDCheckBox.IsChecked = mainWindow.ISND;
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Throws on text that is not a number.
            this.mainWindow.privateBaudRate = int.Parse(this.PrivateBaudRateTextBox.Text.Trim());
            this.mainWindow.ISND = this.ISNDCheckBox.IsChecked == true;
            this.Close();
        }
    }
}
