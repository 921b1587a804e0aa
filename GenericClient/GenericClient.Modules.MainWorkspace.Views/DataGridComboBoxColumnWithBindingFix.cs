/*
 * Extends the DataGrid combo box column so that each display and editing element it generates gets
 * the ItemsSource binding that was set on the column. Both generator overrides call the base
 * implementation first and then copy the binding onto the element that comes back.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace GenericClient.Modules.MainWorkspace.Views
    {
    public class DataGridComboBoxColumnWithBindingFix : DataGridComboBoxColumn
        {
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
            {
            FrameworkElement element = base.GenerateEditingElement(cell, dataItem);
            CopyItemsSource(element);
            return element;
            }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
            {
            FrameworkElement element = base.GenerateElement(cell, dataItem);
            CopyItemsSource(element);
            return element;
            }

        private void CopyItemsSource(FrameworkElement element)
            {
            // The binding object is copied rather than its current value, so the element evaluates
            // the binding itself and follows later changes to the source.
            BindingOperations.SetBinding(element, ItemsControl.ItemsSourceProperty, BindingOperations.GetBinding(this, ItemsControl.ItemsSourceProperty));
            }
        }
    }
