/*
 * A grid-editable table of name/value rows for one key/value set, which mirrors local edits into
 * the owning TreeNodeKeyValueSetRest. Row events push new or changed rows through UpdateObject and
 * deleted rows through RemoveObject, except while that node's RemoteUpdate flag is set. Link and
 * Unlink attach and detach the DataView that the UI binds to. Clipboard paste bulk-loads
 * tab-separated text into the same table.
 */
using SELLEVEX;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace storeeditor
{
  public class DataSetKeyValueSetRest : DataSetBase
  {

    public DataSetKeyValueSetRest( Dispatcher aDispatcher )
      : base( aDispatcher )
    {
      // Makes string comparisons in the table case-sensitive, so names that differ only by case
      // count as separate rows.
      Data.CaseSensitive=true;
      PasteCommand = new CommandHandler( () => HandleClipboardPaste() );
    }

    /// <summary>
    /// Fills blank cells of a new row with placeholders so a row never reaches the node with an
    /// empty name or value.
    /// </summary>
    protected override void Data_TableNewRow( object sender , DataTableNewRowEventArgs e )
    {
      string s = e.Row.Field<string>( "name" );
      if ( s==null || s.Length==0 )
        e.Row.SetField<string>( "name" , "<model-name>" );
      s = e.Row.Field<string>( "value" );
      if ( s==null || s.Length==0 )
        e.Row.SetField<string>( "value" , "[]" );
    }

    protected override void Data_RowDeleting( object sender , DataRowChangeEventArgs e )
    {
      // I work on a copy of the KV-pairs so I can remove them here.
      // I do this rather then wait for confirmation from the SVR because the bin-node is inside an
      //   observable collection and its update/removal may not be possible in the update thread.
      string s = e.Row.Field<string>( "name" );
      // Skipped while RemoteUpdate is set, so rows removed because of a remote change are not
      // removed again.
      if ( TreeNode is TreeNodeKeyValueSetRest t && ( !t.RemoteUpdate ))
        t.RemoveObject( s );
    }

    protected override void Data_ColumnChanged( object sender , DataColumnChangeEventArgs e )
    {
      // value change is handled in Data_RowChanged(...)
    }

    protected override void Data_RowChanged( object sender , DataRowChangeEventArgs e )
    {
      // Commit actions are skipped, so accepting changes does not resend values, and deletes are
      // left to Data_RowDeleting.
      if ( TreeNode is TreeNodeKeyValueSetRest t && ( !t.RemoteUpdate ) && e.Action!=DataRowAction.Delete && e.Action!=DataRowAction.Commit )
        t.UpdateObject( e.Row.Field<string>( "name" ) , e.Row.Field<string>( "value" ) );
    }

    public override void Link( bool aIsInitialised )
    {
      base.Link( aIsInitialised );
      try
      {
        // Reuses an existing view by rebinding its Table, so bindings keep the same object; the
        // notification makes them refresh.
        if ( DataView == null )
          DataView = new DataView( Data );
        else
          DataView.Table = Data;
        NotifyPropertyChanged( "DataView" );
      }
      catch { }
    }

    public override void Unlink()
    {
      base.Unlink();
      if ( DataView!=null )
      {
        // Detaching the table stops the view from showing rows of an unlinked set.
        DataView.Table=null;
        NotifyPropertyChanged( "DataView" );
      }
    }

    public void HandleClipboardPaste()
    {
      string s = Clipboard.GetText();
      if ( string.IsNullOrEmpty( s ) )
        return;

      // Empty lines are dropped, so at least a header line and one data line must remain.
      List<string> Lines = s.Split( new string[] { "\r\n" } , StringSplitOptions.None ).Where( x => !string.IsNullOrEmpty( x ) ).ToList();
      List<int> FieldIndexInTable = new List<int>();
      if ( Lines.Count>1 )
      {
        Data.BeginLoadData();
        bool FirstLineFlag = true;
        try
        {
          foreach ( string Line in Lines )
          {
            string[] Fields = Line.Split( '\t' );
            if ( FirstLineFlag )
            {
              // Maps each header to a column index, or -1 when no such column exists; data fields
              // under a -1 header are ignored.
              for ( int i = 0 ; i<Fields.Length ; i++ )
                FieldIndexInTable.Add( Data.Columns.IndexOf( Fields[i] ) );
              FirstLineFlag=false;
              // Only the first header has to match a column.
              if ( FieldIndexInTable[0]<0 )
              {
                MessageBoxes.ShowMessageBoxError( "id column not found on first line.." , "Error processing clipboard data" , null );
                // Load mode is ended before returning.
                Data.EndLoadData();
                return;
              }
              continue;
            }
            DBNull N = null;
            object[] Values = new object[Data.Columns.Count];
            for ( int i = 0 ; i<Data.Columns.Count ; i++ )
              Values[i] = N;
            for ( int i = 0 ; i<FieldIndexInTable.Count ; i++ )
            {
              int j=FieldIndexInTable[ i ];
              // Empty fields and unmapped headers leave the slot null. For example, with headers
              // "name\tvalue" and line "a\t", only the name slot is set.
              if ( j>=0 && Fields[i].Length>0 )
              {
                Values[j] = Fields[i];
              }
            }
            // LoadDataRow updates a row with a matching primary key or adds a new one, and true
            // marks the result as accepted.
            Data.LoadDataRow( Values , true );
          }
          Data.EndLoadData();
        }
        catch ( Exception ex )
        {
          MessageBoxes.ShowMessageBoxError( "There where errors processing the data: " + ex.Message , "Error processing clipboard data" , null );
          // Load mode is ended even after a failure, and a second failure here is ignored.
          try { Data.EndLoadData(); } catch { }
        }
        UpdateProperties();
        return;
      }
      MessageBoxes.ShowMessageBoxError( "Cannot paste data, format should be: first line = headers, rest of lines are data, fields are tab-separated" , "Error processing clipboard data" , null );
    }

    public CommandHandler PasteCommand
    { get; set; }


  } // end of class DataSetKeyValueSetRest
}
