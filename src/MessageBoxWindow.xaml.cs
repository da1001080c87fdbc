/*
 * Shows a modal message box over the main window and returns which button closed it, as this
 * class's own MessageBoxResult. Every public Show overload ends in the private five-argument Show.
 * That method allows one box at a time through the static _messageBox and sets the title, text,
 * buttons and icon on that instance. It then blurs the main window and blocks in ShowDialog.
 * Button_Click writes the static _result and closes the window, and the private Show returns that
 * value once ShowDialog ends. The box is centred on Loaded and its default button focused on
 * ContentRendered, both after this setup has run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for MessageBoxWindow.xaml
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        /// <summary>
        /// The one box currently open, or null. It is the reentrancy guard for the private Show and
        /// the instance the static helpers configure, so it must be assigned before
        /// SetVisibilityOfButtons and SetImageOfMessageBox run.
        /// </summary>
        private static MessageBoxWindow _messageBox;
        /// <summary>
        /// Read when the type is first used and read again in every constructor; Show and
        /// Button_Click set and clear the blur Effect on this window.
        /// </summary>
        private static MainWindow mw = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Static; reset to None for each box, so a box closed without a button returns None.
        /// </summary>
        private static MessageBoxResult _result = MessageBoxResult.No;
        private static int _selectedIndex = 0;
        /// <summary>
        /// Chosen by SetVisibilityOfButtons, but focused only in ContentRendered, once the window
        /// has been shown and rendered.
        /// </summary>
        private Button _pendingFocusButton;
        /// <summary>
        /// True only when a caller passes an explicit owner; MessageBoxWindow_MouseDown then
        /// refuses to drag the window.
        /// </summary>
        private bool fixedPosition = false;

        #region Constructors

        public MessageBoxWindow()
        {
            InitializeComponent();
            // Default owner; the private Show may replace it before ShowDialog, and Loaded centres
            // over whichever owner is set by then.
            Owner = Application.Current.MainWindow;
            mw = (MainWindow)Application.Current.MainWindow;
            this.Loaded += MessageBoxWindow_Loaded;
            this.ContentRendered += MessageBoxWindow_ContentRendered;
        }

        private void MessageBoxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null)
            {
                // Centres the box on its owner, e.g. owner Left 100 and ActualWidth 800 with a box
                // 400 wide give Left = 100 + (800 − 400) / 2 = 300; Top is worked out the same way
                // from the heights.
                this.Left = Owner.Left + (Owner.ActualWidth - this.ActualWidth) / 2;
                this.Top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
            }
        }

        private void MessageBoxWindow_ContentRendered(object sender, EventArgs e)
        {
            // Null-conditional because the field stays null for a box that was not configured
            // through Show.
            _pendingFocusButton?.Focus();
        }
        #endregion

        /// <summary>
        /// Inside this class these four nested enums hide the System.Windows types of the same
        /// names, so Show takes and returns these values, not the WPF ones.
        /// </summary>
        public enum MessageBoxType
        {
            ConfirmationWithYesNo = 0,
            ConfirmationWithYesNoCancel = 1,
            Information = 2,
            Error = 3,
            Warning = 4,
        }

        public enum MessageBoxResult
        {
            None = 0,
            OK = 1,
            Cancel = 2,
            Yes = 6,
            No = 7,
            Discard = 8,
            Keep = 9,
            ContactRalsatra = 10,
            Continue = 11,
        }

        public enum MessageBoxButton
        {
            OK = 0,
            OKCancel = 1,
            YesNoCancel = 3,
            YesNo = 4,
            DiscardKeep = 5,
            ContactRalsatraContinue = 6,
        }

        public enum MessageBoxImage
        {
            Warning = 0,
            Question = 1,
            Information = 2,
            Error = 3,
            None = 4,
        }
        public static MessageBoxResult Show(string caption, string msg, MessageBoxType type, MessageBoxImage image)
        {


            mw.Effect = new BlurEffect();
            // Each preset type maps to a fixed button set and icon and goes through the
            // four-argument overload, which passes no owner; a value outside the five cases
            // returns No without showing a box.
            switch (type)
            {
                case MessageBoxType.ConfirmationWithYesNo:
                    return Show(caption, msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
                case MessageBoxType.ConfirmationWithYesNoCancel:
                    return Show(caption, msg, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                case MessageBoxType.Information:
                    return Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Information);
                    
                case MessageBoxType.Error:
                    return Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Error);
                    
                case MessageBoxType.Warning:
                    return Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                    
                default:
                    return MessageBoxResult.No;
            }
        }

        public static MessageBoxResult Show(string msg)
        {
            // An empty caption makes the private Show collapse the title row; the box has only OK
            // and no icon.
            return Show(String.Empty, msg, MessageBoxButton.OK, MessageBoxImage.None);

        }

        public static MessageBoxResult Show(string caption, string text)
        {
            return Show(caption, text, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button)
        {
            return Show(caption, text, button, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button, MessageBoxImage image)
        {
            // A null owner keeps the main window as owner from the constructor and leaves the box
            // draggable.
            return Show(null, caption, text, button, image);
        }

        public static MessageBoxResult Show(Window owner, string caption, string text, MessageBoxButton button)
        {
            return Show(owner, caption, text, button, MessageBoxImage.None);
        }


        private static MessageBoxResult Show(Window owner, string caption, string text, MessageBoxButton button, MessageBoxImage image)
        {


            // While another box is open, a second call returns None at once and shows nothing.
            if (_messageBox != null)
            {
                return MessageBoxResult.None;
            }

            _messageBox = new MessageBoxWindow();
            // An explicit owner replaces the default and pins the box so it cannot be dragged.
            if (owner != null)
            {
                _messageBox.Owner = owner;
                _messageBox.fixedPosition = true;
            }
            // Only the exact empty string hides the title; any other caption, whitespace included,
            // is shown as given.
            if (caption == "")
            {
                _messageBox.MessageTitle.Visibility = Visibility.Collapsed;
              
            }
            else
            {
                _messageBox.MessageTitle.Text = caption;

            }
            _messageBox.txtMsg.Text = text;



            // Both helpers work on the static _messageBox, so they must run after it is assigned
            // and before ShowDialog shows the window.
            SetVisibilityOfButtons(button);
            SetImageOfMessageBox(image);


            mw.Effect = new BlurEffect();
            _result = MessageBoxResult.None;
            // Blocks until the window closes, so a clicked button has set _result when this
            // returns. The box is released here, however it was closed, and the blur is cleared
            // as well for a box closed by its close button or Alt+F4, which skips Button_Click.
            _messageBox.ShowDialog();
            _messageBox = null;
            mw.Effect = null;

            return _result;
        }

        /// <summary>
        /// Collapses each button outside the requested set and picks the default button: OK for OK,
        /// Cancel for OKCancel and YesNoCancel, No for YesNo, Keep for DiscardKeep, and the first
        /// of its pair for the last set. A button not collapsed here keeps the visibility it
        /// already had, and only the last two sets set their buttons to Visible explicitly.
        /// </summary>
        private static void SetVisibilityOfButtons(MessageBoxButton button)
        {

            switch (button)
            {
                case MessageBoxButton.OK:
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnNo.Visibility = Visibility.Collapsed;
                    _messageBox.btnYes.Visibility = Visibility.Collapsed;
                    _messageBox.btnDiscard.Visibility = Visibility.Collapsed;
                    _messageBox.btnKeep.Visibility = Visibility.Collapsed;
                    _messageBox.btnContactRalsatra.Visibility = Visibility.Collapsed;
                    _messageBox.btnContinue.Visibility = Visibility.Collapsed;


                    _messageBox._pendingFocusButton = _messageBox.btnOk;


                    break;
                case MessageBoxButton.OKCancel:
                    _messageBox.btnNo.Visibility = Visibility.Collapsed;
                    _messageBox.btnYes.Visibility = Visibility.Collapsed;
                    _messageBox.btnDiscard.Visibility = Visibility.Collapsed;
                    _messageBox.btnKeep.Visibility = Visibility.Collapsed;
                    _messageBox.btnContactRalsatra.Visibility = Visibility.Collapsed;
                    _messageBox.btnContinue.Visibility = Visibility.Collapsed;

                    _messageBox._pendingFocusButton = _messageBox.btnCancel;
                    break;
                case MessageBoxButton.YesNo:
                    _messageBox.btnOk.Visibility = Visibility.Collapsed;
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnDiscard.Visibility = Visibility.Collapsed;
                    _messageBox.btnKeep.Visibility = Visibility.Collapsed;
                    _messageBox.btnContactRalsatra.Visibility = Visibility.Collapsed;
                    _messageBox.btnContinue.Visibility = Visibility.Collapsed;

                    _messageBox._pendingFocusButton = _messageBox.btnNo;

                    break;
                case MessageBoxButton.YesNoCancel:
                    _messageBox.btnDiscard.Visibility = Visibility.Collapsed;
                    _messageBox.btnKeep.Visibility = Visibility.Collapsed;
                    _messageBox.btnOk.Visibility = Visibility.Collapsed;
                    _messageBox.btnKeep.Visibility = Visibility.Collapsed;
                    _messageBox.btnContactRalsatra.Visibility = Visibility.Collapsed;
                    _messageBox.btnContinue.Visibility = Visibility.Collapsed;
                    _messageBox._pendingFocusButton = _messageBox.btnCancel;


                    break;
                case MessageBoxButton.DiscardKeep:
                    _messageBox.btnDiscard.Visibility = Visibility.Visible;

                    _messageBox.btnKeep.Visibility = Visibility.Visible;
                    _messageBox.btnOk.Visibility = Visibility.Collapsed;
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnNo.Visibility = Visibility.Collapsed;
                    _messageBox.btnYes.Visibility = Visibility.Collapsed;
                    _messageBox.btnContactRalsatra.Visibility = Visibility.Collapsed;
                    _messageBox.btnContinue.Visibility = Visibility.Collapsed;
                    _messageBox._pendingFocusButton = _messageBox.btnKeep;
                    break;
                case MessageBoxButton.ContactRalsatraContinue:
                    _messageBox.btnContactRalsatra.Visibility = Visibility.Visible;

                    _messageBox.btnContinue.Visibility = Visibility.Visible;
                    _messageBox.btnDiscard.Visibility = Visibility.Collapsed;
                    _messageBox.btnKeep.Visibility = Visibility.Collapsed;
                    _messageBox.btnOk.Visibility = Visibility.Collapsed;
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnNo.Visibility = Visibility.Collapsed;
                    _messageBox.btnYes.Visibility = Visibility.Collapsed;
                    _messageBox._pendingFocusButton = _messageBox.btnContactRalsatra;
                    break;
            }
        }

        private static void SetImageOfMessageBox(MessageBoxImage image)
        {
            // Each of the four icon values maps to its own image file; None, or any other value,
            // hides the image element instead of loading one.
            switch (image)
            {
                case MessageBoxImage.Warning:
                    _messageBox.SetImage("Warning.png");
                    break;
                case MessageBoxImage.Question:
                    _messageBox.SetImage("Question.png");
                    break;
                case MessageBoxImage.Information:
                    _messageBox.SetImage("Information.png");
                    break;
                case MessageBoxImage.Error:
                    _messageBox.SetImage("Error.png");
                    break;
                default:
                    _messageBox.img.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Identifies the clicked button by reference and stores the matching value in the static
        /// _result that the private Show returns; a sender that matches none of the buttons yields
        /// None.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {

            if (sender == btnOk)
            {
                _result = MessageBoxResult.OK;
            }

            else if (sender == btnYes)
            {
                _result = MessageBoxResult.Yes;
            }

            else if (sender == btnNo)
            {
                _result = MessageBoxResult.No;
            }
            else if (sender == btnCancel)
            {
                _result = MessageBoxResult.Cancel;
            }
            else if (sender == btnDiscard)
            {
                _result = MessageBoxResult.Discard;
            }
            else if (sender == btnKeep)
            {
                _result = MessageBoxResult.Keep;
            }
            else if (sender == btnContactRalsatra)
            {
                _result = MessageBoxResult.ContactRalsatra;
            }
            else if (sender == btnContinue)
            {
                _result = MessageBoxResult.Continue;
            }
            else
            {
                _result = MessageBoxResult.None;
            }
            // Blocks the UI thread for about 100 ms before the window closes.
            System.Threading.Tasks.Task.Delay(100).Wait();

            // Close ends the ShowDialog call in the private Show only after this handler returns,
            // so the blur removal and Activate below run first; Show then clears _messageBox and
            // returns _result.
            this.Close();
            mw.Effect = null;
            mw.Activate();
        }

        private void SetImage(string imageName)
        {
            // The file name comes only from SetImageOfMessageBox, giving a path such as
            // /Resources/images/Error.png relative to the application.
            var uri = new Uri(string.Format("/Resources/images/{0}", imageName), UriKind.RelativeOrAbsolute);
            img.Source = new BitmapImage(uri);
        }

        private void MessageBoxWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button drags, and only for a box shown without an explicit owner.
            if (e.ChangedButton == MouseButton.Left && this.fixedPosition == false)
            {
                this.DragMove();

            }
        }
    }
}
