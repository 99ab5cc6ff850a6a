/*
 * Walks the WPF visual tree in both directions. GetParent climbs from an element toward the root
 * and returns the first ancestor of type T. FindChildrenOfType descends lazily and depth-first
 * through GetChildren, which yields only the direct visual children of one element.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLEVEX
{//Helper functions for enumeration of children of type T, and, specifically, for enumeration of list items (ListViewItem) of a ListView.
    public static class ListViewHelper
    {
        public static T GetParent<T>(DependencyObject ob) where T : class
        {
            if (ob != null)
            {
                DependencyObject aParent = VisualTreeHelper.GetParent(ob);
                // The search starts at the parent, so ob itself is never returned even if it is a
                // T; reaching the root without a match returns null.
                while ((aParent != null) && !(aParent is T))
                {
                    aParent = VisualTreeHelper.GetParent(aParent);
                }
                return aParent as T;
            }
            else
            {
                return null;
            }
        }

        public static IEnumerable<ListViewItem> GetListViewItemsFromList(ListView lv)
        {
            return FindChildrenOfType<ListViewItem>(lv);
        }

        /// <summary>
        /// A match is not searched further, so a T nested inside another T is not returned. Only
        /// elements already realized in the visual tree are found, so items without generated
        /// containers are missed.
        /// </summary>
        public static IEnumerable<T> FindChildrenOfType<T>(this DependencyObject ob) where T : class
        {
            foreach (DependencyObject child in ob.GetChildren())
            {
                T tChild = child as T;
                if (tChild != null)
                    yield return tChild;
                else
                {
                    foreach (T subChild in FindChildrenOfType<T>(child))
                    {
                        yield return subChild;
                    }
                }
            }
        }

        public static IEnumerable<DependencyObject> GetChildren(this DependencyObject ob)
        {
            // The count is read once before enumerating, so the loop yields exactly that many
            // children even if the tree changes meanwhile.
            int childCount = VisualTreeHelper.GetChildrenCount(ob);

            for (int i = 0; i < childCount; i++)
                yield return VisualTreeHelper.GetChild(ob, i);
        }
    }
}
