using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Attached property que hace que cualquier DataGrid abra sus columnas
    /// de edición (ComboBox / CheckBox) de un solo click — cambio local,
    /// autocontenido, sin tocar las vistas. Uso (por DataGrid):
    ///     &lt;DataGrid src:DataGridSingleClickEdit.IsEnabled="True" ...&gt;
    /// </summary>
    public static class DataGridSingleClickEdit
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(DataGridSingleClickEdit),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) =>
            (bool)obj.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject obj, bool value) =>
            obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting the property on anything other than a DataGrid is silently ignored.
            var grid = d as DataGrid;
            if (grid == null) return;

            // Desengancha siempre antes de (re)enganchar — evita handlers
            // duplicados si el DataGrid o su plantilla se re-cargan.
            grid.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            grid.PreparingCellForEdit       -= OnPreparingCellForEdit;

            // Setting False leaves both handlers removed, because the lines above always detach.
            if ((bool)e.NewValue)
            {
                grid.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                grid.PreparingCellForEdit       += OnPreparingCellForEdit;
            }
        }

        /// <summary>
        /// Un click en una celda ComboBox/CheckBox normalmente solo la
        /// selecciona; el editor no recibe el foco ni abre sin un segundo
        /// click. Se fuerza el foco, selección y modo Edit en el mismo
        /// evento del mouse, sin modificar columnas ni datos.
        ///
        /// OJO: para el ComboBox el CommitEdit() NO se llama aquí. Este
        /// click solo abre el dropdown; la confirmación se hace cuando el
        /// usuario elige una opción (ver OnPreparingCellForEdit).
        /// </summary>
        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The Preview event tunnels down, so this runs before the cell's own click handling.
            var dataGrid = (DataGrid)sender;
            var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
            // Cells already in edit mode are left alone so clicks inside the open editor reach it
            // normally.
            if (cell == null || cell.IsEditing || cell.IsReadOnly || dataGrid.IsReadOnly)
                return;

            bool isCombo = cell.Column is DataGridComboBoxColumn;
            if (!isCombo && !(cell.Column is DataGridCheckBoxColumn))
                return;

            // Focus and selection are set before CurrentCell and BeginEdit because BeginEdit acts
            // on the current cell.
            if (!cell.IsFocused) cell.Focus();
            if (dataGrid.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                var row = FindAncestor<DataGridRow>(cell);
                if (row != null && !row.IsSelected) row.IsSelected = true;
            }
            else if (!cell.IsSelected)
            {
                cell.IsSelected = true;
            }

            dataGrid.CurrentCell = new DataGridCellInfo(cell);
            // Passing the mouse event lets the column see the click that started editing.
            if (!dataGrid.BeginEdit(e)) return;  // dejar que el flujo normal siga si no pudo entrar a edit
            // Marked handled only after edit mode is entered. Otherwise the grid's default click
            // handling still runs.
            e.Handled = true;

            if (isCombo)
            {
                // Click en el botón desplegable del ComboBox — abrir de
                // inmediato (a la primera). NO hacer CommitEdit aquí —
                // espera al evento de cambio de selección real.
                dataGrid.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Deferred to Input priority so the editing template has produced its ComboBox
                    // before it is searched for.
                    var combo = FindDescendant<ComboBox>(cell);
                    if (combo != null) combo.IsDropDownOpen = true;
                }), DispatcherPriority.Input);
            }
            else
            {
                // CheckBox: no tiene dropdown que esperar — hacer commit
                // inmediato ya que el estado es completo de inmediato.
                dataGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            }
        }

        /// <summary>
        /// Click único confirma la selección del dropdown. El ComboBox sí
        /// adelanta su SelectedItem al seleccionar, pero el DataGrid NO
        /// guarda el valor (escribe el binding) hasta que termina la
        /// edición, lo que normalmente ocurre con un segundo click o
        /// cambiando de fila. Aquí, en cuanto el usuario cambia la selección
        /// del combo, se confirma la celda y la fila de un solo click.
        /// El handler se desengancha tras la primera confirmación para no
        /// repetirla en cambios posteriores.
        /// </summary>
        private static void OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Raised for every cell entering edit; only ComboBox editors get the handler. A new
            // handler is attached each time editing starts.
            var combo = e.EditingElement as ComboBox;
            if (combo == null) return;

            var grid = (DataGrid)sender;
            SelectionChangedEventHandler handler = null;
            handler = (s, args) =>
            {
                // A cleared selection raises the event with no added items.
                if (args.AddedItems.Count == 0) return;              // no es una selección real
                if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin) return; // selección programática, no del usuario

                // Unsubscribed before the commit, so the selection change it may cause cannot run
                // this handler again.
                combo.SelectionChanged -= handler;
                // Diferido al nivel Background: el commit se hace después
                // de que el combo termine de procesar la selección.
                grid.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Confirma primero la celda y después la fila.
                    grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                    // The row commit ends the row's edit transaction. Without it the item stays in
                    // row edit mode until the user leaves the row.
                    grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                }), DispatcherPriority.Background);
            };
            combo.SelectionChanged += handler;
        }

        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // The click source can be a non-Visual element such as a text Run.
            // VisualTreeHelper.GetParent does not accept those, so the logical parent is used for
            // them.
            while (current != null && !(current is T))
                current = (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            return current as T;
        }

        /// <summary>
        /// Depth-first in child order; the first match wins. A null parent returns null.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;

                var found = FindDescendant<T>(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
