/*
 * Backs one editable row of the k-factor table, pairing a level with its k-factor and keeping
 * typed text apart from the pair last confirmed with Set. Changing either text unmarks the row,
 * reveals its Set button and sets normal weight. Commit snapshots both strings, hides the button
 * and bolds the row. Committed values are exposed both as raw text and as lazily parsed numbers.
 * The Set and Delete commands forward this row to the parent page view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ChannelProfileConfig {
    public class FX_ChannelProfilePage_KFactorRow_ViewModel : INotifyPropertyChanged
    {
        private string _kFactorIndex;
        private string _level;
        private string _kFactor;
        private Visibility _setButtonVisibility = Visibility.Hidden;
        private bool _isSelected;
        private System.Windows.FontWeight _rowFontWeight = System.Windows.FontWeights.Normal;
        private string _committedLevel;
        private string _committedKFactor;
        /// <summary>
        /// double.NaN marks a cache that must be parsed on its next read; the setters and Commit
        /// put it back to NaN.
        /// </summary>
        private double _levelNumeric = double.NaN;
        private double _kFactorNumeric = double.NaN;
        private double _committedLevelNumeric = double.NaN;
        private double _committedKFactorNumeric = double.NaN;
        private readonly FX_ChannelProfilePage_ViewModel _parent;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public FX_ChannelProfilePage_KFactorRow_ViewModel(FX_ChannelProfilePage_ViewModel parent)
        {
            _parent = parent;
            // The command parameter is discarded; the parent receives this row instance and
            // carries out the action.
            SetKFactorCommand    = new RelayCommand(_ => _parent.SetKfactor(this));
            DeleteKFactorCommand = new RelayCommand(_ => _parent.DeleteKfactor(this));
        }

        public string kFactorIndex { get => _kFactorIndex; set { _kFactorIndex = value; OnPropertyChanged(nameof(kFactorIndex)); } }

        public string Level
        {
            get => _level;
            set
            {
                // The early return on equal text means reassigning the same value keeps a
                // committed row bold and its Set button hidden.
                if (_level == value) return;
                _level = value;
                _levelNumeric = double.NaN;   // invalidate cache
                OnPropertyChanged(nameof(Level));
                OnTextChanged();
            }
        }

        public string KFactor
        {
            get => _kFactor;
            set
            {
                if (_kFactor == value) return;
                _kFactor = value;
                _kFactorNumeric = double.NaN;   // invalidate cache
                OnPropertyChanged(nameof(KFactor));
                OnTextChanged();
            }
        }

        public Visibility SetButtonVisibility { get => _setButtonVisibility; set { _setButtonVisibility = value; OnPropertyChanged(nameof(SetButtonVisibility)); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        public System.Windows.FontWeight RowFontWeight { get => _rowFontWeight; set { _rowFontWeight = value; OnPropertyChanged(nameof(RowFontWeight)); } }

        public double LevelNumeric
        {
            get
            {
                // Parsed once per change through RegexFloatMatch.IsFloat. Rejected text caches 0
                // rather than NaN, so later reads skip parsing until Level changes.
                if (double.IsNaN(_levelNumeric))
                    _levelNumeric = RegexFloatMatch.IsFloat(_level, out double v) ? v : 0;
                return _levelNumeric;
            }
        }

        public double KFactorNumeric
        {
            get
            {
                if (double.IsNaN(_kFactorNumeric))
                    _kFactorNumeric = RegexFloatMatch.IsFloat(_kFactor, out double v) ? v : 0;
                return _kFactorNumeric;
            }
        }

        /// <summary>
        /// Not a notifying property, so bindings are not told when IsSet changes.
        /// </summary>
        public bool IsSet { get; set; }

        // True once the user has pressed "Set" at least once on this row.
        public bool HasCommittedValue => _committedLevel != null && _committedKFactor != null;

        // Last committed (Set-button pressed) values - null if never committed.
        public string CommittedLevelText => _committedLevel;
        /// <summary>
        /// Unlike the numeric forms below, these return the raw string, so a caller can tell a
        /// committed "0" apart from text that only fell back to 0.
        /// </summary>
        public string CommittedKFactorText => _committedKFactor;

        // Numeric forms with 0-fallback.
        public double CommittedLevelNumeric
        {
            get
            {
                // Commit resets this cache, so it is reparsed after each Set; edits to Level alone
                // never touch it.
                if (double.IsNaN(_committedLevelNumeric))
                    _committedLevelNumeric = RegexFloatMatch.IsFloat(_committedLevel, out double v) ? v : 0;
                return _committedLevelNumeric;
            }
        }

        public double CommittedKFactorNumeric
        {
            get
            {
                if (double.IsNaN(_committedKFactorNumeric))
                    _committedKFactorNumeric = RegexFloatMatch.IsFloat(_committedKFactor, out double v) ? v : 0;
                return _committedKFactorNumeric;
            }
        }

        public ICommand SetKFactorCommand    { get; }
        public ICommand DeleteKFactorCommand { get; }

        private void OnTextChanged()
        {
            // Only the row's visual state and IsSet change here; the committed snapshot is left
            // intact.
            IsSet               = false;
            SetButtonVisibility  = Visibility.Visible;
            RowFontWeight        = System.Windows.FontWeights.Normal;
        }

        /// <summary>Called by the parent when Set is pressed.</summary>
        public void Commit()
        {
            // If Level or KFactor was never assigned, the null is copied too, and
            // HasCommittedValue stays false after this call.
            _committedLevel       = _level;
            _committedKFactor      = _kFactor;
            _committedLevelNumeric = double.NaN;
            _committedKFactorNumeric = double.NaN;
            IsSet                = true;
            SetButtonVisibility  = Visibility.Hidden;
            RowFontWeight        = System.Windows.FontWeights.Bold;
        }
    }
}
