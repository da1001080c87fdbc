/*
 * Holds one plotted k-factor marker: its canvas position, tooltip and the k-factor row it came
 * from. Only IsSelected raises change notification, so only selection updates reach bindings after
 * creation.
 */
using System.ComponentModel;

namespace ChannelProfileConfig {
    public class KFactorPointViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public double CanvasX { get; set; }
        public double CanvasY { get; set; }
        public string Tooltip { get; set; }
        public FX_ChannelProfilePage_KFactorRow_ViewModel Row { get; set; }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    }
}
