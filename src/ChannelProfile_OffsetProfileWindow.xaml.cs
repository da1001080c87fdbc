/*
 * Code-behind for the offset dialog: it sets the main window as owner, blocks it, and binds to a
 * view model that receives this window and the calling channel profile page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ChannelProfileConfig
{
	/// <summary>
	/// Interaction logic for ChannelProfile_OffsetProfileWindow.xaml
	/// </summary>
	public partial class ChannelProfile_OffsetProfileWindow : Window
	{
		private ChannelProfile_OffsetProfileWindow_ViewModel VM;
		private MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

		public ChannelProfile_OffsetProfileWindow(ChannelProfilePage channelProfilePage)
		{
			InitializeComponent();
			MainWindowBlocker.Block(this);

			this.Owner = mw;
			// The view model keeps this window so that its commands can close it.
			VM = new ChannelProfile_OffsetProfileWindow_ViewModel(this, channelProfilePage);
			this.DataContext = VM;
		}
	}
}
