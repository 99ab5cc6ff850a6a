/*
 * Turns GridView header clicks into SortDescriptions on a ListView and marks sorted columns with
 * an up or down arrow in the header text. HandleHeaderClick reads the clicked header's text with
 * any arrow stripped, can map it to a property name, and passes it to SetListViewSorting. A plain
 * click replaces all sorting with that one column and flips its direction if it was already
 * sorted. A Ctrl-click flips or appends that column while keeping the others. CleanupHeader strips
 * the arrow, so header text round-trips between these calls.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SELLEVEX
{
    public class ListViewSorting
    {
        private const char SORTING_PREFIX_UP = '▲';
        private const char SORTING_PREFIX_DN = '▼';

        /// <summary>
        /// Returns true only when the sender is a ListView and the click came from a header with
        /// non-empty text.
        /// </summary>
        public static bool HandleHeaderClick(object? sender, RoutedEventArgs e, Func<string, string>? aTranslateHeaderToPropertyName = null)
        {
            if (sender is ListView listView)
            {
                string headerText = GetListViewColumnName(e);
                if (!string.IsNullOrEmpty(headerText))
                {
                    string columnName = aTranslateHeaderToPropertyName != null ? aTranslateHeaderToPropertyName(headerText) : headerText;
                    SetListViewSorting(listView, e.OriginalSource as GridViewColumnHeader, columnName);
                    return true;
                } 
                return false;
            }
            return false;
        }

        public static string GetListViewColumnName(RoutedEventArgs e)
        {
            GridViewColumnHeader? aGridViewColumnHeader = e.OriginalSource as GridViewColumnHeader;
            if (aGridViewColumnHeader == null)
            {
                return string.Empty;
            }
            // The arrow prefix is removed, so a header showing "▲ Name" yields "Name".
            return CleanupHeader(aGridViewColumnHeader.Column);
        }

        public static void SetListViewSorting(ListView aListView, GridViewColumnHeader? aGridViewColumnHeader, string? aPropertyName)
        {
            if (aPropertyName != null)
            {
                var sorting = aListView.Items.SortDescriptions;
                // With Ctrl held, sorting is multi-column and the existing keys are kept.
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    // As we don't know the original sorting direction let's search the current sorting for the property.
                    for (int i = 0; i < sorting.Count; i++)
                    {
                        SortDescription sd = sorting[i];
                        if (sd.PropertyName == aPropertyName)
                        {
                            // We found the property, let's change it's sorting direction.
                            ListSortDirection lsd = GetInvertedSortDirection(sorting[i]);
                            // Removing and re-adding moves the flipped column to the end, making
                            // it the last sort key.
                            sorting.RemoveAt(i);
                            sorting.Add(new SortDescription(aPropertyName, lsd));
                            SetHeader(aGridViewColumnHeader?.Column, (int)lsd);
                            return;
                        }
                    }
                    // We haven't found the property, let's add it to the list.
                    sorting.Add(new SortDescription(aPropertyName, ListSortDirection.Ascending));
                    SetHeader(aGridViewColumnHeader?.Column, (int)ListSortDirection.Ascending);
                    return;
                }
                // Not multicolumn.
                ListSortDirection listSortDirection = ListSortDirection.Ascending;
                // A column not yet sorted starts ascending; an already sorted one gets the
                // opposite of its current direction.
                for (int i = 0; i < sorting.Count; i++)
                {
                    SortDescription sd = sorting[i];
                    if (sd.PropertyName == aPropertyName)
                    {
                        // We found the property! Let's change the sorting.
                        listSortDirection = GetInvertedSortDirection(sorting[i]);
                        break;
                    }
                }
                // We remove the ordering and set the specified one.
                sorting.Clear();
                // Passing null is harmless, since ClearAllHeaders does nothing unless the header
                // has a header-row parent.
                ClearAllHeaders(aGridViewColumnHeader!);
                sorting.Add(new SortDescription(aPropertyName, listSortDirection));
                SetHeader(aGridViewColumnHeader?.Column, (int)listSortDirection);
            }
            else
            {
                // To remove any previous sorting.
                aListView.Items.SortDescriptions.Clear();
                ClearAllHeaders(aGridViewColumnHeader!);
            }
        }

        private static ListSortDirection GetInvertedSortDirection(SortDescription? aSortDescription)
        {
            // Ascending (0) becomes (0+1)%2 = 1, Descending; Descending (1) becomes 0, Ascending;
            // null is treated as Descending and so yields Ascending.
            return ((ListSortDirection)(((int)((aSortDescription?.Direction) ?? ListSortDirection.Descending) + 1) % 2));
        }

        private static void ClearAllHeaders(GridViewColumnHeader aGridViewColumnHeader)
        {
            if (aGridViewColumnHeader?.Parent is GridViewHeaderRowPresenter aGridViewHeaderRowPresenter)
            {
                foreach (GridViewColumn column in aGridViewHeaderRowPresenter.Columns)
                {
                    SetHeader(column, -1);
                }
            }
        }

        /// <summary>
        /// -1, or any value that is not a sort direction, shows the header without an arrow.
        /// </summary>
        private static void SetHeader(GridViewColumn? aGridViewColumn, int aListSortDirection)
        {
            if (aGridViewColumn != null)
            {
                // The old arrow is stripped first so arrows do not stack on repeated clicks.
                string baseHeaderText = CleanupHeader(aGridViewColumn);
                aGridViewColumn.Header = aListSortDirection switch
                {
                    ( int)ListSortDirection.Ascending => $"{SORTING_PREFIX_UP} {baseHeaderText}",
                    ((int)ListSortDirection.Descending) => $"{SORTING_PREFIX_DN} {baseHeaderText}",
                    _ => baseHeaderText,
                };
            }
        }

        private static string CleanupHeader(GridViewColumn? aGridViewColumn)
        {
            if (aGridViewColumn != null && aGridViewColumn.Header!=null)
            {
                string headerText = aGridViewColumn.Header is string headerTextAsString ? headerTextAsString : aGridViewColumn.Header.ToString()!;

                // Only one leading arrow is removed and the rest is trimmed, so "▼ Size" becomes
                // "Size".
                if (headerText.StartsWith(SORTING_PREFIX_UP) || headerText.StartsWith(SORTING_PREFIX_DN))
                {
                    headerText = headerText.Substring(1).Trim();
                }

                return headerText;
            }
            return string.Empty;
        }
    }
}
