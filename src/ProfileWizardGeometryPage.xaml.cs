/*
 * This is the geometry step of the channel profile wizard: it shows the input fields and drawing
 * for one shape, checks the typed values and, when they pass, starts the next step. The
 * constructor loads the shape's panel and canvas from page resources, then prefills the text
 * boxes. Clicking Next, or pressing Return, reads every box and the unit combo box, checks
 * completeness and number format, then runs the shape geometry check. On success a ChannelProfile
 * with shape number, parameters and unit goes to a new Y-offset page; on failure a message is
 * shown and the wizard stays open.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ProfileWizardGeometryPage.xaml
    /// </summary>
    public partial class ProfileWizardGeometryPage : Page
    {
        ProfileWizardWindow ProfileWizardWindow { get; set; }
        ChannelProfilePage ChannelProfilePage { get; set; }
        int ShapeNumber { get; set; }
        /// <summary>
        /// Holds the resource panel that is actually displayed, so every later read of text boxes
        /// goes through it rather than through the XAML host panel.
        /// </summary>
        private WrapPanel Wrappanel_shape { get; set; }
        private Canvas Canvas_shape { get; set; }
        /// <summary>
        /// IsWL on the main window chooses between the WL and FX variants of the shape resources
        /// and of the geometry check.
        /// </summary>
        private MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
        public ProfileWizardGeometryPage()
        {
            this.InitializeComponent();
        }
        public ProfileWizardGeometryPage(int shapeNumber, double[] parameters, ProfileWizardWindow wizardWindow, ChannelProfilePage channelProfilePage)
        {
            this.InitializeComponent();
            this.InitPage(shapeNumber);
            this.ShapeNumber = shapeNumber;
            this.ProfileWizardWindow = wizardWindow;
            this.ChannelProfilePage = channelProfilePage;

            // Each field is a StackPanel whose second child is the TextBox; the first field gets
            // focus.
            var tb = (TextBox)((StackPanel)(Wrappanel_shape.Children[0])).Children[1];
            tb.Focus();
            // Copy parameters if exists
            if (parameters != null)
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Values fill the boxes in the same order CheckIfTableFilled later reads them
                    // back.
                    TextBox textBox = (TextBox)((StackPanel)(Wrappanel_shape.Children[i])).Children[1];
                    textBox.Text = parameters[i].ToString();
                }
        }
        private void InitPage(int shapeNumber)
        {
            ContentControl ccWrappanel = (ContentControl)wrappanel_shape.Children[0];
            ContentControl ccCanvas = (ContentControl)canvas_shape.Children[0];
            // For shape 2 in FX mode the keys become "wrappanel_shape2FX" and "canvas_shape2FX";
            // in WL mode there is no suffix.
            string unit = mw.IsWL ? "" : "FX";
            string resourceNameWrappanel = "wrappanel_shape" + shapeNumber.ToString() + unit;
            string resourceNameCanvas = "canvas_shape" + shapeNumber.ToString() + unit;
            ccWrappanel.Content = this.Resources[resourceNameWrappanel];
            ccCanvas.Content = this.Resources[resourceNameCanvas];
            // The same resource object is shown in the content control and kept here, so reads see
            // the boxes the user edits.
            this.Wrappanel_shape = this.Resources[resourceNameWrappanel] as WrapPanel;
            this.Canvas_shape = this.Resources[resourceNameCanvas] as Canvas;
        }
        private void button_next_Clicked(object sender, RoutedEventArgs e)
        {
            CheckIfTableFilled(Wrappanel_shape, out TableFilled check, out double[] parameters, out string unit);
            // The geometry check only runs on a complete, well-formed table; otherwise the empty
            // string lets the branches below report the table problem.
            string paramsCheck = check == TableFilled.Filled ? CheckParameters(parameters) : "";
            if (paramsCheck.Length > 0)   // Geometry check failed
            {
                // The wizard is blurred while the message shows and cleared after it. The main
                // window blur is then set again, because that blur marks the wizard as open and is
                // removed only on cancel.
                this.ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", paramsCheck);
                this.ProfileWizardWindow.Effect = null;
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                this.ProfileWizardWindow.Activate();
                return;
            }
            else if (check == TableFilled.Filled)  // All good
            {
                ChannelProfile profile = new ChannelProfile();
                profile.shapeNumber = ShapeNumber;
                profile.parameters = parameters;
                profile.unit = unit;
                mw.SelectedUnit = unit;
                // The page reference is discarded, so whatever the next step does has to happen in
                // its constructor.
                _ = new ProfileWizardYoffsetPage(profile, this.ProfileWizardWindow, this.ChannelProfilePage);
            }
            else if (check == TableFilled.NotFilled)  // All table components is not filled
            {
                this.ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Please fill the whole table before proceeding.");
                this.ProfileWizardWindow.Effect = null;
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                this.ProfileWizardWindow.Activate();
                return;
            }
            else if (check == TableFilled.WrongFormat)  // Wrong format (e.g. letters in box)
            {
                this.ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                this.ProfileWizardWindow.Effect = null;
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                this.ProfileWizardWindow.Activate();
                return;
            }
            else // Unit not seleced
            {
                this.ProfileWizardWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "Please select the unit before proceeding.");
                this.ProfileWizardWindow.Effect = null;
                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                this.ProfileWizardWindow.Activate();
                return;
            }
        }
        private string CheckParameters(double[] parameters)
        {
            double[] paramsCheckGeometry = parameters;

            // FX shapes above 3: move the second parameter to the end
            if (!mw.IsWL && ShapeNumber > 3)
            {
                // Only the array given to the check is reordered; for [a,b,c,d] this gives
                // [a,c,d,b]. profile.parameters keeps the typed order.
                paramsCheckGeometry = parameters.Take(1).Concat(parameters.Skip(2)).Concat(parameters.Skip(1).Take(1)).ToArray();
            }
            // A non-empty return is the error message shown to the user.
            return Fem.FemGeometry.CheckParameters(ShapeNumber, paramsCheckGeometry, mw.IsWL ? "WL" : "FX");
        }
        private static void CheckIfTableFilled(WrapPanel wrappanel, out TableFilled check, out double[] parameters, out string unit)
        {
            check = TableFilled.Filled;
            int n = wrappanel.Children.Count;
            // Every child except the last is a field, and the last one holds the unit selector.
            // With 4 children there are 3 parameters.
            parameters = new double[n - 1];

            // Path: last child StackPanel, its first ContentControl, that content StackPanel, its
            // second child ComboBox, then the selected item.
            ComboBoxItem cbi = (ComboBoxItem)((ComboBox)
                    ((StackPanel)((ContentControl)((StackPanel)wrappanel.Children[n - 1]).Children[0]).Content).Children[1]).SelectedItem;
            if (cbi == null)
            {
                check = TableFilled.UnitNotSelected;
                unit = "";
            }
            else
            {
                unit = cbi.Content.ToString();
            }

            // Every box is visited, and each problem overwrites check, so the last problem found
            // wins. An empty box therefore hides a missing unit, and a bad value after an empty
            // box reports WrongFormat. Boxes that fail keep 0 in parameters.
            for (int i = 0; i < n - 1; i++)
            {
                TextBox textBox = (TextBox)((StackPanel)(wrappanel.Children[i])).Children[1];

                if (textBox.Text == "")
                {
                    check = TableFilled.NotFilled;
                    continue;
                }
                else
                {
                    bool isFloat = RegexFloatMatch.IsFloat(textBox.Text, out double parsedFloat);
                    if (!isFloat)
                    {
                        check = TableFilled.WrongFormat;
                        continue;
                    }
                    parameters[i] = parsedFloat;
                }
            }
        }
        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            // Closing the wizard also removes the main window blur and gives focus back to it.
            this.ProfileWizardWindow.Close();
            mw.Effect = null;
            mw.Activate();
        }
        private void EnterPressed(object sender, KeyEventArgs e)
        {
            // Return goes through the same Next handler, so it gets the same validation.
            if (e.Key == Key.Return)
            {
                button_next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        private void textbox_shape_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
        private void textbox_shape_MouseDown(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Result of CheckIfTableFilled. UnitNotSelected is reported only when no text box problem
        /// replaced it.
        /// </summary>
        enum TableFilled
        {
            Filled,
            NotFilled,
            WrongFormat,
            UnitNotSelected
        }
    }
}
