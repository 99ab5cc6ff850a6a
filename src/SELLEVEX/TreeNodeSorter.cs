/*
 * One-way converter that wraps a bound IList in a ListCollectionView sorted ascending by the
 * property named in the converter parameter.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace SELLEVEX {
  public class TreeNodeSorter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      ListCollectionView? fLCV = new ListCollectionView(value as IList);
      // A converter parameter is required, because it supplies the sort property name.
      SortDescription fSD = new SortDescription(parameter.ToString(), ListSortDirection.Ascending);

      fLCV.SortDescriptions.Add(fSD);
      return fLCV;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      return null;
    }
  }
}
