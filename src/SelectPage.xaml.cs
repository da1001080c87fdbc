/*
 * Starts a channel profile for the device type held in MainWindow.IsWL by one of three routes: the
 * shape wizard, manual unit selection, or loading a saved configuration. The back button returns
 * to device selection. WizardGeometryDefined is reset on construction and after each wizard click,
 * so the wizard window opens only when the flag is false at click time. Manual entry hands a new
 * page of the matching type to SelectUnitWindow, which puts it in the main frame on OK.
 */
using System.Windows.Automation.Peers;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Dynamic;
using System.Xml.Serialization;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;


namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for SelectPage.xaml
    /// </summary>
    public partial class SelectPage : Page
    {

        MainWindow mw = (MainWindow)Application.Current.MainWindow;
        

        public SelectPage()
        {
            InitializeComponent();

            // Change the device image accordingly (based on model)
            control_device.Template = (ControlTemplate)FindResource(mw.IsWL ? "Device3" : "Device10");

            mw.WizardGeometryDefined = false;
        }
        

        // BUTTON EVENTS
        private void button_back_Clicked(object sender, RoutedEventArgs e)
        {
            // Load the previous page
            SelectDevicePage previousPage = new SelectDevicePage();
            mw.frame_main.Content = previousPage;
        }
        private void button_wizard_Clicked(object sender, RoutedEventArgs e)
        {
            if (!mw.WizardGeometryDefined)
            {
                // The wizard always receives a ChannelProfilePage, whatever IsWL holds.
                ProfileShapesWindow profileShapesWindow = new ProfileShapesWindow(new ChannelProfilePage());

                // The blur is set before the window shows; the opened windows clear it when they
                // close.
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                profileShapesWindow.Show();
            }
            mw.WizardGeometryDefined = false;
        }
        private void button_manual_Clicked(object sender, RoutedEventArgs e)
        {
            // Opens the unit selection for a new profile page
            SelectUnitWindow selectUnitWindow;

            if (mw.IsWL)
                selectUnitWindow = new SelectUnitWindow(new ChannelProfilePage());
            else
                selectUnitWindow = new SelectUnitWindow(new FX_ChannelProfilePage());

            mw.Effect = new BlurEffect();
            selectUnitWindow.Show();
        }
        private void button_load_Clicked(object sender, RoutedEventArgs e)
        {

            // An empty ChannelProfile is passed as the template that loading fills.
            ChannelProfile templateChannelProfile = new ChannelProfile();

            if (mw.IsWL)
            {
                ChannelProfilePage create_page = new ChannelProfilePage();
                ConfigurationToOrFromXml.LoadConfig(create_page, templateChannelProfile); // Load the config from XML file
            }
            else
            {
                FX_ChannelProfilePage create_page = new FX_ChannelProfilePage();
                ConfigurationToOrFromXml.LoadConfigFX(create_page, templateChannelProfile); // Load the config from XML file
            }

        }
    }
}
