/*
 * Holds the key/value set nodes under one bin node and passes tree operations down to them. Unlink
 * and HandleUnload walk every child. HandleUnload also empties the collection, so the node holds
 * no sets afterwards. MINewKeyValueSet asks for a name, then creates, stores and opens a new set.
 */
using SELLEVEX;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace storeeditor
{
  public class TreeNodeKeyValueSetsRest : TreeNodeBase
  {
    /// <summary>
    /// Observable, so the bound tree view shows sets as they are added or cleared.
    /// </summary>
    public ObservableCollection<TreeNodeKeyValueSetRest> KeyValueSets
    { get; set; } = new ObservableCollection<TreeNodeKeyValueSetRest>();

    public TreeNodeKeyValueSetsRest( TreeNodeBinRest aParent , Dispatcher aDispatcher )
      : base( aDispatcher , "key/value sets" , aParent )
    {
      FontStyle=FontStyles.Italic;
    }

    public override void Unlink()
    {
      foreach ( TreeNodeKeyValueSetRest t in KeyValueSets )
        t.Unlink();
      base.Unlink();
    }

    public void HandleUnload()
    {
      foreach ( TreeNodeKeyValueSetRest t in KeyValueSets )
      {
        // Each child is unloaded before it is unlinked.
        t.HandleUnload();
        t.Unlink();
      }
      KeyValueSets.Clear();
    }

    protected override void ExpandChildren( bool aExpand )
    {
      foreach ( TreeNodeKeyValueSetRest tn in KeyValueSets )
        tn.ExpandAll( aExpand );
    }

    public void MINewKeyValueSet()
    {
      ViewerEditor.NewDataElementWindow w = new ViewerEditor.NewDataElementWindow()
      {
        ElementDataType = "Key/value set" ,
        ElementName = ""
      };
      // These names are offered as suggestions in the dialog.
      w.OptionalElementNames.Add( "parameters" );
      w.OptionalElementNames.Add( "indicatorsdefinitions" );

      if ( w.ShowDialog()==true )
      {
        TreeNodeKeyValueSetRest tn = new TreeNodeKeyValueSetRest( this , fDispatcher , w.ElementName );
        // The node is added to the collection before MIOpen, so it is already in the tree when it
        // opens.
        KeyValueSets.Add( tn );
        tn.MIOpen();
      }
    }



  } // end of class TreeNodeKeyValueSetsRest


} // end of namespace
