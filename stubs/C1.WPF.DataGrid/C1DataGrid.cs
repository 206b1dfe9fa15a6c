// Stand-in for ComponentOne's C1DataGrid (not served): a plain control that holds a WPF DataGrid
// and gives it the C1 members the phonebook page uses: ItemsSource, CanUserAddRows, SelectedItem,
// SelectedItems (an array), Selection.SelectedCells, and the C1 events BeginningEdit,
// CommittingNewRow (a new row is about to be stored; Cancel drops it) and CommittedEdit (an edit
// of an existing row was stored). Columns are generated from the items' properties, headed by
// the property names. KeyDown is the element's own (keys bubble up from the grid).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF.DataGrid")]

namespace C1.WPF.DataGrid
{
    public class C1DataGrid : Decorator
    {
        private readonly System.Windows.Controls.DataGrid _grid;

        public event EventHandler<DataGridBeginningEditEventArgs> BeginningEdit;

        public event EventHandler<DataGridEndingNewRowEventArgs> CommittingNewRow;

        public event EventHandler<DataGridCellEventArgs> CommittedEdit;

        public C1DataGrid()
        {
            _grid = new System.Windows.Controls.DataGrid();
            _grid.AutoGenerateColumns = true;
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            _grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
            _grid.BeginningEdit += OnGridBeginningEdit;
            _grid.RowEditEnding += OnGridRowEditEnding;
            _grid.CellEditEnding += OnGridCellEditEnding;
            Child = _grid;
            Selection = new DataGridSelection(_grid);
        }

        public IEnumerable ItemsSource
        {
            get { return _grid.ItemsSource; }
            set { _grid.ItemsSource = value; }
        }

        public bool CanUserAddRows
        {
            get { return _grid.CanUserAddRows; }
            set { _grid.CanUserAddRows = value; }
        }

        public object SelectedItem
        {
            get { return _grid.SelectedItem; }
            set { _grid.SelectedItem = value; }
        }

        /// <summary>
        /// The items of the selected rows and cells, each once, the new-row placeholder left out.
        /// </summary>
        public object[] SelectedItems
        {
            get
            {
                return _grid.SelectedCells.Select(x => x.Item)
                    .Concat(_grid.SelectedItems.Cast<object>())
                    .Where(x => x != null && x != System.Windows.Data.CollectionView.NewItemPlaceholder)
                    .Distinct().ToArray();
            }
        }

        public DataGridSelection Selection { get; private set; }

        private void OnGridBeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            if (BeginningEdit != null)
                BeginningEdit(this, new DataGridBeginningEditEventArgs());
        }

        private void OnGridRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit || !e.Row.IsNewItem)
                return;
            // The row's cells are committed to the item before the row ends, so the handler sees
            // the typed values.
            DataGridEndingNewRowEventArgs args = new DataGridEndingNewRowEventArgs(new DataGridRow(e.Row.Item));
            if (CommittingNewRow != null)
                CommittingNewRow(this, args);
            if (args.Cancel)
            {
                e.Cancel = true;
                // Drops the new item instead of leaving the row in edit mode.
                Dispatcher.BeginInvoke(new Action(() => _grid.CancelEdit(DataGridEditingUnit.Row)), DispatcherPriority.Background);
            }
        }

        private void OnGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit || e.Row.IsNewItem)
                return;
            // Raised once the value has been written to the item (after this event returns).
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (CommittedEdit != null)
                    CommittedEdit(this, new DataGridCellEventArgs());
            }), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The grid's current selection.
    /// </summary>
    public class DataGridSelection
    {
        private readonly System.Windows.Controls.DataGrid _grid;

        internal DataGridSelection(System.Windows.Controls.DataGrid grid)
        {
            _grid = grid;
        }

        public IList<DataGridCell> SelectedCells
        {
            get
            {
                return _grid.SelectedCells
                    .Where(x => x.Item != null && x.Item != System.Windows.Data.CollectionView.NewItemPlaceholder)
                    .Select(x => new DataGridCell(new DataGridRow(x.Item), new DataGridColumn(x.Column)))
                    .ToList();
            }
        }
    }

    public class DataGridRow
    {
        public DataGridRow(object dataItem)
        {
            DataItem = dataItem;
        }

        public object DataItem { get; private set; }
    }

    public class DataGridColumn
    {
        private readonly System.Windows.Controls.DataGridColumn _column;

        public DataGridColumn(System.Windows.Controls.DataGridColumn column)
        {
            _column = column;
        }

        /// <summary>
        /// The column's header text.
        /// </summary>
        public string GetColumnText()
        {
            return _column == null || _column.Header == null ? string.Empty : _column.Header.ToString();
        }
    }

    public class DataGridCell
    {
        public DataGridCell(DataGridRow row, DataGridColumn column)
        {
            Row = row;
            Column = column;
        }

        public DataGridRow Row { get; private set; }

        public DataGridColumn Column { get; private set; }
    }

    /// <summary>A cell is about to be edited (the page's handler reads nothing from it, so it carries nothing).</summary>
    public class DataGridBeginningEditEventArgs : EventArgs
    {
    }

    public class DataGridEndingNewRowEventArgs : EventArgs
    {
        public DataGridEndingNewRowEventArgs(DataGridRow newRow)
        {
            NewRow = newRow;
        }

        public DataGridRow NewRow { get; private set; }

        public bool Cancel { get; set; }
    }

    /// <summary>A cell edit was stored (the page's handler reads nothing from it, so it carries nothing).</summary>
    public class DataGridCellEventArgs : EventArgs
    {
    }
}
