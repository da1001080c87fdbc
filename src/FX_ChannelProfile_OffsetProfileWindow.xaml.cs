/*
 * Shows a dialog that reads an offset value and unit and hands them to the channel profile page's
 * view model. The window calls MainWindowBlocker.Block, sets the main window as its owner, and
 * binds to a view model holding the typed text, the chosen unit and a checkbox state. OK checks
 * that the text parses as a float, then calls OffsetPoints, closes the dialog, clears the main
 * window's Effect and reactivates it. Cancel closes and restores the main window the same way but
 * never calls OffsetPoints.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace ChannelProfileConfig
{
    public class FX_ChannelProfile_OffsetProfileWindow_ViewModel : INotifyPropertyChanged
    {
        private string _value;
        public string Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged("Value"); }
        }

        private string _unit;
        public string Unit
        {
            get { return _unit; }
            set { _unit = value; OnPropertyChanged("Unit"); }
        }

        public ObservableCollection<string> Units { get; } = new ObservableCollection<string> { "mm", "cm", "m", "ft", "in" };
        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }



        FX_ChannelProfile_OffsetProfileWindow Win;
        private MainWindow mw = (MainWindow)App.Current.MainWindow;
        FX_ChannelProfilePage_ViewModel VM;

        public ICommand OkClickedCommand { get; private set; }
        public ICommand CancelClickedCommand { get; private set; }

        public FX_ChannelProfile_OffsetProfileWindow_ViewModel(FX_ChannelProfile_OffsetProfileWindow win, FX_ChannelProfilePage_ViewModel vm)
        {
            Win = win;
            VM = vm;
            // Value starts at "0", so pressing OK right away passes the check and sends a zero
            // offset.
            Value = "0";
            Unit = vm.Unit;
            OkClickedCommand = new RelayCommand(_ => OkClicked());
            CancelClickedCommand = new RelayCommand(_ => CancelClicked());
        }

        void OkClicked()
        {
            double offset;
            if (RegexFloatMatch.IsFloat(Value, out offset))
            {
                // The text must still parse as a number, but when the checkbox is set OffsetPoints
                // gets an empty string instead of the typed value.
                if (IsChecked) Value = "";
                VM.OffsetPoints(Unit, Value);

                // Since the dialog may leave an effect on the main window, it is cleared and focus
                // handed back after Close.
                Win.Close();
                mw.Effect = null;
                mw.Activate();
            }
            else
            {
                // The blur lasts only while the message box is up; the dialog then stays open for
                // another try.
                Win.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Offset value must be a number!");
                Win.Effect = null;
                Win.Activate();
            }
        }


        void CancelClicked()
        {
            Win.Close();
            mw.Effect = null;
            mw.Activate();
        }
    }


    /// <summary>
    /// Interaction logic for FX_ChannelProfile_OffsetProfileWindow.xaml
    /// </summary>
    public partial class FX_ChannelProfile_OffsetProfileWindow : Window
    {
        FX_ChannelProfile_OffsetProfileWindow_ViewModel VM;

        public FX_ChannelProfile_OffsetProfileWindow(FX_ChannelProfilePage_ViewModel fX_ChannelProfilePage_ViewModel)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
            Owner = mw;
            // The view model gets this window so its commands can close it.
            VM = new FX_ChannelProfile_OffsetProfileWindow_ViewModel(this, fX_ChannelProfilePage_ViewModel);
            DataContext = VM;

        }

        private MainWindow mw = (MainWindow)App.Current.MainWindow;
    }
}
