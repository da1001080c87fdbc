/*
 * Resamples the k-factor table of a ChannelProfilePage to a chosen number of evenly spaced y
 * values between the page's yLow and yHigh. Rows are read as (k, y) points. Each new y gets its k
 * by linear interpolation between neighbouring rows, or the k of the first or last row when it
 * lies outside them, and the table is rebuilt from the results. The scrollbar sets the row count,
 * and the expand button runs the resampling and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security;

namespace ChannelProfileConfig
{
    public partial class kFactorExtrapolationWindow : Window
    {
        private MainWindow mw = (MainWindow)Application.Current.MainWindow;
        private ChannelProfilePage ChannelProfilePage;
        /// <summary>
        /// Number of rows to resample to; the scrollbar sets it to five times its value.
        /// </summary>
        private int kFactorNum = 15;

        public kFactorExtrapolationWindow(ChannelProfilePage channelProfilePage)
        {
            this.InitializeComponent();
            MainWindowBlocker.Block(this);
            ChannelProfilePage = channelProfilePage;
            Owner = mw;
            Activate();
        }

        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
            mw.Effect = null;
            mw.Activate();
        }
        private void button_expand_Clicked(object sender, RoutedEventArgs e)
        {
            // On failure the table is left unchanged and a message is shown while this window is
            // disabled; the window closes whether or not the expansion succeeded.
            if(!GetExtrapolatedFactors())
            {
                this.IsEnabled = false;
                MessageBoxWindow.Show("", "All k-factor values must be set before they can be expanded.");
                this.IsEnabled = true;
                
            }

            Close();
            mw.Effect = null;
            mw.Activate();
        }

        private void scrollbar_expand_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Convert.ToInt32 rounds to the nearest integer, e.g. a scrollbar value of 2.96 gives
            // 14.8 and 15 rows.
            double newValue = (sender as System.Windows.Controls.Primitives.ScrollBar).Value*5; 
            kFactorNum = Convert.ToInt32(newValue);
            // Guard for calls made while InitializeComponent is still creating the named elements.
            if (textblock_expandCurrentValue != null)
            {
                textblock_expandCurrentValue.Text = Convert.ToInt32(newValue).ToString();

            }
        }

        private bool GetExtrapolatedFactors()
        {
            var kFactors = new PointCollection();
            double yLow = ChannelProfilePage.yLow;
            double yHigh = ChannelProfilePage.yHigh;

            // Example: yLow 0, yHigh 10 and kFactorNum 3 give a step of 5.
            double stepSize = (yHigh - yLow)/(kFactorNum-1);

            var existingYValues = new double[kFactorNum];
            var existingKValues = new double[kFactorNum];
            

            // Reads children 1 to Count − FixedTableFieldsNum, skipping the first child and the
            // last FixedTableFieldsNum − 1; with 10 children and FixedTableFieldsNum 2, children 1
            // to 8 are read. Each row holds y in its first TextBox and k in its second, stored as
            // Point(k, y).
            for (var x = 1; x < ChannelProfilePage.stackpanel_kFactor.Children.Count+1-ChannelProfilePage.FixedTableFieldsNum; x++)
            {
                StackPanel sp = (StackPanel)ChannelProfilePage.stackpanel_kFactor.Children[x];
                TextBox tb = (TextBox)sp.Children[0];
                double yVal;
                double kVal;
                

                // One unparsable field ends the whole expansion before the table is touched.
                if (!RegexFloatMatch.IsFloat(((TextBox)sp.Children[1]).Text, out kVal) ||
                    !RegexFloatMatch.IsFloat(tb.Text, out yVal))
                {
                    return false;
                }
                else
                {
                    kFactors.Add(new Point(kVal, yVal));

                }
            }
            if (kFactors.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < kFactorNum; i++)
            {
                // Filled from the end, so index 0 holds yHigh and the last index yLow: for the
                // example above, [10, 5, 0].
                existingYValues[(kFactorNum - 1) - i] = yLow + i*stepSize;
            }
            // Treats the rows as ordered by falling y, with the first row highest; a y value that
            // fits no segment keeps the default k of 0.
            for (var i = 0; i < existingYValues.Length; i++)
            {
                if (existingYValues[i] >= kFactors[0].Y)
                {
                    existingKValues[i] = kFactors[0].X;
                }
                else if (existingYValues[i] <= kFactors[kFactors.Count-1].Y)
                {
                    existingKValues[i] = kFactors[kFactors.Count-1].X;
                }
                else
                {
                    for (var p = 0; p < kFactors.Count-1; p++)
                    {
                        if (existingYValues[i] <= kFactors[p].Y)
                        {
                            if (existingYValues[i] >= kFactors[p+1].Y)
                            {
                                existingKValues[i] = getXCoordinate(kFactors[p], kFactors[p+1], existingYValues[i]);
                                break;
                            }
                        };
                    }
                    
                }
            }
            // EmptyTable runs on the panel first, then the page gets the arrays as a (y, k) tuple
            // in which index i pairs each y with its k.
            ChannelProfilePage.EmptyTable(ChannelProfilePage.stackpanel_kFactor);
            ChannelProfilePage.CreateAndFillTables((existingYValues, existingKValues), ChannelProfilePage.stackpanel_kFactor);



            return true;
        }

        /// <summary>
        /// Straight-line interpolation of k along y: p1 (2, 10), p2 (4, 0) and y 5 give 2 + 2 × (5
        /// − 10) / (0 − 10) = 3.
        /// </summary>
        private double getXCoordinate(Point p1, Point p2, double y)
        {
            if (p2.Y == p1.Y)
            {
                return p1.X; // Vermijd deling door nul
            }
            return p1.X + (p2.X - p1.X) * (y - p1.Y) / (p2.Y - p1.Y);
        }
    }
}
