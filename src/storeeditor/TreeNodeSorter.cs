/*
 * Value converter that wraps a bound list in a ListCollectionView sorted ascending by the property
 * named in the converter parameter, which must therefore be supplied; it works one way only, since
 * ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace storeeditor
{
    public class TreeNodeSorter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var myCollectionView = new ListCollectionView( value as System.Collections.IList );
            var mySortDescription = new System.ComponentModel.SortDescription( parameter.ToString(), System.ComponentModel.ListSortDirection.Ascending );
            myCollectionView.SortDescriptions.Add( mySortDescription );
            return myCollectionView;
        }

        public object? ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return null;
        }
    }
}
