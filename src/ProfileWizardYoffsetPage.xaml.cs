/*
 * Collects the y offset, the step between the geometry parameters and the x offset in the profile
 * wizard. Like the x offset page, it draws the chosen shape with its parameters in the wizard's
 * frame and validates the text box on Next. It then stores the value on the shared ChannelProfile
 * and builds the x offset page. Back rebuilds the geometry page from the profile's shape number
 * and parameters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ProfileWizardYoffsetPage.xaml
    /// </summary>
    public partial class ProfileWizardYoffsetPage : Page
    {
        private ChannelProfile ChannelProfile;
        private ProfileWizardWindow ProfileWizardWindow;
        private ChannelProfilePage ChannelProfilePage;
        MainWindow mw = (MainWindow)Application.Current.MainWindow;
        private Canvas Canvas_shape;

        public ProfileWizardYoffsetPage()
        {
            InitializeComponent();
        }
        public ProfileWizardYoffsetPage(ChannelProfile channelProfile, ProfileWizardWindow wizardWindow, ChannelProfilePage channelProfilePage)
        {
            InitializeComponent();
            ChannelProfile = channelProfile;
            ProfileWizardWindow = wizardWindow;
            ChannelProfilePage = channelProfilePage;
            textblock_yOffset.Text = "y offset [" + channelProfile.unit + "]" ;
            InitPage(ChannelProfile.shapeNumber);
            ProfileWizardWindow.frame_wizard.Content = this;
            textbox_yOffset.Focus();
            // Returning from the x offset page prefills the stored value. A stored 0 is treated
            // like an unset value, so the box stays empty and Next reports it as not filled until
            // 0 is typed.
            if (ChannelProfile.yOffset != 0)
            {
                textbox_yOffset.Text = ChannelProfile.yOffset.ToString();
            }
        }
        private void InitPage(int shapeNumber)
        {/* Show the appropriate shape in the canvas. */
            ContentControl childCanvas = (ContentControl)canvas_shape.Children[0];
            string xamlFilePath = "canvas_shape" + shapeNumber.ToString() + (mw.IsWL ? "" : "FX");
            childCanvas.Content = Resources[xamlFilePath];
            Canvas_shape = Resources[xamlFilePath] as Canvas;

            ProfileWizardWindow.SetTextblockValues(Canvas_shape, ChannelProfile, mw.IsWL);
        }
        private void button_next_Clicked(object sender, RoutedEventArgs e)
        {/* Proceed button in the y offset tab. */
            CheckIfTableFilled(textbox_yOffset, out TableFilled check, out double yOffset);
            if (check == TableFilled.Filled)
            {
                ChannelProfile.yOffset = yOffset;
                // The constructor assigns itself to the wizard frame, so the new page needs no
                // further handling here.
                ProfileWizardXoffsetPage profileDesignXoffsetPage = new ProfileWizardXoffsetPage(ChannelProfile, ProfileWizardWindow, ChannelProfilePage);
            }
            else if (check == TableFilled.NotFilled)
            {
                // This gives the same feedback as the x offset page. The wizard is blurred under
                // the message box, then the main window stays blurred and the wizard is refocused.
                ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Please set the yOffset value before proceeding.");
                ProfileWizardWindow.Effect = null;
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                ProfileWizardWindow.Activate();
                
            }
            else if (check == TableFilled.WrongInput)
            {
                ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                ProfileWizardWindow.Effect = null;
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                ProfileWizardWindow.Activate();
            }
        }
        private void button_back_Clicked(object sender, RoutedEventArgs e) {
            // Rebuilds the geometry step from the profile's shape number and current parameter
            // array.
            ProfileWizardGeometryPage profileDesignGeometryPage = new ProfileWizardGeometryPage(ChannelProfile.shapeNumber, ChannelProfile.parameters, ProfileWizardWindow, ChannelProfilePage);
            ProfileWizardWindow.frame_wizard.Content = profileDesignGeometryPage;
        }
        /// <summary>
        /// Empty text means NotFilled with a value of 0. Otherwise IsFloat decides between Filled
        /// and WrongInput and supplies the parsed value.
        /// </summary>
        private static void CheckIfTableFilled(TextBox textbox, out TableFilled check, out double yOffset) {/* Checks if the table on xaml page is filled. */
            check = TableFilled.Filled;
            if (textbox.Text == "") {
                check = TableFilled.NotFilled;
                yOffset = 0;
            }
            else if (!RegexFloatMatch.IsFloat(textbox.Text, out yOffset)) {
                check = TableFilled.WrongInput;
            }
        }
        private enum TableFilled {
            Filled,
            NotFilled,
            WrongInput
        }

        private void EnterPressed(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Raising Click on the button runs the same handler immediately, inside the key
                // event.
                button_next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        /// <summary>
        /// Both handlers are empty and have no effect.
        /// </summary>
        private void textbox_shape_TextChanged(object sender, TextChangedEventArgs e) {
        }

        private void textbox_shape_MouseDown(object sender, RoutedEventArgs e) {
        }
    }
}
