using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for SelectUnitWindow.xaml
    /// </summary>
    public partial class SelectUnitWindow : Window
    {
        // Creating a MainWindow object to have the MainWindow accessible.
        MainWindow mw = (MainWindow)Application.Current.MainWindow;

        // Pages to initialize and the selected unit
        private ChannelProfilePage ChannelProfilePage;//getting page object from xaml.cs page
        /// <summary>
        /// Only one of the two pages is non-null, depending on which constructor was used.
        /// </summary>
        private FX_ChannelProfilePage FXChannelProfilePage;
        public string Unit;

        public SelectUnitWindow(ChannelProfilePage channelProfilePage)
        {
            InitializeComponent();

            // Obtain MainWindow instance and block it for user input
            MainWindowBlocker.Block(this);
            
            this.ChannelProfilePage = channelProfilePage;
            // Set the default selected index
            combobox_unit.SelectedIndex = 2;
            ComboBoxItem cbi = (ComboBoxItem)combobox_unit.SelectedItem;
            this.Unit = cbi.Content.ToString();
            // The main window's unit follows every change in the combobox, even if the dialog is
            // cancelled.
            mw.SelectedUnit = Unit;
            this.Owner = mw;

        }

        public SelectUnitWindow(FX_ChannelProfilePage channelProfilePage)
        {
            InitializeComponent();

            // Obtain MainWindow instance and block it for user input
            MainWindowBlocker.Block(this);

            this.FXChannelProfilePage = channelProfilePage;
            // Set the default selected index
            combobox_unit.SelectedIndex = 2;
            ComboBoxItem cbi = (ComboBoxItem)combobox_unit.SelectedItem;
            this.Unit = cbi.Content.ToString();
            mw.SelectedUnit = Unit;
            this.Owner = mw;

        }

        //drop down unit combobox
        private void combobox_unit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem unitItem = (ComboBoxItem)((ComboBox)sender).SelectedItem;
            if (unitItem == null) { return; }
            this.Unit = unitItem.Content.ToString();
            mw.SelectedUnit = Unit;
        }

        private void button_ok_Clicked(object sender, RoutedEventArgs e)
        {
            ChannelProfile channelProfile = new ChannelProfile();
            channelProfile.shapeNumber = 0;
            channelProfile.unit = Unit;
            mw.SelectedUnit = Unit;

            // The FX page takes priority when set; otherwise the WL page is assumed to be
            // non-null.
            if(this.FXChannelProfilePage != null)
            {
                // The new profile starts with shape number 0 and the selected unit before the page
                // is shown.
                this.FXChannelProfilePage.VM.InitializeChannelProfilePage(channelProfile, false);
                mw.frame_main.Content = FXChannelProfilePage;
            }
            else
            {
                this.ChannelProfilePage.InitializeChannelProfilePage(channelProfile);
                mw.frame_main.Content = ChannelProfilePage;
            }

            // The window is closed before the blur is cleared and focus is given back to the main
            // window.
            Close();

            mw.Effect = null;
            mw.Activate();

        }

        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
            mw.Effect = null;
            mw.Activate();
        }
    }
}
