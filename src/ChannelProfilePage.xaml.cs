/*
 * Edits one channel profile in memory and keeps it in step with the page's controls. The page
 * mirrors the profile in two StackPanel tables, coordinate pairs and level/k-factor pairs, plus
 * offset boxes and shape parameter fields. A visible Set button marks an uncommitted edit.
 * Committing a row calls SyncTable, which rewrites the profile's arrays from the committed rows,
 * and then DrawProfile redraws the plot. Saving and k-factor estimation refuse to run while any
 * Set button is visible. InitializeChannelProfilePage must run first, because several guards, and
 * DrawProfile itself, do nothing while ChannelProfile is null.
 */
using ChannelProfileConfig.Fem;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ChannelProfilePage.xaml, the WL family's profile editor. Both tables
    /// are StackPanels: a header, one row per value pair, then three buttons. A row is a StackPanel
    /// of two TextBoxes, a Set button and a Delete button; it counts as committed while its Set
    /// button is hidden.
    /// </summary>
    public partial class ChannelProfilePage : Page
    {
        // Creating a MainWindow object to have the MainWindow accessible.
        MainWindow mw = (MainWindow)Application.Current.MainWindow;

        /// <summary>
        /// The profile being edited. Only InitializeChannelProfilePage replaces it, while SyncTable
        /// and the Set handlers overwrite its arrays and fields in place.
        /// </summary>
        public ChannelProfile ChannelProfile { get; private set; }
        public string loadedConfigFileName;
        /// <summary>Plot range in data units, written by DrawChannelProfile.</summary>
        public double xLow, xHigh, yLow, yHigh;
        /// <summary>Children of a table that are not rows: the header and three buttons.</summary>
        public int FixedTableFieldsNum = 4;

        /// <summary>Kept in the profile, because SaveConfig writes profile.roughness.</summary>
        public ManningRoughness Roughness
        {
            // Reads as null while no profile is loaded.
            get { return ChannelProfile?.roughness; }
            // A value assigned before a profile is loaded is dropped.
            set { if (ChannelProfile != null) ChannelProfile.roughness = value; }
        }

        /// <summary>
        /// The profile's own unit wins; the main window's selected unit is used when there is no
        /// profile or its unit is null.
        /// </summary>
        private string Unit => ChannelProfile?.unit ?? mw.SelectedUnit;

        public ChannelProfilePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the profile: the coordinate table (shape 0) or the shape's parameter fields, both
        /// tables, and the drawing. Loaders have already written and committed the offsets; the
        /// wizard has not, so they are written here unless the profile was loaded.
        /// </summary>
        public void InitializeChannelProfilePage(ChannelProfile channelProfile, bool isLoaded = false)
        {
            // Stored first so the SyncTable calls below write into this profile. The four arrays
            // are read into locals before FillTable, because FillTable's EmptyTable syncs the
            // emptied table and replaces the profile's arrays with empty ones.
            ChannelProfile = channelProfile;
            (double[] x, double[] y) = (channelProfile.xCoordinates, channelProfile.yCoordinates);
            (double[] levels, double[] kFactors) = (channelProfile.levels, channelProfile.kFactors);

            textblock_xOffsetUnit.Text = Unit;
            textblock_yOffsetUnit.Text = Unit;
            textblock_xHeader.Text = "x [" + Unit + "]";
            textblock_yHeader.Text = "y [" + Unit + "]";
            textblock_levelHeader.Text = "Level [" + Unit + "]";

            // Shape 0 is a free outline edited in the coordinate table, so the shape parameter
            // panel and its Set button are not shown.
            if (channelProfile.shapeNumber == 0)
            {
                contentcontrol_shape.Content = wrappanel_noShape;
                stackpanel_coordinates.Visibility = Visibility.Visible;
                button_setShape.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The panel is looked up by shape number, e.g. shape 2 reads resource
                // "wrappanel_shape2". Every child but the last is a StackPanel whose second child
                // is the value TextBox.
                WrapPanel shapePanel = (WrapPanel)Resources["wrappanel_shape" + channelProfile.shapeNumber.ToString()];
                contentcontrol_shape.Content = shapePanel;
                // The last field holds the wizard's unit selector, which this page does not use.
                shapePanel.Children[shapePanel.Children.Count - 1].Visibility = Visibility.Collapsed;
                // Fills only as many fields as both the panel and the array provide. For example,
                // a panel of three fields plus the selector and a two-element parameter array
                // fills fields 0 and 1 and leaves field 2 untouched.
                for (int i = 0; i < shapePanel.Children.Count - 1 && i < channelProfile.parameters.Length; i++)
                    ((TextBox)((StackPanel)shapePanel.Children[i]).Children[1]).Text = mw.formatLevelStringForChannelProfile(channelProfile.parameters[i]);
                stackpanel_coordinates.Visibility = Visibility.Collapsed;
                // Hidden, not Collapsed, so the button keeps its place in the layout.
                // AnySetButtonVisible treats Hidden as committed.
                button_setShape.Visibility = Visibility.Hidden;
            }

            // A wizard profile with a template shape arrives with offsets only in the profile, so
            // they are written into the boxes and committed through SetOffset. This gives them the
            // formatted text, the bold weight and the plot labels.
            if (!isLoaded && channelProfile.shapeNumber != 0)
            {
                textbox_xOffset.Text = channelProfile.xOffset.ToString();
                textbox_yOffset.Text = channelProfile.yOffset.ToString();
                SetOffset(textbox_xOffset, button_setXOffset, textblock_xOffset, value => channelProfile.xOffset = value);
                SetOffset(textbox_yOffset, button_setYOffset, textblock_distance, value => channelProfile.yOffset = value);
            }

            // Null arrays become empty so that Zip and the k-factor ordering have something to
            // iterate.
            FillTable((x ?? new double[0], y ?? new double[0]), stackpanel_coordinates);
            FillTable((levels ?? new double[0], kFactors ?? new double[0]), stackpanel_kFactor);
            DrawProfile();
        }

        /// <summary>
        /// Replaces the rows of a table with committed rows for the given pairs. k-factor rows are
        /// sorted by descending level.
        /// </summary>
        public void CreateAndFillTables((double[] first, double[] second) values, StackPanel table)
        {
            // Public entry for callers outside the page; unlike FillTable it redraws afterwards.
            FillTable(values, table);
            DrawProfile();
        }

        private void FillTable((double[] first, double[] second) values, StackPanel table)
        {
            // Zip stops at the shorter array, so 3 x values with 2 y values give 2 rows.
            EmptyTable(table);
            var pairs = values.first.Zip(values.second, (first, second) => (first, second));
            bool isKFactorTable = table == stackpanel_kFactor;
            if (isKFactorTable)
                pairs = pairs.OrderByDescending(pair => pair.first);
            foreach (var (first, second) in pairs)
            {
                // The k-factor column is a plain number, not a length, so it uses ToString instead
                // of the unit-dependent level format.
                StackPanel row = AddRow(table, mw.formatLevelStringForChannelProfile(first),
                    isKFactorTable ? second.ToString() : mw.formatLevelStringForChannelProfile(second));
                // Hiding Set marks the row committed, which the SyncTable call below needs in
                // order to copy it into the profile.
                row.Children[2].Visibility = Visibility.Hidden;
            }
            SyncTable(table);
        }

        /// <summary>
        /// Removes every row, keeping the header and the buttons, and clears the matching arrays.
        /// </summary>
        public void EmptyTable(StackPanel table)
        {
            // Index 0 is the header and the last three children are the buttons. For example, a
            // header, 5 rows and 3 buttons make 9 children, and RemoveRange(1, 9 - 4) removes the
            // 5 rows.
            table.Children.RemoveRange(1, table.Children.Count - FixedTableFieldsNum);
            // With no rows left, the sync sets both of this table's arrays in the profile to empty
            // arrays.
            SyncTable(table);
        }

        /// <summary>
        /// Shifts every point, every k-factor level and the sensor's y offset by the value, given
        /// in unit. An empty value means the profile is already offset to zero.
        /// </summary>
        public void OffsetProfile(string unit, string value)
        {
            // With no coordinate rows nothing is shifted: the k-factor rows and the sensor stay as
            // they are.
            if (stackpanel_coordinates.Children.Count <= FixedTableFieldsNum)
                return;

            double shift = 0;
            // An empty value leaves the shift at 0. The rows are still rewritten, reformatted and
            // marked committed, and the y offset is re-committed.
            if (value != "")
            {
                RegexFloatMatch.IsFloat(value, out shift);
                // The shift is converted from the unit it was given in to the profile's unit
                // before it is added.
                shift *= mw.GetUnitRatio(unit, Unit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
            }

            // Coordinates shift in column 1 (y) and k-factor rows in column 0 (level). With a
            // shift of 0.5, point (1, 2) becomes (1, 2.5) and level 3 becomes 3.5.
            foreach (StackPanel row in Rows(stackpanel_coordinates))
                ShiftRowValue(row, 1, shift);
            foreach (StackPanel row in Rows(stackpanel_kFactor))
                ShiftRowValue(row, 0, shift);
            // Every row was just marked committed, so these syncs copy all parsable rows,
            // including rows that were pending before the shift.
            SyncTable(stackpanel_coordinates);
            SyncTable(stackpanel_kFactor);

            // The sensor moves with the profile; Set commits the new value and redraws.
            textbox_yOffset.Text = (ChannelProfile.yOffset + shift).ToString();
            button_setYOffset_Clicked(this, null);
        }

        /// <summary>
        /// The corners of shapes 1 and 2 in data units: top left, bottom left, bottom right, top
        /// right.
        /// </summary>
        public PointCollection GetShape12pointCollection(ChannelProfile channelProfile)
        {
            // Only the family, shape and parameters are filled; the other FemProfile members keep
            // their defaults. Each outline point becomes one WPF Point.
            FemProfile shape = new FemProfile { Family = "WL", Shape = channelProfile.shapeNumber, Parameters = channelProfile.parameters };
            return new PointCollection(FemGeometry.Outline(shape).Select(p => new Point(p.X, p.Y)));
        }

        private StackPanel[] Rows(StackPanel table)
        {
            // For example, 9 children (header, 5 rows, 3 buttons) yield the 5 rows. The cast
            // assumes every child between the header and the buttons is a row StackPanel.
            return table.Children.OfType<UIElement>().Skip(1).Take(table.Children.Count - FixedTableFieldsNum).Cast<StackPanel>().ToArray();
        }

        private void ShiftRowValue(StackPanel row, int column, double shift)
        {
            // Text that does not parse is left as it is, but the row is still marked committed
            // below.
            TextBox textBox = (TextBox)row.Children[column];
            if (RegexFloatMatch.IsFloat(textBox.Text, out double value))
                textBox.Text = mw.formatLevelStringForChannelProfile(value + shift);
            // Hidden after the text is written, because writing it raises textbox_row_TextChanged,
            // which shows the Set button again.
            row.Children[2].Visibility = Visibility.Hidden;
        }

        /// <summary>Adds a row with a visible Set button before the table's buttons.</summary>
        private StackPanel AddRow(StackPanel table, string first, string second)
        {
            // The order of the children matters: 0 and 1 are the value boxes, 2 is Set and 3 is
            // Delete. Other methods index them by position.
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            foreach (string text in new[] { first, second })
            {
                // The text is set in the initializer, before the handler is attached, so filling a
                // row does not raise textbox_row_TextChanged.
                TextBox textBox = new TextBox { Text = text, Width = 80, Margin = new Thickness(0, 0, 4, 0) };
                textBox.TextChanged += textbox_row_TextChanged;
                row.Children.Add(textBox);
            }
            Button setButton = new Button { Content = "Set", Width = 50 };
            setButton.Click += button_setRow_Clicked;
            row.Children.Add(setButton);
            Button deleteButton = new Button { Content = "Delete", Width = 50, Margin = new Thickness(4, 0, 0, 0) };
            deleteButton.Click += button_deleteRow_Clicked;
            row.Children.Add(deleteButton);
            // Inserting at Count minus 3 places the row just before the three buttons. For
            // example, with a header, 2 rows and 3 buttons (6 children), the row goes in at index
            // 3.
            table.Children.Insert(table.Children.Count - (FixedTableFieldsNum - 1), row);
            return row;
        }

        /// <summary>Copies the committed rows of a table into the profile.</summary>
        private void SyncTable(StackPanel table)
        {
            // EmptyTable can run before a profile is set, so there may be nothing to write into.
            if (ChannelProfile == null)
                return;
            // Only rows whose Set button is not Visible are copied, in their on-screen order;
            // pending edits stay out of the profile.
            StackPanel[] rows = Rows(table).Where(row => row.Children[2].Visibility != Visibility.Visible).ToArray();
            double[] first = new double[rows.Length], second = new double[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                RegexFloatMatch.IsFloat(((TextBox)rows[i].Children[0]).Text, out first[i]);
                RegexFloatMatch.IsFloat(((TextBox)rows[i].Children[1]).Text, out second[i]);
            }
            // The table instance decides which pair of profile arrays is replaced; any table other
            // than the k-factor table is treated as the coordinate table.
            if (table == stackpanel_kFactor)
                (ChannelProfile.levels, ChannelProfile.kFactors) = (first, second);
            else
                (ChannelProfile.xCoordinates, ChannelProfile.yCoordinates) = (first, second);
        }

        /// <summary>
        /// Draws the profile, the sensor and the k-factor curve; the drawing also sets the plot
        /// range xLow..yHigh that the k-factor windows read.
        /// </summary>
        private DrawChannelProfile DrawProfile()
        {
            // With no profile nothing is drawn and null is returned.
            if (ChannelProfile == null)
                return null;
            DrawChannelProfile draw = new DrawChannelProfile(this);
            double[] p = ChannelProfile.parameters;
            switch (ChannelProfile.shapeNumber)
            {
                case 0:
                    // The outline comes from the coordinate table. With no points, the old line
                    // and the axes are cleared instead of drawn.
                    PointCollection points = draw.GetPointCollection(stackpanel_coordinates, canvas_profileLine, true);
                    if (points.Count > 0)
                        draw.DrawStraightLines(points, 0, false);
                    else
                    {
                        path_profileLine.Data = null;
                        draw.ClearAxes();
                    }
                    break;
                // Each case maps the shape's parameter array onto the draw call's arguments.
                // Shapes 6 and 8 share a mapping, and every other shape number falls to default,
                // which reads p[4] and so needs at least five parameters.
                case 1: draw.DrawShape12(p[1], p[1], p[0], 0); break;
                case 2: draw.DrawShape12(p[1], p[2], p[0], 0); break;
                case 3: draw.DrawEllipse(p[0], 0); break;
                case 4: draw.DrawCombo(p[0], 2 * p[0], 2 * p[0], p[1], p[0], 0); break;
                case 5: draw.DrawCombo(p[0], p[2], 2 * p[0], p[1], p[0], 0); break;
                case 6:
                case 8: draw.DrawCombo(p[0], p[3], p[3], p[1], p[2], 0); break;
                default: draw.DrawCombo(p[0], p[3], p[4], p[1], p[2], 0); break;
            }
            draw.SetYOffsetCanvas();
            // Cleared so that DrawLines rebuilds the k-factor curve from the current table rows.
            path_kFactor.Data = null;
            draw.DrawLines(stackpanel_kFactor);
            return draw;
        }

        /// <summary>
        /// Parses an offset box; a number is stored, shown formatted in the box and the plot label,
        /// and committed (bold, Set hidden).
        /// </summary>
        private bool SetOffset(TextBox textBox, Button setButton, TextBlock label, Action<double> store)
        {
            // On invalid text nothing is stored and the Set button stays visible, so the offset
            // remains pending.
            if (!RegexFloatMatch.IsFloat(textBox.Text, out double offset))
            {
                ShowMessage("Invalid input format!");
                return false;
            }
            // The store delegate lets one method serve both offsets, each writing its own profile
            // field.
            store(offset);
            textBox.Text = mw.formatLevelStringForChannelProfile(offset);
            // The plot label shows the box's formatted text followed by the unit.
            label.Text = textBox.Text + " " + Unit;
            textBox.FontWeight = FontWeights.Bold;
            setButton.Visibility = Visibility.Hidden;
            return true;
        }

        private void ShowMessage(string message)
        {
            // The main window is blurred while the message is shown, then unblurred and
            // reactivated when Show returns.
            mw.Effect = new BlurEffect();
            MessageBoxWindow.Show("", message);
            mw.Effect = null;
            mw.Activate();
        }

        private bool AnySetButtonVisible()
        {
            // Only Visible counts as pending, so Hidden and Collapsed Set buttons both count as
            // committed.
            return button_setXOffset.Visibility == Visibility.Visible || button_setYOffset.Visibility == Visibility.Visible
                || button_setShape.Visibility == Visibility.Visible
                || Rows(stackpanel_coordinates).Concat(Rows(stackpanel_kFactor)).Any(row => row.Children[2].Visibility == Visibility.Visible);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The distance label is placed by its rendered width, which is known only now.
            DrawProfile();
        }

        // BUTTON EVENTS
        private void button_channelGeometry_Clicked(object sender, RoutedEventArgs e)
        {
            // The geometry and k-factor views are exclusive: showing one collapses the other.
            scrollviewer_channelGeometry.Visibility = Visibility.Visible;
            scrollviewer_kFactor.Visibility = Visibility.Collapsed;
        }

        private void button_dischargeParametres_Clicked(object sender, RoutedEventArgs e)
        {
            scrollviewer_kFactor.Visibility = Visibility.Visible;
            scrollviewer_channelGeometry.Visibility = Visibility.Collapsed;
        }

        private void button_back_Clicked(object sender, RoutedEventArgs e)
        {
            // A new SelectPage replaces this page; anything not saved is left behind.
            mw.frame_main.Content = new SelectPage();
        }

        private void button_saveConfiguration_Clicked(object sender, RoutedEventArgs e)
        {
            // The empty-offset check comes first so that its more specific message wins over the
            // generic pending-Set message.
            if (textbox_xOffset.Text == "" || textbox_yOffset.Text == "")
                ShowMessage("Please enter radar x and y offset before saving the configuration!");
            else if (AnySetButtonVisible())
                ShowMessage("All parameters must be set before proceeding. Click any 'Set' button visible.");
            else
                ConfigurationToOrFromXml.SaveConfig(this, ChannelProfile);
        }

        private void button_setXOffset_Clicked(object sender, RoutedEventArgs e)
        {
            // The plot is redrawn only when the offset parsed and was stored.
            if (SetOffset(textbox_xOffset, button_setXOffset, textblock_xOffset, value => ChannelProfile.xOffset = value))
                DrawProfile();
        }

        private void button_setYOffset_Clicked(object sender, RoutedEventArgs e)
        {
            if (SetOffset(textbox_yOffset, button_setYOffset, textblock_distance, value => ChannelProfile.yOffset = value))
                DrawProfile();
        }

        private void textbox_xOffset_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes before a profile is set do not mark the box as edited.
            if (ChannelProfile == null)
                return;
            // Normal weight and a visible Set button mark the offset pending; SetOffset reverses
            // both.
            textbox_xOffset.FontWeight = FontWeights.Normal;
            button_setXOffset.Visibility = Visibility.Visible;
        }

        private void textbox_yOffset_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ChannelProfile == null)
                return;
            textbox_yOffset.FontWeight = FontWeights.Normal;
            button_setYOffset.Visibility = Visibility.Visible;
        }

        private void textbox_shape_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A coordinate profile (shape 0) never shows the shape Set button.
            if (ChannelProfile != null && ChannelProfile.shapeNumber != 0)
                button_setShape.Visibility = Visibility.Visible;
        }

        private void button_setShape_Clicked(object sender, RoutedEventArgs e)
        {
            // The last child is the unused unit selector, so a panel of 4 children yields 3
            // parameters.
            WrapPanel shapePanel = (WrapPanel)contentcontrol_shape.Content;
            double[] parameters = new double[shapePanel.Children.Count - 1];
            for (int i = 0; i < parameters.Length; i++)
            {
                // The first field that does not parse aborts the commit, and the profile's
                // parameters stay unchanged.
                if (!RegexFloatMatch.IsFloat(((TextBox)((StackPanel)shapePanel.Children[i]).Children[1]).Text, out parameters[i]))
                {
                    ShowMessage("Invalid input format!");
                    return;
                }
            }
            // A non-empty string from CheckParameters is shown as the error, and nothing is
            // stored.
            string parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, parameters, "WL");
            if (parameterError.Length > 0)
            {
                ShowMessage(parameterError);
                return;
            }
            ChannelProfile.parameters = parameters;
            button_setShape.Visibility = Visibility.Hidden;
            DrawProfile();
        }

        private void textbox_row_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The row is found through the edited TextBox's parent, the row StackPanel built in
            // AddRow.
            StackPanel row = (StackPanel)((TextBox)sender).Parent;
            row.Children[2].Visibility = Visibility.Visible;
        }

        private void button_setRow_Clicked(object sender, RoutedEventArgs e)
        {
            StackPanel row = (StackPanel)((Button)sender).Parent;
            StackPanel table = (StackPanel)row.Parent;
            TextBox firstBox = (TextBox)row.Children[0], secondBox = (TextBox)row.Children[1];
            if (!RegexFloatMatch.IsFloat(firstBox.Text, out double first) || !RegexFloatMatch.IsFloat(secondBox.Text, out double second))
            {
                ShowMessage("Invalid input format!");
                return;
            }
            // In the k-factor table the factor box is left as typed, matching FillTable's plain
            // formatting of factors.
            firstBox.Text = mw.formatLevelStringForChannelProfile(first);
            if (table == stackpanel_coordinates)
                secondBox.Text = mw.formatLevelStringForChannelProfile(second);
            // Hidden before sorting, so this row sorts by its own level rather than as a pending
            // row.
            row.Children[2].Visibility = Visibility.Hidden;

            if (table == stackpanel_kFactor)
            {
                // Highest level first; rows still being edited go last.
                StackPanel[] sorted = Rows(table).OrderByDescending(r =>
                    RegexFloatMatch.IsFloat(((TextBox)r.Children[0]).Text, out double level) && r.Children[2].Visibility != Visibility.Visible
                        ? level : double.NegativeInfinity).ToArray();
                // The rows are removed and reinserted from index 1, so the header stays first and
                // the buttons stay last.
                table.Children.RemoveRange(1, sorted.Length);
                for (int i = 0; i < sorted.Length; i++)
                    table.Children.Insert(1 + i, sorted[i]);
            }
            SyncTable(table);
            DrawProfile();
        }

        private void button_deleteRow_Clicked(object sender, RoutedEventArgs e)
        {
            StackPanel row = (StackPanel)((Button)sender).Parent;
            StackPanel table = (StackPanel)row.Parent;
            // The deleted row may have been committed, so the table is synced and the plot
            // redrawn.
            table.Children.Remove(row);
            SyncTable(table);
            DrawProfile();
        }

        private void button_addPoint_Clicked(object sender, RoutedEventArgs e)
        {
            // The new row starts with a visible Set button, so it blocks saving until it is set or
            // deleted.
            AddRow(stackpanel_coordinates, "", "");
        }

        private void button_addKFactor_Clicked(object sender, RoutedEventArgs e)
        {
            AddRow(stackpanel_kFactor, "", "");
        }

        private void button_importCsv_Clicked(object sender, RoutedEventArgs e)
        {
            // A null result means no preview window is to be shown, and the main window is then
            // not blurred.
            CsvImportPreviewWindow window = new WL_ProfileCsvImportExport().ReadCsv(1, Unit, "", this);
            if (window != null)
            {
                mw.Effect = new BlurEffect();
                window.Show();
            }
        }

        private void button_offsetProfile_Clicked(object sender, RoutedEventArgs e)
        {
            mw.Effect = new BlurEffect();
            new ChannelProfile_OffsetProfileWindow(this).Show();
        }

        /// <summary>
        /// Opens the estimation only once the sensor is set and placed and, for a coordinate
        /// profile, at least three points are drawn.
        /// </summary>
        private void button_estimateKFactors_Clicked(object sender, RoutedEventArgs e)
        {
            // Redrawing first refreshes xLow..yHigh, which DrawSensor and the estimation window
            // read.
            DrawChannelProfile draw = DrawProfile();
            // A template shape counts as 4 points; a coordinate profile counts its committed x
            // values.
            int numberOfPoints = ChannelProfile.shapeNumber == 0 ? ChannelProfile.xCoordinates.Length : 4;
            if (textbox_xOffset.Text == "" || textbox_yOffset.Text == ""
                || button_setXOffset.Visibility == Visibility.Visible || button_setYOffset.Visibility == Visibility.Visible
                || !draw.DrawSensor(xLow, xHigh, ChannelProfile.xOffset, yLow, yHigh, ChannelProfile.yOffset, numberOfPoints))
            {
                ShowMessage("Warning: k-factors cannot be estimated before the radar position is defined!");
                return;
            }
            // A coordinate outline needs at least three points to enclose an area.
            if (ChannelProfile.shapeNumber == 0 && numberOfPoints < 3)
            {
                ShowMessage("Warning: k-factors cannot be estimated before the channel geometry is defined!");
                return;
            }
            mw.Effect = new BlurEffect();
            new FX_kFactorEstimationInputParamsWindow(this, yHigh, yLow, ChannelProfile.yOffset, ChannelProfile.xOffset).Show();
        }

        private void button_expandKFactors_Clicked(object sender, RoutedEventArgs e)
        {
            // Redrawn so the extrapolation window sees the current plot range and k-factor curve.
            DrawProfile();
            mw.Effect = new BlurEffect();
            new kFactorExtrapolationWindow(this).Show();
        }
    }
}
