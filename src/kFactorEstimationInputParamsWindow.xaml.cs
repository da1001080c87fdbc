/*
 * Collects the settings for a k-factor estimation run: the number of grid points along the x and y
 * axes, the number of k-factor values and a channel material. The constructor copies the page's
 * level, minimum y and offsets, and takes a channel profile adjusted by
 * FX_FemKFactorEstimationWindow.WithEndsAtHighestPoint. The estimate handler checks the inputs in
 * order, showing one message and stopping at the first failure. Valid input closes this window and
 * hands every stored value to a new kFactorEstimationWindow.
 */
using System;
using static ChannelProfileConfig.MessageBoxWindow;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for kFactorEstimationInputParamsWindow.xaml
    /// </summary>
    public partial class kFactorEstimationInputParamsWindow : System.Windows.Window
    {
        /// <summary>
        /// The application's main window, cast to MainWindow, becomes this window's owner and
        /// receives the blur effect when a message closes.
        /// </summary>
        MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
        private ChannelProfilePage ChannelProfilePage;
        private ChannelProfile ChannelProfile;
        private double Level;
        private double SurfaceVelocity;
        private double yMin;
        private double XOffset;
        private double YOffset;
        private int ShapeNumber;
        public kFactorEstimationInputParamsWindow(ChannelProfilePage channelProfilePage, double level, double minY, double yOffset, double xOffset)
        {
            this.InitializeComponent();
            MainWindowBlocker.Block(this);
            this.Owner = mw; this.ChannelProfilePage = channelProfilePage;
            // The estimation works on the adjusted profile, while the shape number is read from
            // the page's unadjusted profile.
            this.ChannelProfile = FX_FemKFactorEstimationWindow.WithEndsAtHighestPoint(channelProfilePage.ChannelProfile);
            this.ShapeNumber = channelProfilePage.ChannelProfile.shapeNumber;
            Level = level;
            this.yMin = minY;
            this.XOffset = xOffset;
            this.YOffset = yOffset;
            // The material is passed on as its SelectedIndex, so the order of these items defines
            // the codes: 0 is Concrete, 1 is Gravel and 2 is Grass.
            this.combobox_material.Items.Add("Concrete");
            this.combobox_material.Items.Add("Gravel");
            this.combobox_material.Items.Add("Grass");
            combobox_material.SelectedIndex = 0;
            // These defaults pass every check in button_estimate_Clicked: 100 lies within
            // 100..1000, and 15 k-factors do not exceed 100 y points.
            this.textbox_xAxisStep.Text = "100";
            this.textbox_yAxisStep.Text = "100";
            this.textbox_kFactors.Text = "15";
            
        }

        private void button_estimate_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            int xAxisStep;
            int yAxisStep;
            int kFactors;
            // Text that is empty, non-numeric or too large for an int fails here, and the ||
            // operator stops parsing at the first field that fails.
            if (!int.TryParse(textbox_xAxisStep.Text, out xAxisStep) || !int.TryParse(this.textbox_yAxisStep.Text, out yAxisStep) || !int.TryParse(this.textbox_kFactors.Text, out kFactors))
            {
                // Dispatcher.Invoke from the UI thread runs the message synchronously, so this
                // window stays blurred while the message is open and is cleared afterwards.
                Effect = new System.Windows.Media.Effects.BlurEffect();
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    MessageBoxWindow.Show("", "Number of points and k-factor values must be a positive integer!", MessageBoxButton.OK);
                }));

                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                Effect = null;
            }
            else
            {
                // This check catches zero and negative numbers, which parse successfully.
                if(xAxisStep <= 0 || yAxisStep <= 0 || kFactors <= 0)
                {
                    Effect = new System.Windows.Media.Effects.BlurEffect();
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        MessageBoxWindow.Show("", "Number of points and k-factors must be a positive integer!", MessageBoxButton.OK);
                    }));

                    mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                    Effect = null;
                    return;
                }
                // The bounds are inclusive: 100 and 1000 are accepted, while 99 or 1001 on either
                // axis are rejected.
                if(xAxisStep > 1000 || yAxisStep > 1000 || xAxisStep < 100 || yAxisStep < 100)
                {
                    Effect = new System.Windows.Media.Effects.BlurEffect();
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        MessageBoxWindow.Show("", "Number of points along x-axis and y-axis must be between 100 and 1000!", MessageBoxButton.OK);
                    }));

                    mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                    Effect = null;
                    return;
                }
                // The k-factor values are limited by the y resolution: with 200 y points, up to
                // 200 values are allowed.
                if (kFactors > yAxisStep)
                {
                    Effect = new System.Windows.Media.Effects.BlurEffect();
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        MessageBoxWindow.Show("", "Number of k-factor values should be less than or equal to the number of points along y-axis!", MessageBoxButton.OK);
                    }));

                    mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                    Effect = null;
                    return;
                }

                // This window closes before the estimation window is created, and the new window
                // object is not kept here.
                Close();
                int material = this.combobox_material.SelectedIndex;

                new kFactorEstimationWindow(ChannelProfilePage, ChannelProfile, Level, SurfaceVelocity, material, xAxisStep, yAxisStep, kFactors, yMin, YOffset, XOffset);
            }
        }
        /// <summary>
        /// This handler undoes the earlier error paths by reactivating the main window and clearing
        /// the blur that those paths put on it.
        /// </summary>
        private void button_close_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            mw.Activate();
            mw.Effect = null;
        }
    }
}
