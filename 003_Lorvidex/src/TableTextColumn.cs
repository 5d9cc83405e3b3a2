/*
 * When an edit in this column is cancelled, copies the row's values, puts back the unedited text
 * (or "" if it is not a string) at ValueIndex, and assigns the new array before the normal cancel
 * runs.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorvidex {
internal sealed class TableTextColumn:DataGridTextColumn
{
    internal int ValueIndex{get;set;}
    // Restore this cell's own original value.
    protected override void CancelCellEdit(FrameworkElement editingElement,object uneditedValue)
    {
        var row=editingElement.DataContext as TableReviewRow;
        if(row!=null&&ValueIndex>=0&&ValueIndex<row.Values.Length)
        {
            var values=row.Values.ToArray();values[ValueIndex]=uneditedValue as string??"";row.Values=values;
        }
        base.CancelCellEdit(editingElement,uneditedValue);
    }
}
}
