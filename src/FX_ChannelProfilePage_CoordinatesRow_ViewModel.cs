/*
 * Backs one editable row of the coordinates table, keeping the typed X/Y text apart from the last
 * pair confirmed with Set. Editing either field marks the row unset, shows its Set button and
 * unbolds it. Commit copies the current text into the committed pair, hides the button and bolds
 * the row. Numeric views of both pairs are parsed lazily and cached. The Set and Delete commands
 * hand the row itself to the parent page view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ChannelProfileConfig {
    public class FX_ChannelProfilePage_CoordinatesRow_ViewModel : INotifyPropertyChanged
    {
        private string _pointIndex;
        private string _x;
        private string _y;
        private Visibility _setButtonVisibility = Visibility.Hidden;
        private bool _isSelected;
        private System.Windows.FontWeight _rowFontWeight = System.Windows.FontWeights.Normal;
        private string _committedX;
        private string _committedY;
        /// <summary>
        /// NaN marks each of these four caches as not yet parsed. A cache is reset to NaN whenever
        /// its source text changes or is committed.
        /// </summary>
        private double _xNumeric = double.NaN;
        private double _yNumeric = double.NaN;
        private double _committedXNumeric = double.NaN;
        private double _committedYNumeric = double.NaN;
        private readonly FX_ChannelProfilePage_ViewModel _parent;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public FX_ChannelProfilePage_CoordinatesRow_ViewModel(FX_ChannelProfilePage_ViewModel parent)
        {
            _parent = parent;
            // Both commands ignore their parameter and pass this row, so the parent decides what
            // Set and Delete do with it.
            SetPointCommand    = new RelayCommand(_ => _parent.SetPoint(this));
            DeletePointCommand = new RelayCommand(_ => _parent.DeletePoint(this));
        }

        public string PointIndex { get => _pointIndex; set { _pointIndex = value; OnPropertyChanged(nameof(PointIndex)); } }

        public string X
        {
            get => _x;
            set
            {
                // Assigning identical text returns early, so rebinding the same value does not
                // clear IsSet or show the Set button again.
                if (_x == value) return;
                _x = value;
                _xNumeric = double.NaN;   // invalidate cache
                OnPropertyChanged(nameof(X));
                OnTextChanged();
            }
        }

        public string Y
        {
            get => _y;
            set
            {
                if (_y == value) return;
                _y = value;
                _yNumeric = double.NaN;   // invalidate cache
                OnPropertyChanged(nameof(Y));
                OnTextChanged();
            }
        }

        public Visibility SetButtonVisibility { get => _setButtonVisibility; set { _setButtonVisibility = value; OnPropertyChanged(nameof(SetButtonVisibility)); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        public System.Windows.FontWeight RowFontWeight { get => _rowFontWeight; set { _rowFontWeight = value; OnPropertyChanged(nameof(RowFontWeight)); } }

        public double XNumeric
        {
            get
            {
                // Text that RegexFloatMatch.IsFloat rejects yields 0, so "abc" reads as 0, and the
                // value stays cached until X is assigned new text.
                if (double.IsNaN(_xNumeric))
                    _xNumeric = RegexFloatMatch.IsFloat(_x, out double v) ? v : 0;
                return _xNumeric;
            }
        }

        public double YNumeric
        {
            get
            {
                if (double.IsNaN(_yNumeric))
                    _yNumeric = RegexFloatMatch.IsFloat(_y, out double v) ? v : 0;
                return _yNumeric;
            }
        }

        /// <summary>
        /// Plain auto-property: changing IsSet raises no PropertyChanged, unlike the visual state
        /// that is set alongside it.
        /// </summary>
        public bool IsSet { get; set; }

        // True once the user has pressed "Set" at least once on this row.
        public bool HasCommittedValue => _committedX != null && _committedY != null;

        // Last committed (Set-button pressed) values - fall back to 0 if never committed.
        public double CommittedXNumeric
        {
            get
            {
                // Commit resets this cache to NaN, so the first read after each Set reparses the
                // newly captured text.
                if (double.IsNaN(_committedXNumeric))
                    _committedXNumeric = RegexFloatMatch.IsFloat(_committedX, out double v) ? v : 0;
                return _committedXNumeric;
            }
        }

        public double CommittedYNumeric
        {
            get
            {
                if (double.IsNaN(_committedYNumeric))
                    _committedYNumeric = RegexFloatMatch.IsFloat(_committedY, out double v) ? v : 0;
                return _committedYNumeric;
            }
        }

        public ICommand SetPointCommand    { get; }
        public ICommand DeletePointCommand { get; }

        private void OnTextChanged()
        {
            // Runs after every real text edit and reverts the row to its uncommitted look, even
            // when a committed pair exists; the committed pair itself is kept.
            IsSet              = false;
            SetButtonVisibility = Visibility.Visible;
            RowFontWeight       = System.Windows.FontWeights.Normal;
        }

        /// <summary>Called by the parent when Set is pressed.</summary>
        public void Commit()
        {
            // Captures the text as it stands now. Later edits to X or Y leave these copies and
            // their cached numbers untouched until the next Commit; a never-assigned field copies
            // null, so HasCommittedValue stays false.
            _committedX = _x;
            _committedY = _y;
            _committedXNumeric = double.NaN;
            _committedYNumeric = double.NaN;
            IsSet              = true;
            SetButtonVisibility = Visibility.Hidden;
            RowFontWeight       = System.Windows.FontWeights.Bold;
        }
    }
}
