/*
 * Lets the user reorder a ListView's rows by dragging. A press records the point and the row's
 * item, a move past the system drag distance starts the drag, and the drop moves that item within
 * the ObservableCollection. Data travels keyed by typeof(T), so drops of other data, such as
 * files, find nothing here.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoChrome.Utilities
{
    /// <summary>
    /// Dragging a row of the ListView onto another moves its item within the ObservableCollection
    /// that the ListView shows. Other drops, such as files, are left to the ListView's own handlers.
    /// </summary>
    class ListViewDragDropManager<T> where T : class
    {
        private readonly ListView _listView;
        private Point _dragStart;
        private T _draggedItem;

        public ListViewDragDropManager(ListView listView)
        {
            _listView = listView;
            _listView.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            _listView.PreviewMouseMove += OnPreviewMouseMove;
            _listView.Drop += OnDrop;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(_listView);
            // Null when the press is not on a row, such as on a header or empty space, so no drag
            // follows.
            _draggedItem = ItemAt(e.OriginalSource);
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            var moved = e.GetPosition(_listView) - _dragStart;
            // The drag starts only while the left button is still down and the pointer has left
            // the minimum drag box on at least one axis.
            if (_draggedItem == null || e.LeftButton != MouseButtonState.Pressed
                || (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }

            var draggedItem = _draggedItem;
            // Cleared before DoDragDrop, so one press starts at most one drag even if more move
            // events arrive.
            _draggedItem = null;
            DragDrop.DoDragDrop(_listView, new DataObject(typeof(T), draggedItem), DragDropEffects.Move);
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            var draggedItem = e.Data.GetData(typeof(T)) as T;
            var targetItem = ItemAt(e.OriginalSource);
            var items = _listView.ItemsSource as ObservableCollection<T>;
            if (draggedItem != null && targetItem != null && items != null)
            {
                // The dragged item takes the target's index and the rows between shift. For
                // example, with A, B, C, D, dropping A on C gives Move(0, 2), which leaves B, C,
                // A, D.
                items.Move(items.IndexOf(draggedItem), items.IndexOf(targetItem));
            }
        }

        private T ItemAt(object element)
        {
            // Walks up from the element under the pointer to the row that holds it, and takes that
            // row's item.
            var container = ItemsControl.ContainerFromElement(_listView, element as DependencyObject) as ListViewItem;
            return container?.DataContext as T;
        }
    }
}
