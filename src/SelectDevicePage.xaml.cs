using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for SelectDevicePage.xaml
    /// </summary>
    public partial class SelectDevicePage : Page
    {
        // Creating a MainWindow object to have the MainWindow accessible.
        MainWindow mw = (MainWindow)Application.Current.MainWindow;

        // Initialization
        public SelectDevicePage()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// IsWL must be set before SelectPage is constructed, because its constructor reads it to
        /// pick the device template.
        /// </summary>
        private void button_WL_Clicked(object sender, RoutedEventArgs e)
        {
            // Loads the next page
            mw.IsWL = true;
            SelectPage nextPage = new SelectPage();
            mw.frame_main.Content = nextPage;

        }

        private void button_FX_Clicked(object sender, RoutedEventArgs e)
        {
            // Loads the next page
            mw.IsWL = false;
            // Any value other than WL selects the FX family for every following page.
            SelectPage nextPage = new SelectPage();
            mw.frame_main.Content = nextPage;
        }
    }
}
