/*
 * Collects the x offset as the last step of the profile wizard and finishes it. The page draws the
 * chosen shape with its current parameters inside the wizard's frame. Next validates the box,
 * stores the value on the shared ChannelProfile, closes the wizard and hands the profile to a page
 * in the main window's frame. The main window's IsWL flag picks both the shape resource and that
 * page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ProfileWizardXoffsetPage.xaml
    /// </summary>
    public partial class ProfileWizardXoffsetPage : Page
    {
        /// <summary>
        /// This is the same object the other wizard pages receive, so values entered on earlier
        /// pages travel with it.
        /// </summary>
        private ChannelProfile ChannelProfile;
        private ProfileWizardWindow ProfileWizardWindow;
        private ChannelProfilePage ChannelProfilePage;
        MainWindow mw = (MainWindow)Application.Current.MainWindow;
        private Canvas Canvas_shape;

        public ProfileWizardXoffsetPage()
        {
            InitializeComponent();
        }
        public ProfileWizardXoffsetPage(ChannelProfile channelProfile, ProfileWizardWindow wizardWindow, ChannelProfilePage channelProfilePage)
        {
            InitializeComponent();
            ChannelProfile = channelProfile;
            ChannelProfilePage = channelProfilePage;
            ProfileWizardWindow = wizardWindow;
            textblock_xOffset.Text = "x offset [" + channelProfile.unit + "]" ;
            textbox_xOffset.Focus();
            InitPage(channelProfile.shapeNumber);
            // The page shows itself, so callers only need to construct it.
            ProfileWizardWindow.frame_wizard.Content = this;
        }
        private void InitPage(int shapeNumber)
        {/* Show the appropriate shape in the canvas. */
            ContentControl childCanvas = (ContentControl)canvas_shape.Children[0];
            // The resource key is built from shape and mode. For example, shape 2 outside WL mode
            // gives "canvas_shape2FX". SetTextblockValues applies the same suffix rule to find the
            // text blocks.
            string xamlFilePath = "canvas_shape" + shapeNumber.ToString() + (mw.IsWL ? "" : "FX");
            childCanvas.Content = Resources[xamlFilePath];
            Canvas_shape = Resources[xamlFilePath] as Canvas;

            ProfileWizardWindow.SetTextblockValues(Canvas_shape, ChannelProfile, mw.IsWL);
        }
        private void button_next_Clicked(object sender, RoutedEventArgs e)
        {/* Proceed button in the x offset tab. */
            CheckIfTableFilled(textbox_xOffset, out TableFilled check, out double xOffset);
            /* Update the value in the ChannelProfile object, close the window, and show the completed profile. */
            if (check == TableFilled.Filled) {
                ChannelProfile.xOffset = xOffset;
                // Closing the wizard can lift the main-window input block that MainWindowBlocker
                // set up for it, before the message box and the new page appear.
                ProfileWizardWindow.Close();
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Channel geometry succesfully defined.");
                mw.WizardGeometryDefined = true;
                mw.Activate();
                if (mw.IsWL) {
                    // In WL mode the page handed to the wizard is filled and shown; otherwise a fresh
                    // FX page replaces the main frame content.
                    ChannelProfilePage.InitializeChannelProfilePage(ChannelProfile, isLoaded: false);
                    mw.frame_main.Content = ChannelProfilePage;
                }
                else {
                    // Outside WL mode, shapes above 3 have their second parameter moved to the end
                    // before the FX page reads them.
                    if (ChannelProfile.shapeNumber > 3) {
                        ChannelProfile.parameters = MoveSecondToLast(ChannelProfile.parameters);
                    }
                    FX_ChannelProfilePage page = new FX_ChannelProfilePage();
                    page.VM.InitializeChannelProfilePage(ChannelProfile, loadedFromDevice: false);
                    mw.frame_main.Content = page;
                }
            }
            else if (check == TableFilled.NotFilled)
            {
                // The wizard is blurred only while the message box is up. The main window is then
                // left blurred behind the still-open wizard, and the wizard is brought back to
                // front.
                ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Please set the xOffset value before proceeding.");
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
        /// <summary>
        /// Returns a new array with the second element moved to the end and the rest shifted left.
        /// For example, [1, 2, 3, 4] becomes [1, 3, 4, 2]. The input array itself is not modified.
        /// </summary>
        private double[] MoveSecondToLast(double[] input)
        {

            if (input == null)
                throw new ArgumentNullException(nameof(input));

            // If the array has fewer than 2 elements, just return a copy.
            if (input.Length < 2)
                return input.ToArray();

            // Create the result array.
            var result = new double[input.Length];

            // First element stays the same.
            result[0] = input[0];

            // Copy everything except the first and second elements to the result, shifted left by one.
            Array.Copy(input, 2, result, 1, input.Length - 2);

            // Place the second element at the end.
            result[result.Length - 1] = input[1];

            return result;
        }
        private void button_back_Clicked(object sender, RoutedEventArgs e) {
            // The y offset page constructor puts itself into the wizard frame and prefills its box
            // from the profile's stored yOffset.
            ProfileWizardYoffsetPage profileDesignXoffsetPage = new ProfileWizardYoffsetPage(ChannelProfile, ProfileWizardWindow, ChannelProfilePage);
            ProfileWizardWindow.frame_wizard.Content = profileDesignXoffsetPage;
        }
        /// <summary>
        /// Empty text gives NotFilled. Text failing the float pattern gives WrongInput, so
        /// whitespace-only text counts as wrong input. Anything else gives Filled. The out value,
        /// despite its name, carries the x offset here and is 0 unless Filled.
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
                e.Handled = true;

                // The click is deferred through the dispatcher so it runs after this key event is
                // handled, since it may close the window that raised the event.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    button_next_Clicked(button_next, new RoutedEventArgs(Button.ClickEvent));
                }));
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
