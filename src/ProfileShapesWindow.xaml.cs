/*
 * Lets the user pick one of nine profile shapes, then opens the profile wizard on its geometry
 * page for that shape and closes itself. The ChannelProfilePage from the constructor is passed on
 * to that geometry page. The close button instead returns to the main window and clears its blur
 * Effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ProfileShapesWindow.xaml
    /// </summary>
    public partial class ProfileShapesWindow : Window
    {
        private MainWindow mw = (MainWindow)Application.Current.MainWindow;
        private ChannelProfilePage ChannelProfilePage;
        public ProfileShapesWindow(ChannelProfilePage channelProfilePage)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
            ChannelProfilePage = channelProfilePage;
            Owner = Application.Current.MainWindow;
        }
        /// <summary>
        /// The nine handlers differ only in the shape number, 1 to 9, that they pass to
        /// buttonClicked.
        /// </summary>
        private void button_shape1_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(1);
        }
        private void button_shape2_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(2);
        }
        private void button_shape3_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(3);
        }
        private void button_shape4_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(4);
        }
        private void button_shape5_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(5);
        }
        private void button_shape6_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(6);
        }
        private void button_shape7_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(7);
        }
        private void button_shape8_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(8);
        }
        private void button_shape9_Clicked(object sender, RoutedEventArgs e)
        {
            buttonClicked(9);
        }

        /// <summary>
        /// The wizard is shown non-modally and the main window activated before this window closes;
        /// unlike the close button, this path leaves the main window's Effect as it is.
        /// </summary>
        public void buttonClicked(int shapeNumber)
        {
            ProfileWizardWindow wizardWindow = new ProfileWizardWindow();
            // The geometry page gets the shape number, null, the new wizard window and the page
            // that opened this window, in that order.
            ProfileWizardGeometryPage profileWizardGeometryPage = new ProfileWizardGeometryPage(shapeNumber, null, wizardWindow, ChannelProfilePage);
            wizardWindow.frame_wizard.Content = profileWizardGeometryPage;
            wizardWindow.Show();
            mw.Activate();
            Close();

        }
        private void button_close_Clicked(object sender, RoutedEventArgs e)
        {
            mw.Activate();
            mw.Effect = null;
            Close();
            
        }
    }
}
