/*
 * Builds a selection tree from a data object's bin names, grouping bins by the text before their
 * first dot. Groups go either at the tree root or under a hub node for the connection's remote
 * URI. Bin contents are loaded lazily: on a bin's first expand, LoadBin subscribes to that bin's
 * state updates and asks for its states. The update handler then adds, restyles or removes nodes
 * under the bin's key-value set, collection or matrix branch. CountSelected walks the finished
 * tree and tallies checked nodes by type.
 */
using System;
using System.Collections.Generic;

namespace SELLEVEX
{
    public class DataSelectFiller
    {
        public static void FillDataSelectBinGroups(TWDData aData, DataSelect aDataSelector)
        {
            // Maps a group name to its node so each group is created once per call; for example,
            // bins "a.x", "a.y" and "b" give groups "a" and "b".
            Dictionary<string, DataSelectBinGroup> bGs = new Dictionary<string, DataSelectBinGroup>();
            foreach (KeyValuePair<string, bool> kvp in aData.BinStates)
            {
                string binName = kvp.Key;

                // A name with no dot becomes its own group, because Split returns the whole string
                // as element 0.
                string group = binName.Split(".")[0];

                if (!bGs.TryGetValue(group, out var dsbg))
                {
                    dsbg = new DataSelectBinGroup(false, group);
                    bGs.Add(group, dsbg);
                    aDataSelector.Tree.Add(dsbg);
                }
                // The bin node starts empty; OnExpand fires on every expand, but the first flag
                // limits loading to the first one.
                DataSelectBin dSB = new DataSelectBin(false, binName, dsbg)
                {
                    OnExpand = (ds, first) =>
                    {
                        if (first)
                        {
                            // binName is declared inside the loop body, so each closure captures
                            // its own bin's name.
                            LoadBin(aData, binName, ds);
                        }
                    }
                };
                dsbg.Children.Add(dSB);
            }
        }

        public static void FillDataSelectHub(TWDData aData, DataSelect aDataSelector, bool aAddHub = false)
        {
            // When requested, an "Add new hub" entry is placed in the tree ahead of the hub.
            if (aAddHub)
            {
                DataSelectAddHub dsAdd = new DataSelectAddHub("Add new hub")
                {
                    ContextMenuVisibility = System.Windows.Visibility.Visible,
                };

                aDataSelector.Tree.Add(dsAdd);
            }

            // Add Data Hub!
            DataSelectHub? hub = new DataSelectHub(false, aData.Connection.RemoteURI().ToString());
            FillDataHubContents(aData, hub);
            aDataSelector.Tree.Add(hub);
        }

        /// <summary>
        /// Same grouping as FillDataSelectBinGroups, except the groups are parented to aHub and
        /// added to its children rather than to the tree root.
        /// </summary>
        public static void FillDataHubContents(TWDData aData, DataSelectHub aHub)
        {
            Dictionary<string, DataSelectBinGroup> bGs = new Dictionary<string, DataSelectBinGroup>();
            foreach (KeyValuePair<string, bool> kvp in aData.BinStates)
            {
                string binName = kvp.Key;

                string group = binName.Split(".")[0];

                if (!bGs.TryGetValue(group, out var dsbg))
                {
                    dsbg = new DataSelectBinGroup(false, group, aHub);
                    bGs.Add(group, dsbg);
                    aHub.Children.Add(dsbg);
                }
                DataSelectBin dSB = new DataSelectBin(false, binName, dsbg)
                {
                    OnExpand = (ds, first) =>
                    {
                        if (first)
                        {
                            LoadBin(aData, binName, ds);
                        }
                    }
                };
                dsbg.Children.Add(dSB);
            }
        }

