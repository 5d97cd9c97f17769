/*
 * Saves a RadGridView's column widths for the Telerik persistence framework as one custom property
 * and puts them back by position. ProvideValue reads every column's GridLength width into a list
 * when saving, and RestoreValue writes that list back onto the columns in the same order when
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Persistence.Services;

namespace Paprika.Misc
{
    /// <summary>
    /// Stores and restores a RadGridView's column widths, in column order.
    /// </summary>
    public class GridViewCustomPropertyProvider : ICustomPropertyProvider
    {
        public CustomPropertyInfo[] GetCustomProperties()
        {
            return new[] { new CustomPropertyInfo("ColumnWidths", typeof(List<GridLength>)) };
        }

        public void InitializeObject(object context)
        {
        }

        public object InitializeValue(CustomPropertyInfo customPropertyInfo, object context)
        {
            return null;
        }

        public object ProvideValue(CustomPropertyInfo customPropertyInfo, object context)
        {
            return ((RadGridView)context).Columns.Select(c => c.Width).ToList();
        }

        public void RestoreValue(CustomPropertyInfo customPropertyInfo, object context, object value)
        {
            var columns = ((RadGridView)context).Columns;
            var widths = (List<GridLength>)value;
            // Only the overlap is restored. With 5 columns and 3 stored widths, columns 0 to 2 get
            // the stored widths and columns 3 and 4 keep their own. Extra stored widths are
            // dropped.
            for (int i = 0; i < Math.Min(columns.Count, widths.Count); i++)
            {
                columns[i].Width = widths[i];
            }
        }
    }
}
