using System.Windows;
using System.Windows.Media;

namespace storeeditor
{
    /// <summary>
    /// The resources of the collections of native hubs.
    /// </summary>
    public partial class MainCollectionResources : ResourceDictionary
    {
        /// <summary>
        /// The colour of the next geometry part drawn; the same cycle as the REST collections'.
        /// </summary>
        public static Color NextPartColor(Color aColor)
        {
            return MainCollectionRestResources.NextPartColor(aColor);
        }
    }
}
