/*
 * Rebuilds a page's k-factor table as a chosen number of rows at evenly spaced levels, deriving
 * each k-factor by linear interpolation between the existing rows. The scrollbar sets the row
 * count to five times its value. The expand button runs GetExtrapolatedFactors and then closes,
 * and cancel only closes; both clear the main window's effect. GetExtrapolatedFactors reads yMin,
 * yMax and the current KFactors from the page's view model, replaces the collection, registers
 * each new row through SetKfactor and resets the list scroll.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for FX_kFactorExtrapolationWindow.xaml
    /// </summary>
    public partial class FX_kFactorExtrapolationWindow : Window
    {
        // Creating a MainWindow object to have the MainWindow accessible.
        MainWindow mw = (MainWindow)Application.Current.MainWindow;

        // Page whose k-factors are expanded and the number of k-factors to create
        private FX_ChannelProfilePage FX_ChannelProfilePage;
        /// <summary>
        /// Row count used until the scrollbar first changes.
        /// </summary>
        private int kFactorNum = 15;

        public FX_kFactorExtrapolationWindow( FX_ChannelProfilePage channelProfilePage )
        {
            InitializeComponent();

            // Obtain MainWindow instance and block it for user input
            MainWindowBlocker.Block(this);

            this.FX_ChannelProfilePage = channelProfilePage;
            this.Owner = mw;
            this.Activate();
        }

        // CONTROLS EVENTS
        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            this.Close();
            mw.Effect = null;
            mw.Activate();
        }
        private void button_expand_Clicked(object sender, RoutedEventArgs e)
        {
            // When there are no rows, the message is shown while this window is disabled; the
            // window closes in either case.
            if (!this.GetExtrapolatedFactors())
            {
                this.IsEnabled = false;
                MessageBoxWindow.Show("", "There are no k-factor values to expand.");
                this.IsEnabled = true;
            }

            Close();
            mw.Effect = null;
            mw.Activate();
        }

        // CUSTOM EXTERNAL FUNCTIONS
        private void scrollbar_expand_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A scrollbar value of 3 gives 15 rows and 2.4 gives 12. Convert.ToInt32 rounds halves
            // to even, so 2.5 gives 12.5 and then 12.
            double currentValue = ((System.Windows.Controls.Primitives.ScrollBar)sender).Value; currentValue *= 5;
            kFactorNum = Convert.ToInt32(currentValue);
            // The null check lets the handler run before the text block is assigned.
            if (textblock_expandCurrentValue != null) { textblock_expandCurrentValue.Text = Convert.ToInt32(currentValue).ToString(); }
        }

        private bool GetExtrapolatedFactors()
        {
            PointCollection kFactorPoints = new PointCollection(); double yMin = 0, yStep = 0;

            yMin = this.FX_ChannelProfilePage.VM.yMin;
            // The range is split into kFactorNum - 1 gaps, so the end levels equal yMin and yMax.
            // For example, yMin 0, yMax 14 and 15 rows give a step of 1.
            yStep = (this.FX_ChannelProfilePage.VM.yMax - yMin) / (kFactorNum - 1);

            // Grabs the collection of KFactors on the page
            foreach (var kFactor in this.FX_ChannelProfilePage.VM.KFactors)
            {
                Point kPoint = new Point();
                kPoint.X = kFactor.KFactorNumeric;
                // In each point X is the k-factor and Y is its level.
                kPoint.Y = kFactor.LevelNumeric;      // Current level of the KFactor
                kFactorPoints.Add(kPoint);
            }
            if (kFactorPoints.Count == 0) { return false; }

            double[] yValues = new double[kFactorNum];
            double[] xValues = new double[kFactorNum];

            // Evenly spaced levels from the top down
            for (int i = 0; i < kFactorNum; i++) { yValues[(kFactorNum - 1) - i] = (yMin + (i * yStep)); }

            // The search expects the existing rows ordered by falling level. Levels at or above
            // the first row take its k-factor, and levels at or below the last row take the last
            // one. Levels in between are interpolated on the pair that brackets them.
            for (int i = 0; i < yValues.Length; i++)
            {
                if (yValues[i] >= kFactorPoints[0].Y)
                {
                    xValues[i] = kFactorPoints[0].X;
                }
                else if (yValues[i] <= kFactorPoints[kFactorPoints.Count - 1].Y)
                {
                    xValues[i] = kFactorPoints[kFactorPoints.Count - 1].X;
                }
                else
                {
                    for (int k = 0; k < kFactorPoints.Count - 1; k++)
                    {
                        // If no adjacent pair brackets the level, the entry keeps its default of
                        // 0.
                        if (yValues[i] <= kFactorPoints[k].Y && yValues[i] >= kFactorPoints[k + 1].Y)
                        {
                            xValues[i] = getXCoordinate(kFactorPoints[k], kFactorPoints[k + 1], yValues[i]);
                            break;
                        }
                    }
                }
            }
            
            //Build
            this.FX_ChannelProfilePage.VM.KFactors.Clear();
            // KFactors was cleared just before, so only the new rows remain. Each new row gets its
            // k-factor with three decimals and its level formatted for the page unit.
            for (int i = 0; i < kFactorNum; i++)
            {
                FX_ChannelProfilePage_KFactorRow_ViewModel kFactorRow = new FX_ChannelProfilePage_KFactorRow_ViewModel(this.FX_ChannelProfilePage.VM);

                kFactorRow.KFactor = xValues[i].ToString("0.000");
                kFactorRow.Level = this.mw.formatLevelStringForChannelProfile(yValues[i], this.FX_ChannelProfilePage.VM.Unit);
                this.FX_ChannelProfilePage.VM.KFactors.Add(kFactorRow);
                this.FX_ChannelProfilePage.VM.SetKfactor(kFactorRow);
            }
            // Runs once, after every row has been added.
            this.FX_ChannelProfilePage.VM.ResetKFactorsScroll();
            return true;
        }
        
        /// <summary>
        /// Solves the line through p1 and p2 for x at level y. For p1 (1.0, 10), p2 (2.0, 0) and y
        /// 5: 1.0 + 1.0 × (5 − 10) / (0 − 10) = 1.5.
        /// </summary>
        private double getXCoordinate(Point p1, Point p2, double y)
        {
            // Equal levels would divide by zero, so p1's k-factor is returned instead.
            if (p2.Y == p1.Y) return p1.X;

            // linear interpolation
            return p1.X + (p2.X - p1.X) * (y - p1.Y) / (p2.Y - p1.Y);
        }

    }
}
