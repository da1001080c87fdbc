/*
 * Runs a finite-element k-factor estimate for a channel profile in the background and lists the
 * results so the user can inspect, prune, export and accept them. Construction sets the page,
 * profile and options, builds the colour legend and starts the estimate when the window loads.
 * Calculate fills the shared result, FillTable turns each hydraulic level into a clickable row,
 * and SelectRow draws that level's velocity heatmap and figures. Accepting writes the remaining
 * rows back to whichever of the two page types opened the window. Closing cancels the shared token
 * so an unfinished estimate is abandoned.
 */
using ChannelProfileConfig.Fem;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ChannelProfileConfig
{
    public partial class FX_FemKFactorEstimationWindow : Window
    {
        /// <summary>
        /// Set only by the first public constructor; when it is used, ChannelProfilePage stays
        /// null, and accept relies on that to choose its target.
        /// </summary>
        private readonly FX_ChannelProfilePage FX_ChannelProfilePage;

        /// <summary>
        /// Set only by the second public constructor; accept checks this field first and, when it
        /// is set, hands off to AcceptWL.
        /// </summary>
        private readonly ChannelProfilePage ChannelProfilePage;

        private readonly FemProfile Profile;

        private readonly ManningOptions Options;

        private readonly ManningRoughness Roughness;

        private readonly string Unit;

        /// <summary>
        /// Factor from UnitScale; levels are divided by it before they are formatted for display or
        /// written back to a page.
        /// </summary>
        private readonly double Scale;

        private readonly MainWindow mw = (MainWindow)Application.Current.MainWindow;

        /// <summary>
        /// Cancelled when the window closes; its token goes to the estimator, and Calculate checks
        /// it so a late result is ignored.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        /// <summary>
        /// Rows currently shown, in display order. Deleting a row removes it here but leaves result
        /// unchanged.
        /// </summary>
        private readonly List<ResultRow> rows = new List<ResultRow>();

        private static readonly SolidColorBrush SelectedRowBrush = new SolidColorBrush(Color.FromRgb(62, 86, 128));

        private static readonly SolidColorBrush RefinementWarningBrush = new SolidColorBrush(Color.FromRgb(200, 210, 224));

        /// <summary>
        /// Colour ramp, split at each '#' into the gradient array; index 0 maps to the lowest
        /// normalised velocity and the last entry to the highest.
        /// </summary>
        private const string gradientColorCodes = "#132543#142849#162c4f#172f55#19325c#1b3662#1c3968#1e3d6f#1f4075#21447c#234783#254b89#274f90#295297#2b569e#2d59a1#305ba5#325ea8#3461ac#3764af#3966b3#3b69b7#3e6cba#406fbe#4271c1#4474c5#4777c8#497acc#4b7dcf#4e80d3#5082d6#5385da#5588dd#588be1#5a8ee5#5d91e8#5f93ec#6296ef#6499f3#679cf6#699ffa#6da1fa#70a3fa#73a5fa#77a7fa#7aa9f9#7eacf9#81aef9#84b0f9#88b2f9#8bb4f9#8eb6f8#92b8f8#95baf8#9abdf8#9fc0f8#a3c3f9#a8c6f9#adc9f9#b1ccf9#b6cff9#bbd2f9#bfd5fa#c4d8fa#c9dbfa#cddefa";

        private Color[] gradient;

        /// <summary>
        /// Shared estimate output; stays null until Calculate finishes, and every later step reads
        /// it.
        /// </summary>
        private FemEstimateResult result;

        /// <summary>
        /// Upper limit for accepted k-factors; larger values are shown in full but capped when
        /// written back.
        /// </summary>
        private const double MaxKFactor = 2.0;

        private ResultRow selectedRow;

        /// <summary>
        /// Union of all heatmap bounds, so every level is drawn in one shared coordinate frame and
        /// the pictures line up between rows.
        /// </summary>
        private FemRect heatmapFrame;

        /// <summary>
        /// Canvas units per model unit, chosen so the frame's longer side spans 1000 units.
        /// </summary>
        private double heatmapScale;

        public FX_FemKFactorEstimationWindow(FX_ChannelProfilePage channelProfilePage, FemProfile profile, ManningOptions options, string unit, ManningRoughness roughness)
            : this(profile, options, unit, roughness)
        {
            FX_ChannelProfilePage = channelProfilePage;
        }

        public FX_FemKFactorEstimationWindow(ChannelProfilePage channelProfilePage, FemProfile profile, ManningOptions options, string unit, ManningRoughness roughness)
            : this(profile, options, unit, roughness)
        {
            ChannelProfilePage = channelProfilePage;
        }

        /// <summary>
        /// Common setup shared by both public constructors; they run it before assigning their own
        /// page field.
        /// </summary>
        private FX_FemKFactorEstimationWindow(FemProfile profile, ManningOptions options, string unit, ManningRoughness roughness)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
            Owner = mw;
            Profile = profile;
            Options = options;
            // The page receives the object returned by Clone when the user accepts.
            Roughness = roughness.Clone();
            Unit = unit;
            Scale = UnitScale(unit);
            // Drops the empty entry before the first '#', then puts '#' back so ColorConverter can
            // parse each six-digit code.
            gradient = gradientColorCodes.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries).Select(c => (Color)ColorConverter.ConvertFromString("#" + c)).ToArray();
            // A start point at the bottom and an end point at the top put gradient[0] at the foot
            // of the legend, matching low values in the heatmap.
            LinearGradientBrush linearGradientBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 1.0),
                EndPoint = new Point(0.0, 0.0)
            };
            for (int i = 0; i < gradient.Length; i++)
            {
                // Offsets run evenly from 0 to 1; with n colours, stop i sits at i/(n-1).
                linearGradientBrush.GradientStops.Add(new GradientStop(gradient[i], (double)i / (gradient.Length - 1)));
            }
            border_legend.Background = linearGradientBrush;
            textblock_levels.Text = "Level [" + Unit + "]";
            textblock_progress.Text = string.Format("Calculating {0} levels{1}...", options.Count, options.CheckRefinement ? " with mesh refinement check" : "");
            // Starting on Loaded rather than in the constructor means the progress bar and text
            // are already visible when the work begins.
            Loaded += async delegate
            {
                await Calculate();
            };
            Closed += delegate
            {
                // Stops a running estimate; Calculate then returns without touching the UI,
                // because the token reports a cancellation request.
                cancellation.Cancel();
                mw.Effect = null;
                mw.Activate();
            };
        }

        /// <summary>
        /// Runs the estimator on a worker thread and then switches the window from the progress
        /// view to the results table, or shows the failure text.
        /// </summary>
        private async Task Calculate()
        {
            // Progress<T> captures the UI synchronisation context here, so the worker's reports
            // update the bar on the UI thread.
            Progress<int> progress = new Progress<int>(delegate (int value)
            {
                progressbar_calculation.Value = value;
            });
            CancellationToken token = cancellation.Token;
            try
            {
                result = await Task.Run(() => ManningEstimator.Calculate(Profile, Options, token, progress));
            }
            catch (Exception ex)
            {
                // Exceptions from the estimator are wrapped in a result that carries the message
                // in Error, so they reach the same checks as a result returned normally.
                result = new FemEstimateResult
                {
                    Error = ex.Message
                };
            }
            // A closed window or a cancelled run leaves the UI as it is; there is nothing more to
            // show.
            if (token.IsCancellationRequested || result.Cancelled)
            {
                return;
            }
            if (!result.Succeeded)
            {
                textblock_progress.Text = "The k-factors could not be estimated.\n\n" + result.Error;
                progressbar_calculation.Visibility = Visibility.Collapsed;
                return;
            }
            stackpanel_progress.Visibility = Visibility.Collapsed;
            scrollviewer_results.Visibility = Visibility.Visible;
            textblock_warning.Text = result.Warning;
            if (result.DebugInfo.Length > 0)
            {
                Console.WriteLine("FEM k-factor estimation: " + result.DebugInfo);
                // In debug mode the diagnostic text is also shown under any warning, separated by
                // a blank line.
                if (MainWindow.ZalririxDebug)
                {
                    textblock_warning.Text = (result.Warning.Length > 0 ? result.Warning + "\n\n" : "") + "[debug]\n" + result.DebugInfo;
                }
            }
            FillTable();
            button_export.IsEnabled = true;
            button_accept.IsEnabled = true;
        }

        /// <summary>
        /// Creates one row per hydraulic level, walking result.Hydraulics from last to first, so
        /// the display order is the reverse of the result order. It then sizes the heatmap frame
        /// and selects the first displayed row.
        /// </summary>
        private void FillTable()
        {
            for (int i = result.Hydraulics.Count - 1; i >= 0; i--)
            {
                ResultRow row = new ResultRow
                {
                    Hydraulic = result.Hydraulics[i],
                    Panel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand
                    }
                };
                HydraulicLevel hydraulicLevel = row.Hydraulic;
                string levelText = mw.formatLevelStringForChannelProfile(hydraulicLevel.Level / Scale, Unit);
                row.Panel.Children.Add(Cell(levelText, null));
                row.Panel.Children.Add(Cell(FormatKFactor(hydraulicLevel.KFactor), null));
                // In normal mode an interpolated row shows the refinement data of the nearest
                // solved level above it, or its own data if there is none. In debug mode every row
                // shows its own data.
                HydraulicLevel refLevel = ((hydraulicLevel.Interpolated && !MainWindow.ZalririxDebug) ? (SolvedLevelAbove(hydraulicLevel) ?? hydraulicLevel) : hydraulicLevel);
                // RefinementChange is a fraction, so 0.034 shows as "3.4 %". A dash means the
                // check was not run or gave no value.
                string refinementText = ((result.RefinementChecked && !double.IsNaN(refLevel.RefinementChange)) ? (refLevel.RefinementChange * 100.0).ToString("0.0") + " %" : "–");
                // Changes above 0.05 (over 5 %) get the warning brush. A NaN change fails this
                // comparison and keeps the default colour.
                Border border = Cell(refinementText, (refLevel.RefinementChange > 0.05) ? RefinementWarningBrush : null);
                if (refLevel.BaseMeshError != null)
                {
                    // The tooltip uses the row's own level text when it describes itself;
                    // otherwise it names the solved level the data came from.
                    border.ToolTip = BaseMeshFailureTooltip(ReferenceEquals(refLevel, hydraulicLevel) ? levelText : FX_ChannelProfilePage_ViewModel.FormatAxisValue(refLevel.Level / Scale, Unit), Unit, refLevel.BaseMeshError);
                    ToolTipService.SetInitialShowDelay(border, 300);
                    // Keeps the tooltip visible for up to a minute so the error text can be read.
                    ToolTipService.SetShowDuration(border, 60000);
                }
                row.Panel.Children.Add(border);
                Button button = new Button
                {
                    Width = 75.0,
                    Content = "Delete",
                    Style = Resources["myButton"] as Style
                };
                button.Click += delegate
                {
                    DeleteRow(row);
                };
                row.Panel.Children.Add(button);
                row.Panel.MouseLeftButtonDown += delegate
                {
                    SelectRow(row);
                };
                rows.Add(row);
                stackpanel_kFactors.Children.Add(row.Panel);
            }
            SetHeatmapFrame();
            SelectRow(rows.FirstOrDefault());
        }

        /// <summary>
        /// Keeps only the first sentence of the base-mesh error, ending at the first ". " with its
        /// period kept; for example "Solver diverged. See log" becomes "Solver diverged.". An error
        /// without ". " is used whole.
        /// </summary>
        public static string BaseMeshFailureTooltip(string level, string unit, string baseMeshError)
        {
            int sentenceEnd = baseMeshError.IndexOf(". ");
            string firstSentence = ((sentenceEnd >= 0) ? baseMeshError.Substring(0, sentenceEnd + 1) : baseMeshError);
            return string.Format("No refinement - solved only on the refined mesh; the base mesh failed: Level {0} {1}: {2}", level, unit, firstSentence);
        }

        /// <summary>
        /// Finds the lowest non-interpolated level that has a heatmap and lies strictly above h. It
        /// returns null when there is none, such as for the top level.
        /// </summary>
        private HydraulicLevel SolvedLevelAbove(HydraulicLevel h)
        {
            return result.Hydraulics.Where(l => !l.Interpolated && l.Heatmap != null && l.Level > h.Level).OrderBy(l => l.Level).FirstOrDefault();
        }

        private Border Cell(string text, Brush foreground)
        {
            TextBlock textBlock = new TextBlock
            {
                Text = text,
                Style = Resources["myTextblock"] as Style
            };
            if (foreground != null)
            {
                textBlock.Foreground = foreground;
            }
            return new Border
            {
                Style = Resources["myBorder"] as Style,
                Child = textBlock
            };
        }

        private static string FormatKFactor(double k)
        {
            return k.ToString("0.000");
        }

        /// <summary>
        /// Removing the selected row moves the selection to the first remaining row. When no rows
        /// remain, Accept is disabled, so an empty table cannot be written back.
        /// </summary>
        private void DeleteRow(ResultRow row)
        {
            rows.Remove(row);
            stackpanel_kFactors.Children.Remove(row.Panel);
            if (selectedRow == row)
            {
                SelectRow(rows.FirstOrDefault());
            }
            button_accept.IsEnabled = rows.Count > 0;
        }

        /// <summary>
        /// Highlights the row and fills the heatmap, title and detail text. An interpolated row is
        /// shown with the picture of the solved level above it, cut off at the row's own level.
        /// </summary>
        private void SelectRow(ResultRow row)
        {
            if (selectedRow != null)
            {
                selectedRow.Panel.Background = Brushes.Transparent;
            }
            selectedRow = row;
            // A null row, such as after the last row is deleted, clears the picture and text.
            if (row == null)
            {
                image_heatMap.Source = null;
                textblock_details.Text = "";
                textblock_vHigh.Text = "";
                return;
            }
            row.Panel.Background = SelectedRowBrush;
            HydraulicLevel hydraulic = row.Hydraulic;
            textblock_title.Text = "Velocity distribution at level " + mw.formatLevelStringForChannelProfile(hydraulic.Level / Scale, Unit) + " " + Unit;
            HydraulicLevel hydraulicLevel = (hydraulic.Interpolated ? SolvedLevelAbove(hydraulic) : null);
            // Explanation mode applies to interpolated rows in debug mode, or when no solved level
            // lies above. Otherwise an interpolated row falls through to the else branch and shows
            // the figures of the level above.
            if (hydraulic.Interpolated && (MainWindow.ZalririxDebug || hydraulicLevel == null))
            {
                ShowHeatmap(hydraulicLevel?.Heatmap, hydraulic.Level);
                textblock_vHigh.Text = ((hydraulicLevel != null) ? (hydraulicLevel.MaxVelocity.ToString("0.00") + "\nm/s") : "");
                textblock_details.Text = (hydraulic.FromNearestLevel ? "No FEM solution at this level. The k-factor is taken from the nearest solved level." : "No FEM solution at this level. The k-factor is interpolated linearly between the neighbouring levels.");
                if (hydraulicLevel != null)
                {
                    textblock_details.Text += string.Format("\nThe picture shows the velocity distribution of the solved level {0} {1}, cut off at this level.", FX_ChannelProfilePage_ViewModel.FormatAxisValue(hydraulicLevel.Level / Scale, Unit), Unit);
                }
            }
            else
            {
                if (hydraulicLevel != null)
                {
                    hydraulic = hydraulicLevel;
                }
                // Only a borrowed heatmap is cut at the row's level; a row's own heatmap is drawn
                // uncut, because the cut level is +infinity.
                ShowHeatmap(hydraulic.Heatmap, hydraulicLevel != null ? row.Hydraulic.Level : double.PositiveInfinity);
                textblock_vHigh.Text = hydraulic.MaxVelocity.ToString("0.00") + "\nm/s";
                textblock_details.Text = string.Format("Mean velocity (Manning) {0:0.000} m/s   Radar footprint surface velocity {1:0.000} m/s over {2:0.000} m\nWetted area {3:0.000} m²   Hydraulic radius {4:0.000} m   Reynolds number {5:0}   Roughness length z0 {6:G3} m\nMesh {7} nodes / {8} elements   Solver {9} iterations, residual {10:0.0E+0}", hydraulic.MeanVelocity, hydraulic.SurfaceVelocity, hydraulic.FootprintWidth, hydraulic.Area, hydraulic.HydraulicRadius, hydraulic.Reynolds, hydraulic.RoughnessLength, hydraulic.Nodes, hydraulic.Elements, hydraulic.Iterations, hydraulic.Residual);
                if (hydraulic.Pools > 1 || hydraulic.IgnoredPools > 0)
                {
                    textblock_details.Text += $"\nSeparate wet pools: {hydraulic.Pools} solved" + ((hydraulic.IgnoredPools > 0) ? $", {hydraulic.IgnoredPools} ignored ({hydraulic.IgnoredShare:0.000%} of the flow)" : "");
                }
                // The composite n is shown only when it can differ from the single roughness, that
                // is when there are zones or the profile's sludge roughness differs from
                // Options.Roughness.
                if (Options.Zones.Count > 0 || (Profile.HasSludge && Options.SludgeRoughness != Options.Roughness))
                {
                    textblock_details.Text += "\nComposite Manning n of the wetted section: " + hydraulic.ManningN.ToString("0.0000");
                }
            }
        }

        private void SetHeatmapFrame()
        {
            List<FemHeatmap> heatmaps = result.Hydraulics.Where(l => l.Heatmap != null).Select(l => l.Heatmap).ToList();
            // With no heatmaps the frame and scale stay at their defaults; ShowHeatmap is then
            // only reached with null and just clears the image.
            if (heatmaps.Count == 0)
            {
                return;
            }
            heatmapFrame = new FemRect
            {
                MinX = heatmaps.Min(m => m.Left),
                MaxX = heatmaps.Max(m => m.Right),
                MinY = heatmaps.Min(m => m.Bottom),
                MaxY = heatmaps.Max(m => m.Top)
            };
            // Example: a frame 20 wide and 5 high gives a scale of 50 and a canvas of 1000 by 250.
            heatmapScale = 1000.0 / Math.Max(heatmapFrame.Width, heatmapFrame.Height);
            canvas_heatMap.Width = heatmapFrame.Width * heatmapScale;
            canvas_heatMap.Height = heatmapFrame.Height * heatmapScale;
        }

        private void ShowHeatmap(FemHeatmap heatmap, double cutLevel = double.PositiveInfinity)
        {
            if (heatmap == null)
            {
                image_heatMap.Source = null;
                return;
            }
            image_heatMap.Source = CreateHeatmap(heatmap, cutLevel);
            Canvas.SetLeft(image_heatMap, (heatmap.Left - heatmapFrame.MinX) * heatmapScale);
            // Canvas Y grows downward while model Y grows upward, so the top offset is measured
            // from the frame's MaxY.
            Canvas.SetTop(image_heatMap, (heatmapFrame.MaxY - heatmap.Top) * heatmapScale);
            image_heatMap.Width = (heatmap.Right - heatmap.Left) * heatmapScale;
            image_heatMap.Height = (heatmap.Top - heatmap.Bottom) * heatmapScale;
        }

        /// <summary>
        /// Builds a Bgra32 bitmap from row-major values, top row first. Pixels left at zero (NaN
        /// cells and rows above the cut) have alpha 0 and so are transparent.
        /// </summary>
        private BitmapSource CreateHeatmap(FemHeatmap heatmap, double cutLevel = double.PositiveInfinity)
        {
            byte[] pixels = new byte[heatmap.Width * heatmap.Height * 4];
            int cutRows = 0;
            if (cutLevel < heatmap.Top)
            {
                // Counts the pixel rows that lie above cutLevel, rounding to the nearest row.
                // Example: Top 2, Bottom 0, Height 100, cut at 1.5 gives 0.25*100-0.5=24.5, so 25
                // rows are skipped.
                cutRows = Math.Max(0, (int)Math.Ceiling((heatmap.Top - cutLevel) / (heatmap.Top - heatmap.Bottom) * heatmap.Height - 0.5));
            }
            for (int i = cutRows * heatmap.Width; i < heatmap.Values.Length; i++)
            {
                float value = heatmap.Values[i];
                if (float.IsNaN(value))
                {
                    continue;
                }
                // Values are expected to be normalised to 0..1; the value times (colour count -
                // 1), rounded, picks the colour.
                Color color = gradient[(int)Math.Round(value * (gradient.Length - 1))];
                pixels[4 * i] = color.B;
                pixels[4 * i + 1] = color.G;
                pixels[4 * i + 2] = color.R;
                pixels[4 * i + 3] = 255;
            }
            BitmapSource bitmapSource = BitmapSource.Create(heatmap.Width, heatmap.Height, 96.0, 96.0, PixelFormats.Bgra32, null, pixels, heatmap.Width * 4);
            // Freezing makes the bitmap read-only and usable across threads.
            bitmapSource.Freeze();
            return bitmapSource;
        }

        private void button_accept_Clicked(object sender, RoutedEventArgs e)
        {
            // Only a warning: the values are capped below, and accepting carries on after OK.
            if (rows.Any(row => row.Hydraulic.KFactor > MaxKFactor))
            {
                IsEnabled = false;
                MessageBoxWindow.Show("", "Warning: One or more k-factor values exceeded the value of 2 and will be capped to 2. The radar position for this channel profile is not optimal - it is recommended to position the radar above the deepest point of the channel.", MessageBoxWindow.MessageBoxButton.OK);
                // Sets a blur effect on the main window again after the message box returns.
                mw.Effect = new BlurEffect();
                IsEnabled = true;
            }
            if (ChannelProfilePage != null)
            {
                AcceptWL();
                return;
            }
            // Replaces the page's k-factor list entirely with the rows still in the table, each
            // with its level in display format and its k-factor capped and given three decimals.
            FX_ChannelProfilePage.VM.KFactors.Clear();
            foreach (ResultRow row in rows)
            {
                FX_ChannelProfilePage_KFactorRow_ViewModel kFactorRow = new FX_ChannelProfilePage_KFactorRow_ViewModel(FX_ChannelProfilePage.VM);
                kFactorRow.Level = mw.formatLevelStringForChannelProfile(row.Hydraulic.Level / Scale, Unit);
                kFactorRow.KFactor = FormatKFactor(Math.Min(row.Hydraulic.KFactor, MaxKFactor));
                FX_ChannelProfilePage.VM.KFactors.Add(kFactorRow);
                FX_ChannelProfilePage.VM.SetKfactor(kFactorRow);
            }
            FX_ChannelProfilePage.VM.Roughness = Roughness;
            Close();
        }

        /// <summary>
        /// Writes back to a ChannelProfilePage as parallel level and k-factor arrays, in the
        /// table's display order.
        /// </summary>
        private void AcceptWL()
        {
            double[] levels = new double[rows.Count];
            double[] kFactors = new double[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                // Each level goes through the display formatter and is parsed back, so the stored
                // value has the same rounding the user saw.
                RegexFloatMatch.IsFloat(mw.formatLevelStringForChannelProfile(rows[i].Hydraulic.Level / Scale, Unit), out levels[i]);
                // Rounded to three decimals, the same precision FormatKFactor shows.
                kFactors[i] = Math.Round(Math.Min(rows[i].Hydraulic.KFactor, MaxKFactor), 3);
            }
            ChannelProfilePage.EmptyTable(ChannelProfilePage.stackpanel_kFactor);
            ChannelProfilePage.CreateAndFillTables((levels, kFactors), ChannelProfilePage.stackpanel_kFactor);
            ChannelProfilePage.Roughness = Roughness;
            Close();
        }

        private void button_export_Clicked(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV file (*.csv)|*.csv",
                FileName = "k-factor FEM report.csv"
            };
            if (!(saveFileDialog.ShowDialog(this) ?? false))
            {
                return;
            }
            try
            {
                // Exports the full estimate result; rows deleted from the table are still in it.
                FemReport.Write(saveFileDialog.FileName, result);
            }
            catch (Exception ex)
            {
                textblock_warning.Text = "The report could not be saved: " + ex.Message;
            }
        }

        private void checkbox_drawnToScale_Clicked(object sender, RoutedEventArgs e)
        {
            // Uniform keeps the model's aspect ratio; Fill stretches the picture to the available
            // space.
            viewbox_heatMap.Stretch = ((checkbox_drawnToScale.IsChecked ?? false) ? Stretch.Uniform : Stretch.Fill);
        }

        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Links a hydraulic level to the panel that displays it, so delete and select can find
        /// both.
        /// </summary>
        private sealed class ResultRow
        {
            public HydraulicLevel Hydraulic;

            public StackPanel Panel;
        }
    }
}
