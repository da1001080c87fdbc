using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ProfileWizardWindow.xaml
    /// </summary>
    public partial class ProfileWizardWindow : Window
    {
        public ProfileWizardWindow() {
            InitializeComponent();
            /* Clicks on the main window are blocked while this window is open. */
            MainWindowBlocker.Block(this);
            // Block already sets the main window as owner when there is none, so this assignment
            // repeats it after registration.
            Owner = Application.Current.MainWindow;
        }
        public void SetTextblockValues(Canvas canvas, ChannelProfile channelProfile, bool isWL) {/* Set the textblocks inside the geometry figure to their corresponding value. */
            /* Create a dictionary with the keys that correspond to the text blocks and values
             * that correspond to the indexes of the geometry parameter array. */
            Dictionary<string, int> shapeTextblocks = new Dictionary<string, int>();
            // The "FX" suffix selects the second set of text block names when isWL is false;
            // parameter i fills the block named with t(i+1), so for shape 2 in FX mode parameter 0
            // goes to "textblock_t1_shape2FX".
            string familySuffix = isWL ? "" : "FX";
            for (int i = 0; i < channelProfile.parameters.Length; i++) {
                string textblockName = "textblock_t" + (i+1).ToString() + "_shape" + channelProfile.shapeNumber.ToString() + familySuffix;
                int textblockValue = i;
                shapeTextblocks.Add(textblockName, textblockValue);
            }
            // Only direct TextBlock children of the canvas's first child are searched, and names
            // with no matching parameter are left unchanged.
            foreach (var child in ((Canvas)canvas.Children[0]).Children) {
                if ((child.GetType()) == typeof(TextBlock)) {
                    TextBlock txt = (TextBlock)child;
                    foreach (KeyValuePair<string, int> kvp in shapeTextblocks) {
                        if (kvp.Key == txt.Name) {
                            txt.Text = channelProfile.parameters[kvp.Value].ToString();
                        }
                    }
                }
            }
        }
    }
}
