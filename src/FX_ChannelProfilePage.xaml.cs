/*
 * Code-behind for a WPF page with two matching scrollable lists, coordinates and k-factors, each
 * an ItemsControl inside an outer ScrollViewer. When a list loads, its inner ScrollViewer is found
 * in the visual tree and cached, and its ScrollChanged events keep an external scrollbar and the
 * view model's ellipsis visibilities in step. Moving the external scrollbar scrolls the inner
 * viewer. Mouse-wheel handlers pass wheel input between the inner and outer viewers depending on
 * whether the inner one is at an edge. Point clicks hand selection to the view model, and the
 * public scroll methods bring a row into view or return to the top; they do nothing until the
 * Loaded handler has cached a viewer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MathNet.Numerics.Distributions;
using System.Windows.Media.Effects;


namespace ChannelProfileConfig
{
    public partial class FX_ChannelProfilePage : Page
    {
        /// <summary>
        /// Created in the constructor with a reference to this page and also used as the
        /// DataContext; every handler and scroll method reads or writes it.
        /// </summary>
        public FX_ChannelProfilePage_ViewModel VM;
        public bool ProfileGetSetInProgress = false;
        /// <summary>
        /// Stays null until the matching Loaded handler finds a ScrollViewer; the scrollbar
        /// handler, scroll-into-view and reset all check for null first.
        /// </summary>
        private ScrollViewer _coordinatesInnerScrollViewer;
        private ScrollViewer _kFactorInnerScrollViewer;
        /// <summary>
        /// Row positions in ScrollCoordinateRowIntoView are computed from this fixed height, so it
        /// has to match the rendered row height or the target offsets drift.
        /// </summary>
        private const double CoordinateRowHeight = 20;
        private const double KFactorRowHeight = 20;

        public FX_ChannelProfilePage()
        {
            this.InitializeComponent();
            // The page passes itself so the view model can reach it.
            VM = new FX_ChannelProfilePage_ViewModel(this);
            this.DataContext = VM;
        }

        #region Coordinates Scroll
        /// <summary>
        /// The ScrollViewer belongs to the ItemsControl's template, so it can only be found by
        /// walking the visual tree after load; if none is found, nothing is cached or subscribed.
        /// </summary>
        private void MiddleCoordinatesItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            var sv = FindVisualChild<ScrollViewer>((DependencyObject)sender);
            if (sv != null)
            {
                _coordinatesInnerScrollViewer = sv;
                sv.ScrollChanged += MiddleCoordinatesScrollViewer_ScrollChanged;
                UpdateCoordinatesScrollBar(sv);
            }
        }

        private void MiddleCoordinatesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sv = (ScrollViewer)sender;
            // Top ellipsis shows once scrolled past 0, and bottom ellipsis shows while more
            // content lies below; when the content fits (ScrollableHeight 0), both collapse.
            VM.TopEllipsisVisibility = sv.VerticalOffset > 0 ? Visibility.Visible : Visibility.Collapsed;
            VM.BottomEllipsisVisibility = sv.VerticalOffset < sv.ScrollableHeight ? Visibility.Visible : Visibility.Collapsed;
            UpdateCoordinatesScrollBar(sv);
        }

        private void UpdateCoordinatesScrollBar(ScrollViewer sv)
        {
            // The scrollbar mirrors the viewer: Maximum is the scrollable range and ViewportSize
            // sizes the thumb in proportion, and the scrollbar is hidden when there is nothing to
            // scroll.
            scrollbar_coordinates.Visibility = sv.ScrollableHeight > 0 ? Visibility.Visible : Visibility.Collapsed;
            scrollbar_coordinates.Maximum = sv.ScrollableHeight;
            scrollbar_coordinates.ViewportSize = sv.ViewportHeight;
            scrollbar_coordinates.Value = sv.VerticalOffset;
        }

        private void ScrollbarCoordinates_Scroll(object sender, ScrollEventArgs e)
        {
            // Changing the offset raises ScrollChanged, which writes the new offset back into the
            // scrollbar's Value.
            _coordinatesInnerScrollViewer?.ScrollToVerticalOffset(e.NewValue);
        }

        /// <summary>
        /// When the inner list is already at the edge in the wheel's direction, the event is
        /// stopped and re-raised on the outer viewer so the page scrolls instead; otherwise the
        /// inner list scrolls itself.
        /// </summary>
        private void CoordinatesItemsControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = FindVisualChild<ScrollViewer>((DependencyObject)sender);
            if (sv == null) return;

            bool scrollingUp = e.Delta > 0;
            bool atTop = sv.VerticalOffset == 0;
            // Uses >= rather than equality so an offset that lands slightly past the range still
            // counts as the bottom.
            bool atBottom = sv.VerticalOffset >= sv.ScrollableHeight;

            if ((scrollingUp && atTop) || (!scrollingUp && atBottom))
            {
                e.Handled = true;
                // A new event is raised because the original is now handled; it is given the
                // bubbling MouseWheelEvent, not the preview one.
                scrollviewer_coordinates.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent
                });
            }
        }

        /// <summary>
        /// The outer viewer's preview runs before the inner one's, so while the inner list can
        /// still move it takes the wheel and forwards it inward. For example, with the inner offset
        /// at 40 of 100, a downward wheel scrolls the inner list.
        /// </summary>
        private void OuterScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var innerSv = FindVisualChild<ScrollViewer>(itemsControl_coordinates);
            if (innerSv == null) return;

            bool scrollingUp = e.Delta > 0;
            bool atTop = innerSv.VerticalOffset == 0;
            bool atBottom = innerSv.VerticalOffset >= innerSv.ScrollableHeight;

            if ((scrollingUp && !atTop) || (!scrollingUp && !atBottom))
            {
                e.Handled = true;
                innerSv.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent
                });
            }
        }
        #endregion

        #region K-Factor ScrollBar

        /// <summary>
        /// Same arrangement as the coordinates list, applied to the k-factor ItemsControl and
        /// scrollbar.
        /// </summary>
        private void MiddleKFactorItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            var sv = FindVisualChild<ScrollViewer>((DependencyObject)sender);
            if (sv != null)
            {
                _kFactorInnerScrollViewer = sv;
                sv.ScrollChanged += MiddleKFactorScrollViewer_ScrollChanged;
                UpdateKFactorScrollBar(sv);
            }
        }

        private void MiddleKFactorScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sv = (ScrollViewer)sender;
            VM.TopKFactorEllipsisVisibility = sv.VerticalOffset > 0 ? Visibility.Visible : Visibility.Collapsed;
            VM.BottomKFactorEllipsisVisibility = sv.VerticalOffset < sv.ScrollableHeight ? Visibility.Visible : Visibility.Collapsed;
            UpdateKFactorScrollBar(sv);
        }

        private void UpdateKFactorScrollBar(ScrollViewer sv)
        {
            scrollbar_kFactor.Visibility = sv.ScrollableHeight > 0 ? Visibility.Visible : Visibility.Collapsed;
            scrollbar_kFactor.Maximum = sv.ScrollableHeight;
            scrollbar_kFactor.ViewportSize = sv.ViewportHeight;
            scrollbar_kFactor.Value = sv.VerticalOffset;
        }

        private void ScrollbarKFactor_Scroll(object sender, ScrollEventArgs e)
        {
            _kFactorInnerScrollViewer?.ScrollToVerticalOffset(e.NewValue);
        }

        private void KFactorItemsControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = FindVisualChild<ScrollViewer>((DependencyObject)sender);
            if (sv == null) return;

            bool scrollingUp = e.Delta > 0;
            bool atTop = sv.VerticalOffset == 0;
            bool atBottom = sv.VerticalOffset >= sv.ScrollableHeight;

            if ((scrollingUp && atTop) || (!scrollingUp && atBottom))
            {
                e.Handled = true;
                scrollviewer_kFactor.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent
                });
            }
        }

        /// <summary>
        /// Forwards to the k-factor inner viewer while it can still move in the wheel's direction,
        /// matching the coordinates outer handler.
        /// </summary>
        private void OuterKFactorScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var innerSv = FindVisualChild<ScrollViewer>(itemsControl_kFactor);
            if (innerSv == null) return;

            bool scrollingUp = e.Delta > 0;
            bool atTop = innerSv.VerticalOffset == 0;
            bool atBottom = innerSv.VerticalOffset >= innerSv.ScrollableHeight;

            if ((scrollingUp && !atTop) || (!scrollingUp && !atBottom))
            {
                e.Handled = true;
                innerSv.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent
                });
            }
        }
        #endregion

        #region Coordinates Point Selection

        private void CoordinatePoint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks whose element has a CoordinatePointViewModel as its DataContext select
            // anything; all others are ignored.
            var point = (sender as FrameworkElement)?.DataContext as CoordinatePointViewModel;
            if (point == null) return;

            VM.SelectCoordinatePoint(point);
        }

        public void ScrollCoordinateRowIntoView(FX_ChannelProfilePage_CoordinatesRow_ViewModel row)
        {
            // Does nothing before Loaded, while the list is hidden, or for a row that is not in
            // MiddleCoordinates.
            if (row == null || _coordinatesInnerScrollViewer == null) return;
            if (VM.ScrollviewerCoordinatesVisiblity != Visibility.Visible) return;

            int rowIndex = VM.MiddleCoordinates.IndexOf(row);
            if (rowIndex < 0) return;

            var sv = _coordinatesInnerScrollViewer;
            // The viewport is taken as the view model's maximum height, not sv.ViewportHeight, so
            // the math assumes the list is at full height.
            double viewportHeight = VM.MiddleCoordinatesMaxHeight;
            double totalContentHeight = VM.MiddleCoordinates.Count * CoordinateRowHeight;
            double maxScroll = Math.Max(0, totalContentHeight - viewportHeight);

            double rowTop = rowIndex * CoordinateRowHeight;
            double rowBottom = rowTop + CoordinateRowHeight;
            double currentOffset = sv.VerticalOffset;
            bool fullyVisible = rowTop >= currentOffset && rowBottom <= currentOffset + viewportHeight;

            if (fullyVisible)
                return;

            // Centers the row, then clamps to [0, maxScroll]. For example, with 30 rows and
            // viewport 100, row 10 gives 200+10-50=160, which lies within maxScroll 500; row 1
            // gives -20, which clamps to 0.
            double targetOffset = rowTop + CoordinateRowHeight / 2 - viewportHeight / 2;
            targetOffset = Math.Max(0, Math.Min(targetOffset, maxScroll));
            sv.ScrollToVerticalOffset(targetOffset);
        }

        public void ResetCoordinatesScroll()
        {
            _coordinatesInnerScrollViewer?.ScrollToVerticalOffset(0);
        }
        #endregion

        #region K-Factor Point Selection
        private void KFactorPoint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var point = (sender as FrameworkElement)?.DataContext as KFactorPointViewModel;
            if (point == null) return;

            VM.SelectKFactorPoint(point);
        }

        public void ScrollKFactorRowIntoView(FX_ChannelProfilePage_KFactorRow_ViewModel row)
        {
            if (row == null || _kFactorInnerScrollViewer == null) return;
            if (VM.ScrollviewerKfactorsVisiblity != Visibility.Visible) return;

            // A row that is not found returns -1 and stops here before any offset is computed.
            int rowIndex = VM.MiddleKFactors.IndexOf(row);
            if (rowIndex < 0) return;

            var sv = _kFactorInnerScrollViewer;
            // Like the coordinates case, the viewport height comes from the view model's maximum
            // height.
            double viewportHeight = VM.MiddleKFactorsMaxHeight;
            double totalContentHeight = VM.MiddleKFactors.Count * KFactorRowHeight;
            double maxScroll = Math.Max(0, totalContentHeight - viewportHeight);

            double rowTop = rowIndex * KFactorRowHeight;
            double rowBottom = rowTop + KFactorRowHeight;
            double currentOffset = sv.VerticalOffset;
            bool fullyVisible = rowTop >= currentOffset && rowBottom <= currentOffset + viewportHeight;

            if (fullyVisible)
                return;

            // Centers the row in the viewport; the next line keeps the offset inside the
            // scrollable range.
            double targetOffset = rowTop + KFactorRowHeight / 2 - viewportHeight / 2;
            targetOffset = Math.Max(0, Math.Min(targetOffset, maxScroll));
            sv.ScrollToVerticalOffset(targetOffset);
        }

        public void ResetKFactorsScroll()
        {
            // Does nothing if the k-factor viewer has not been cached yet.
            _kFactorInnerScrollViewer?.ScrollToVerticalOffset(0);
        }
        #endregion
        /// <summary>
        /// Depth-first search that checks all of a child's descendants before its next sibling and
        /// returns the first match; the parent itself is never tested, and null means no match.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result) return result;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

    }
}
