using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Threading;

namespace storeeditor
{
    /// <summary>
    /// First node of the tree: clicking it (or its menu) adds a hub. It has no URI and is not
    /// saved with the hubs.
    /// </summary>
    public class TreeNodeAddHub : TreeNodeHub
    {
        public TreeNodeAddHub(ObservableCollection<DataSetBase> aDataSets, ObservableCollection<TreeNodeHub> aHubs,
                        TabControl aDataSetsTabControl, Dispatcher aDispatcher)
            : base(aDataSets, aHubs, aDataSetsTabControl, aDispatcher, null, false, null, null)
        {
            Header = "Add hub...";
        }

        public override string? HubState()
        {
            return null;
        }
    }
}
