/*
 * Base for a dataset whose DataTable can be attached to or detached from a DataView, with a timer
 * that reattaches it later. Link subscribes to the table's change events and marks the dataset as
 * initialised. Disable detaches the table and arms the timer, whose callback posts Enable to the
 * dispatcher; Enable reattaches the table, applies Filter and disarms the timer. Enabled and
 * EnabledColor report this state, showing red while the timer is armed or before Link(true). A
 * dataset and a TreeNodeBase can point at each other, and Unlink and Cancel break that link.
 */
using SELLEVEX;
using System;
using System.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Timer = SELLEVEX.Timer;

namespace storeeditor
{
    public abstract class DataSetBase : NotifyPropertyChangedBase
    {
        protected Dispatcher fDispatcher;

        protected DataSetBase( Dispatcher aDispatcher )
        {
            fDispatcher = aDispatcher;
            Data = new System.Data.DataTable( "data" );
            fCursor = Cursors.Arrow;
        }

        #region Properties

        private string fName;
        public string Name { get => fName; set { fName = value; NotifyPropertyChanged( nameof(Name) ); } }
        public DataView DataView { get; set; }
        public System.Data.DataTable Data { get; set; }

        private string fFilter;
        public string Filter { get => fFilter; set { fFilter = value; NotifyPropertyChanged( nameof(Filter) ); } }

        private bool fPinned;
        public bool Pinned { get => fPinned; set { fPinned = value; NotifyPropertyChanged( nameof(Pinned) ); } }


        private Cursor fCursor; public Cursor Cursor { get => fCursor; set { fCursor = value; NotifyPropertyChanged( nameof( Cursor ) ); } }

        /// <summary>
        /// Back-reference to the tree node showing this dataset; that node's Dataset field points
        /// back here.
        /// </summary>
        public TreeNodeBase TreeNode;



        private void UnlinkTreeNode()
        {
            if( TreeNode != null )
            {
                // Both directions are cleared, so neither object still refers to the other through
                // these fields.
                TreeNode.Dataset = null;
                TreeNode = null;
            }
        }
        #endregion
        #region Data event

        protected abstract void Data_ColumnChanged( object sender, System.Data.DataColumnChangeEventArgs e );

        protected abstract void Data_RowChanged( object sender, DataRowChangeEventArgs e );

        protected abstract void Data_RowDeleting( object sender, DataRowChangeEventArgs e );

        protected abstract void Data_TableNewRow( object sender, DataTableNewRowEventArgs e );

        protected void Data_RowDeleted( object sender, DataRowChangeEventArgs e )      // otherwise the treenode wasn't updated with the change
        {
            UpdateProperties();
        }
        public virtual void Link( bool aIsInitialised )
        {
            // Removing before adding keeps repeated Link calls from attaching each handler twice;
            // removing a handler that is not attached does nothing.
            Data.ColumnChanged -= Data_ColumnChanged;
            Data.RowChanged -= Data_RowChanged;
            Data.RowDeleting -= Data_RowDeleting;
            Data.TableNewRow -= Data_TableNewRow;
            Data.RowDeleted -= Data_RowDeleted;

            Data.ColumnChanged += Data_ColumnChanged;
            Data.RowChanged += Data_RowChanged;
            Data.RowDeleting += Data_RowDeleting;
            Data.TableNewRow += Data_TableNewRow;
            Data.RowDeleted += Data_RowDeleted;

            fInitialised = aIsInitialised;
            // EnabledColor depends on fInitialised, so it is announced again after the flag
            // changes.
            NotifyPropertyChanged( nameof( EnabledColor ) );
        }

        public virtual void Unlink()
        {
            UnlinkTreeNode();

            Data.RowChanged -= Data_RowChanged;
            Data.RowDeleting -= Data_RowDeleting;
            Data.TableNewRow -= Data_TableNewRow;
            Data.RowDeleted -= Data_RowDeleted;

            fInitialised = false;
            NotifyPropertyChanged( nameof( EnabledColor ) );
        }
        #endregion
        #region Enable

        public virtual void Enable()
        {
            // Only a detached view is reattached; if the table is already attached, only the color
            // is refreshed.
            if( DataView != null && DataView.Table == null )
            {
                // Enable and Disable lock the same DataView, so their changes to the view's table
                // and to the timer cannot interleave.
                lock( DataView )
                {
                    try
                    {

                        DataView.Table = Data;
                        DataView.RowFilter = Filter;
                        NotifyPropertyChanged( nameof( Filter ) );

                        Disarm();

                        NotifyPropertyChanged( nameof( EnabledColor ) );
                    }
                    catch( Exception )
                    {
                        // If attaching or filtering throws, the timer is armed again so its
                        // callback can call Enable once more.
                        Rearm();
                    }
                }
            }
            else
            {
                NotifyPropertyChanged( nameof( EnabledColor ) );
            }
        }

        /// <summary>
        /// Both waits default to 300000 ms, which is five minutes.
        /// </summary>
        public virtual void Disable( System.Windows.Threading.Dispatcher aDispatcher, double aMinWaitMS = 300000, double aMaxWaitMS = 300000 )
        {
            if( DataView != null )
            {
                lock( DataView )
                {
                    if( fEnableTimer == null )
                    {
                        // The timer is created only once; its callback marshals Enable onto the
                        // given dispatcher with BeginInvoke.
                        fEnableTimer = Timers.CreateTimer( ( timer ) => { aDispatcher.BeginInvoke( new Action( () => { Enable(); } ) ); }, true, false, aMinWaitMS, aMaxWaitMS );
                    }
                    else
                    {
                        // Later calls only re-arm the existing timer with the new waits.
                        Rearm( aMinWaitMS, aMaxWaitMS );
                    }
                    if( DataView != null )
                    {
                        DataView.Table = null;
                    }

                    NotifyPropertyChanged( nameof( EnabledColor ) );
                }
            }
            else
            {
                // Without a view there is nothing to detach, but an existing timer is still
                // re-armed.
                Rearm( aMinWaitMS, aMaxWaitMS );
            }
        }
        public virtual void RemoveObject( Guid aID )
        {
        }

        public void Rearm() => fEnableTimer?.Arm();

        public void Rearm( double aMinWaitMS, double aMaxWaitMS ) => fEnableTimer?.Arm( aMinWaitMS, aMaxWaitMS );

        public void Disarm() => fEnableTimer?.Disarm();

        protected Timer fEnableTimer;


        public bool Enabled
        {
            get
            {
                if( !fInitialised )
                    return false;

                // An armed timer means a reattach is still pending, so the dataset reports itself
                // disabled; having no timer counts as not armed.
                return ( fEnableTimer?.IsArmed ?? false ) ? false : true;
            }
        }

        public Brush EnabledColor
        {
            get
            {
                if( Enabled )
                    return TreeNodeBase.BrushGreen;
                else
                    return TreeNodeBase.BrushRed;
            }
        }
        protected bool fInitialised;

        #endregion

        #region Cancel

        public void Cancel()    // cancel Enable if armed
        {
            // The pending Enable is stopped first; Unlink then detaches the events and the tree
            // node and clears fInitialised, so Enabled stays false.
            fEnableTimer?.Cancel();

            Unlink();
        }
        #endregion
        #region UpdateProperties

        public virtual void UpdateProperties()
        {
        }
        #endregion

    }
}
