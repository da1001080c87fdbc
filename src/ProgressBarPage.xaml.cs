/*
 * Shows a progress bar with an optional percentage text, and can be updated from any thread.
 */
using System;
using System.Windows.Controls;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for ProgressBarPage.xaml
    /// </summary>
    public partial class ProgressBarPage : Page
    {
        public ProgressBarPage()
        {
            InitializeComponent();
        }
        public event Action<int> ProgressChanged;

        public void OnProgressChanged(double progress, string progressPercent) {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it is
            // done, so background work can report progress directly.
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                progressBar_progress.Value = progress;
                textblock_percent.Text = progressPercent;
            });
        }
        public void OnProgressChanged(int progress) {
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                progressBar_progress.Value = progress;
            });
        }
    }
}
