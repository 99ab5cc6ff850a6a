/*
 * View-model for one node of a tree, linked upward through ParentNode and optionally to a
 * DataSetBase. Bin, BinRest and Hub walk up the parent chain, starting with the node itself, to
 * the nearest node of that type and cache it. Header, expansion and font properties raise change
 * notifications for bindings. Subclasses hook into expansion through HandleExpand and
 * ExpandChildren. Unlink detaches the dataset and removes it from the hub's DataSets.
 */
using SELLEVEX;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace storeeditor
{
    public class TreeNodeBase : NotifyPropertyChangedBase
    {
        public TreeNodeBase ParentNode;
        private TreeNodeBin fBin;
        private TreeNodeBinRest fBinRest;
        private TreeNodeHub fHub;

        protected System.Windows.Threading.Dispatcher fDispatcher;

        public DataSetBase Dataset;

        private string fHeader; public string Header { get => fHeader; set { fHeader = value; NotifyPropertyChanged( nameof( Header ) ); } }

        /// <summary>
        /// HandleExpand runs before the notification, so any subclass work is done before bound
        /// views see the change.
        /// </summary>
        private bool fIsExpanded; public bool IsExpanded { get => fIsExpanded; set { fIsExpanded = value; HandleExpand( value ); NotifyPropertyChanged( nameof( IsExpanded ) ); } }

        public void ExpandAll( bool aExpand )
        {
            // This node is set first, then subclasses recurse through ExpandChildren; the base
            // version stops here.
            IsExpanded = aExpand;
            ExpandChildren( aExpand );
        }

        protected virtual void ExpandChildren( bool aExpand ) // default does nothing
        {
        }
        protected System.Windows.FontWeight fFontWeight = FontWeights.Normal; public System.Windows.FontWeight FontWeight { get => fFontWeight; set { fFontWeight = value; NotifyPropertyChanged( nameof( FontWeight ) ); } }

        protected System.Windows.FontStyle fFontStyle = FontStyles.Normal; public System.Windows.FontStyle FontStyle { get => fFontStyle; set { fFontStyle = value; NotifyPropertyChanged( nameof( FontStyle ) ); } }

        protected System.Windows.Media.Brush fFontColor = SolidColorBrushes.SCB_Black; public System.Windows.Media.Brush FontColor { get => fFontColor; set { fFontColor = value; NotifyPropertyChanged( nameof( FontColor ) ); } }

        public static Brush BrushRed { get; } = Brushes.Red;
        public static Brush BrushGreen { get; } = Brushes.Green;
        public static Brush BrushGray { get; } = Brushes.Gray;
        public static Brush BrushBlack { get; } = Brushes.Black;
        public static Brush BrushBlue { get; } = Brushes.Blue;

        public TreeNodeBase( System.Windows.Threading.Dispatcher aDispatcher, string aHeader, TreeNodeBase aParentNode )
        {
            fDispatcher = aDispatcher;
            Header = aHeader;
            ParentNode = aParentNode;
        }

        public virtual void Unlink()
        {
            if( Dataset != null )
            {
                // Kept in a local because Dataset.Cancel calls the dataset's Unlink, which sets
                // this node's Dataset to null through the back-reference.
                var dataset = Dataset;
                Dataset.Cancel();
                dataset.TreeNode = null;
                // Hub is resolved before ParentNode is cleared below, since an uncached lookup
                // walks the parent chain.
                Hub.DataSets.Remove( dataset );
                Dataset = null;
            }
            ParentNode = null;
        }

        public TreeNodeBin Bin
        {
            get
            {
                // The result is cached only once found; while no such ancestor exists, the walk
                // repeats on each access and returns null. A cached value is not refreshed if
                // ParentNode changes later.
                if( fBin == null )
                {
                    TreeNodeBase node = this;
                    while( node != null && node is not TreeNodeBin )
                        node = node.ParentNode;
                    if( node is TreeNodeBin temp )
                        fBin = temp;
                }
                return fBin;
            }
        }
        public TreeNodeBinRest BinRest
        {
            get
            {
                if( fBinRest == null )
                {
                    TreeNodeBase node = this;
                    while( node != null && node is not TreeNodeBinRest )
                        node = node.ParentNode;
                    if( node is TreeNodeBinRest temp )
                        fBinRest = temp;
                }
                return fBinRest;
            }
        }
        public TreeNodeHub Hub
        {
            get
            {
                if( fHub == null )
                {
                    TreeNodeBase node = this;
                    while( node != null && node is TreeNodeHub == false )
                        node = node.ParentNode;
                    if( node is TreeNodeHub temp )
                        fHub = temp;
                }
                return fHub;
            }
        }
        public virtual bool Default()
        {
            return false;
        }
        public virtual void HandleExpand( bool aIsExpanded )
        {
        }

        public virtual void MIClose()
        {
        }
        /// <summary>
        /// Maps a context-menu click to its node: the MenuItem's DataContext if it is a
        /// TreeNodeBase, otherwise null.
        /// </summary>
        public static TreeNodeBase? FindBaseNode( object? sender )
        {
            if( sender is MenuItem MI )
            {
                if( MI.DataContext is TreeNodeBase node )
                    return node;
            }
            return null;
        }
    }
}
