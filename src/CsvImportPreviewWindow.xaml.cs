using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;//

namespace ChannelProfileConfig
{
    /// <summary>
    /// Window for preview of uploaded csv coordinates from user file.
    /// </summary>
    public partial class CsvImportPreviewWindow : Window
    {
        /// <summary>
        /// Set by no code shown here; the import handler only converts, fills tables and closes.
        /// </summary>
        public bool buttonImportClicked = false;
        public bool buttonClicked = false;
        private double[] First;
        private double[] Second;
        private string Unit;
        private string ComboboxUnit;
        public buttonState Button = buttonState.waitingForClick;
        /// <summary>
        /// Button stays waitingForClick in the code shown, since neither click handler assigns it.
        /// </summary>
        public enum buttonState
        {
            waitingForClick,
            importClicked,
            cancelClicked
        }
        ChannelProfilePage ChannelProfilePage = new ChannelProfilePage();
        MainWindow mw = (MainWindow)Application.Current.MainWindow; // Reference to main window.
        public CsvImportPreviewWindow()
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
        }

        /// <summary>
        /// Overloaded method for CsvImportPreviewWindow.
        /// </summary>
        /// <param name="first"> First coordinate array. </param>
        /// <param name="second"> Second coordinate array. </param>
        /// <param name="unit"> Unit of coordinate arrays. </param>
        /// <param name="profilePage"> ChannelProfilePage object. </param>
        public CsvImportPreviewWindow(double[] first, double[] second, string unit, ChannelProfilePage profilePage)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
            // Centering of pop-up window after end of loading.
            Owner = Application.Current.MainWindow;

            // Init.
            First = first;
            Second = second;
            Unit = unit;
            this.ChannelProfilePage = profilePage;

            // Index 0 is selected first so ComboboxUnit is non-null before any click; the later
            // switch to index 2 overwrites it through SelectionChanged.
            combobox_unit.SelectedIndex = 0;
            ComboBoxItem selectedItem = (ComboBoxItem)combobox_unit.SelectedItem;
            ComboboxUnit = selectedItem.Content.ToString();

            // Display first and last points in textblocks.
            if (First.Length != 0)
            {
                // Assumes Second is at least as long as First.
                textblock_xFirst.Text = First[0].ToString("F6");
                textblock_yFirst.Text = Second[0].ToString("F6");
                if (First.Length > 1)
                {
                    textblock_xSecond.Text = First[1].ToString("F6");
                    textblock_ySecond.Text = Second[1].ToString("F6");
                }
                textblock_xLast.Text = First[First.Length - 1].ToString("F6");
                textblock_yLast.Text = Second[Second.Length - 1].ToString("F6");
            }

            // Setting ui combobox unit default index.
            combobox_unit.SelectedIndex = 2;
        }

        public buttonState waitForButtonClick()
        {
            return Button;
        }

        private void button_import_Clicked(object sender, RoutedEventArgs e)
        {
            // Compares the file unit with the chosen unit by string, so a unit text that differs
            // from the combobox labels always triggers a conversion.
            if (Unit != ComboboxUnit) // Combobox index changed from default (e.g. mm to cm) => need to covert the coordinates.
            {
                // The ratio maps from the file unit chosen in the combobox to the page unit.
                double ratio = mw.GetUnitRatio(ComboboxUnit, Unit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
                for (int i = 0; i < First.Length; i++)
                {
                    // Scales the caller's arrays in place, so the passed-in arrays are changed
                    // after import.
                    First[i] = ratio * First[i];
                    Second[i] = ratio * Second[i];
                }
            }

            ChannelProfilePage.EmptyTable(ChannelProfilePage.stackpanel_coordinates);
            ChannelProfilePage.EmptyTable(ChannelProfilePage.stackpanel_kFactor);

            // Remove old profile and K-factor curves in the canvas.
            for (int i = 0; i < ChannelProfilePage.canvas_kFactor.Children.Count; i++)
            {
                var item = ChannelProfilePage.canvas_kFactor.Children[i];
                // Exact type match, so subclasses of Ellipse or Path are left alone.
                if (item.GetType() == typeof(Ellipse))
                {
                    ((Ellipse)item).Visibility = Visibility.Hidden;
                }
                else if(item.GetType() == typeof(Path))
                {
                    Path path = (Path)item;
                    // Reference comparison with the shared frozen Brushes.Green; a separately
                    // created green brush does not match and its curve stays.
                    if (path.Fill == Brushes.Green || path.Stroke == Brushes.Green)
                    {
                        path.Data = null;
                    }
                }
            }

            // Shift is applied after unit conversion, so the offset is in the chosen unit; only x
            // is shifted, y may stay negative.
            if (First.Length != 0) // Some coordinates selected for CAD generation.
            {
                // Get minimum x-value.
                double min = First.Min();
                
                if (min < 0)
                {
                    // Example: x = {-2, 0, 3} becomes {0, 2, 5}.
                    for (int i = 0; i < First.Length; i++) // Shift to avoid negative points.
                    {
                        First[i] -= min;
                    }
                }
            }
            var coordinateTuple = (First, Second);
            ChannelProfilePage.CreateAndFillTables(coordinateTuple, ChannelProfilePage.stackpanel_coordinates);
            // Close comes before Activate so focus returns to the main window rather than this
            // dialog.
            this.Close();
            // Getting main page back in focus.
            mw.Activate();
            mw.Effect = null;
        }

        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            // Close the window and return to main page.
            this.Close();
            // Clears the main window effect; Cancel leaves the point arrays and tables unchanged.
            mw.Effect = null;
        }

        /// <summary>
        /// Handles combobox selected item change, displayed units for coordinates are changed per selected item.
        /// </summary>
        private void combobox_unit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Get selected item => set unit for tables.
            ComboBoxItem selectedItem = (ComboBoxItem)((ComboBox)sender).SelectedItem;
            if (selectedItem == null)
                return;
            ComboboxUnit = selectedItem.Content.ToString();

            // Change xy-header units.
            textblock_x.Text = "x [" + ComboboxUnit + "]";
            textblock_y.Text = "y [" + ComboboxUnit + "]";
        }
    }
}
