/*
 * Backs the offset dialog with the entered offset text, its unit and a checkbox flag, and raises
 * PropertyChanged on every set so that bindings refresh. The OK command parses the text as a
 * number and passes the unit and value to the page's OffsetProfile before it closes the dialog.
 * Text that is not a number shows a message and leaves the dialog open. Cancel closes the dialog
 * without touching the page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace ChannelProfileConfig
{
	public class ChannelProfile_OffsetProfileWindow_ViewModel : INotifyPropertyChanged
	{
		//Main Data:
		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		private string _value;
		public string Value
		{
			get { return _value; }
			set
			{
				_value = value;
				OnPropertyChanged("Value");
			}
		}
		private string _unit;
		public string Unit
		{
			get { return _unit; }
			set
			{
				_unit = value;
				OnPropertyChanged("Unit");
			}
		}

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

		public ObservableCollection<string> Units { get; } = new ObservableCollection<string>() { "mm", "cm", "m", "ft", "in" };



		//Functionality:
		private MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
		private ChannelProfile_OffsetProfileWindow Win;
		private ChannelProfilePage Page;

		public ICommand OkClickedCommand { get; private set; }
		public ICommand CancelClickedCommand { get; private set; }

		public ChannelProfile_OffsetProfileWindow_ViewModel(ChannelProfile_OffsetProfileWindow win, ChannelProfilePage page)
		{
			Win = win;
			Page = page;

			// The dialog starts at zero, in the unit currently selected in the main window.
			Value = "0";
			Unit = mw.SelectedUnit;

			OkClickedCommand = new RelayCommand(param => this.OkClicked());
			CancelClickedCommand = new RelayCommand(param => this.CancelClicked());
		}

		private void OkClicked()
		{
			double valueNumeric;

			// The numeric check runs first, so the box must still hold a number even when the
			// checkbox causes an empty value to be sent.
			if (RegexFloatMatch.IsFloat(Value, out valueNumeric))
			{
				if (IsChecked)
				{
					//This user entry means that the channel profile is already offset to ZERO (where the first point has y=0)
					Value = "";
				}
				Page.OffsetProfile(Unit, Value);
				
				Win.Close();
				// After the dialog closes, the main window's blur is cleared and the main window
				// is reactivated, the same steps CancelClicked takes.
				mw.Effect = null;
				mw.Activate();
			}
			else
			{
				// The dialog is blurred only while the message shows, then reactivated so the user
				// can correct the entry.
				Win.Effect = new BlurEffect();
				MessageBoxWindow.Show("", $"Offset value must be a number!");
				Win.Effect = null;
				Win.Activate();
			}
			
		}

		private void CancelClicked()
		{
			Win.Close();
			mw.Effect = null;
			mw.Activate();
		}
	}
}