        /// <summary>
        /// Only bin nodes are loaded; any other node passed here is ignored.
        /// </summary>
        static void LoadBin(TWDData aData, string aBinName, DataSelectBase aDS)
        {
            if (aDS is DataSelectBin dsbin)
            {
                TWDBin bin = aData.GetBin(aBinName)!;
                // aType picks the branch (0 key-value sets, 1 collections, 2 matrices; other
                // values are ignored). A null state removes the named item; true shows it in
                // italics and false in normal style.
                bin.OnStateUpdate += (TWDBin aBin, int aType, string aName, bool? aNewState) =>
                {
                    DataSelectCheckable? parentDS = null;
                    switch (aType)
                    {
                        case 0:
                            parentDS = dsbin.KeyValueSets;
                            break;
                        case 1:
                            parentDS = dsbin.Collections;
                            break;
                        case 2:
                            parentDS = dsbin.Matrices;
                            break;
                    }
                    if (parentDS != null)
                    {
                        DataSelectBase? child = parentDS.FindChild(aName);
                        if (child != null)
                        {
                            if (aNewState == null)
                            {
                                // The child is unlinked before it is dropped from its parent's
                                // children.
                                child.UnLink();
                                parentDS.Children.Remove(child);
                            }
                            else
                            {
                                child.FontStyle = aNewState == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                            }
                        }
                        else
                        {
                            // Add this newbie!!
                            switch (aType)
                            {
                                case 0:
                                    parentDS = dsbin.KeyValueSets;
                                    // New items copy the branch's check state, so a fully checked
                                    // branch also selects items that arrive later.
                                    parentDS.Children.Add(new DataSelectKeyValueSet(false, aName, parentDS) { FontStyle = aNewState == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, IsChecked = parentDS.IsChecked });
                                    break;
                                case 1:
                                    parentDS.Children.Add(new DataSelectCollection(false, aName, parentDS) { FontStyle = aNewState == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, IsChecked = parentDS.IsChecked });
                                    break;
                                case 2:
                                    parentDS.Children.Add(new DataSelectMatrix(false, aName, parentDS) { FontStyle = aNewState == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, IsChecked = parentDS.IsChecked });
                                    break;
                            }
                        }
                    }
                };
                // Subscribing before this inquiry means state updates raised by it reach the
                // handler above.
                bin.InquireStates();
            }
        }

        /// <summary>
        /// Counts selected nodes without double counting. A checked node of a counted type counts
        /// once and its subtree is not visited. Other checked nodes and indeterminate (null) nodes
        /// are descended into. For example,
        /// a checked bin group holding three bins yields 1 bin group and 0 bins.
        /// </summary>
        public static void CountSelected(DataSelect aDataSelector, out int aHubs, out int aBinGroups, out int aBins, out int aCollections, out int aKeyValueSets, out int aMatrices)
        {
            // Counters are reset once here; the ref overload then adds to them for each root node
            // and its descendants.
            aHubs = aBinGroups = aBins = aCollections = aKeyValueSets = aMatrices = 0;
            foreach (DataSelectBase dsb in aDataSelector.Tree)
            {
                CountSelected(dsb, ref aHubs, ref aBinGroups, ref aBins, ref aCollections, ref aKeyValueSets, ref aMatrices);
            }
        }

        /// <summary>
        /// Nodes that are not checkable, and unchecked nodes, are skipped together with their
        /// subtrees. For example, an indeterminate hub holding one checked group and one
        /// indeterminate group with two checked bins gives 1 bin group and 2 bins.
        /// </summary>
        public static void CountSelected(DataSelectBase aDataSelect, ref int aHubs, ref int aBinGroups, ref int aBins, ref int aCollections, ref int aKeyValueSets, ref int aMatrices)
        {
            if (aDataSelect is DataSelectCheckable dsc)
            {
                if (dsc.IsChecked == true)
                {
                    if (dsc is DataSelectHub)
                    {
                        aHubs++;
                    }
                    else if (dsc is DataSelectBinGroup)
                    {
                        aBinGroups++;
                    }
                    else if (dsc is DataSelectBin)
                    {
                        aBins++;
                    }
                    else if (dsc is DataSelectCollection)
                    {
                        aCollections++;
                    }
                    else if (dsc is DataSelectKeyValueSet)
                    {
                        aKeyValueSets++;
                    }
                    else if (dsc is DataSelectMatrix)
                    {
                        aMatrices++;
                    }
                    else
                    {
                        foreach (DataSelectBase dsb in dsc.Children)
                        {
                            CountSelected(dsb, ref aHubs, ref aBinGroups, ref aBins, ref aCollections, ref aKeyValueSets, ref aMatrices);
                        }
                    }
                }
                else if (dsc.IsChecked == null)
                {
                    foreach (DataSelectBase dsb in dsc.Children)
                    {
                        CountSelected(dsb, ref aHubs, ref aBinGroups, ref aBins, ref aCollections, ref aKeyValueSets, ref aMatrices);
                    }
                }
            }
        }
    }
}
