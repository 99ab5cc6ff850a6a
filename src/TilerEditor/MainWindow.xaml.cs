/*
 * Hosts a WPF window that connects to a server over a TConnection, lists running model instances
 * whose setup name begins with "tiler", and shows and edits the tiler layers stored in a chosen
 * bin. The connect handler opens the connection, subscribes a "data" channel that keeps the Bins
 * list current, and starts model control, whose instance callbacks feed TilerModels. Choosing a
 * bin, directly or through a model that has one, rebuilds a layer collection on the
 * "notstoreddata" channel, and each frame commit from that collection refreshes the TilerLayers
 * rows. Callbacks from the connection and the collections are queued onto the UI thread with
 * Dispatcher.BeginInvoke before they touch the bound collections. Double-clicking a row opens the
 * layer's URL or a details dialog, and the list's context menu removes a layer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SELLEVEX;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TilerEditor
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window, INotifyPropertyChanged
  {
    /// <summary>
    /// Backing field of Bin, set through the setter so that SelectBin runs on every change.
    /// </summary>
    private string fBin;
    
    /// <summary>
    /// Bin IDs currently reported by the "data" channel, kept by the OnBinState handler without
    /// duplicates.
    /// </summary>
    public ObservableCollection<string> Bins { get; } = new ObservableCollection<string>();

    /// <summary>
    /// Rows for model instances whose setup name starts with "tiler"; AddModel fills it and
    /// HandleInstance updates it.
    /// </summary>
    public ObservableCollection<TTilerModel> TilerModels { get; } = new ObservableCollection<TTilerModel>();

    /// <summary>
    /// Rows of the layers list view; RefreshTilerLayers rebuilds them from fTilerLayers, and the
    /// column-click sort reorders them in place.
    /// </summary>
    public ObservableCollection<TTilerLayer> TilerLayers { get; } = new ObservableCollection<TTilerLayer>();

    private TTilerModel fSelectedTilerModel;
    private TTilerLayer fSelectedTilerLayer;

    /// <summary>
    /// Non-null only while connected; UserControlConnection_OnConnect checks it to decide whether
    /// to connect or disconnect.
    /// </summary>
    private TConnection fConnection;
    private TWDData     fWDData;
    /// <summary>
    /// Second data channel, on "notstoreddata"; SelectBin takes the per-bin layer collection from
    /// it.
    /// </summary>
    private TWDData     fWDNotStoredData;
    private TWDBin      fWDNotStoredBin;
    /// <summary>
    /// Layer collection of the selected bin, null when no bin is selected, in which case
    /// RefreshTilerLayers leaves the list empty.
    /// </summary>
    private TWDCollection<Layer> fTilerLayers;
    private MCControl           fMCControl;

    public MainWindow()
    {
      InitializeComponent();
      // The window is its own binding source, so XAML can bind to Bins, TilerModels, TilerLayers
      // and the selection properties, and PropertyChanged reaches those bindings.
      this.DataContext = this;

      // Explicit event handler to detect double clicked listview header item
      TilerLayersListView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(TilerLayersListView_OnColumnClick));

      // Registers the palette classes under these names with TWDComplexValue, the same registry
      // whose CreateComplexValue builds layers by class name in SelectBin.
      TWDComplexValue.RegisterClass<TDiscretePalette>("discretepalette");
      TWDComplexValue.RegisterClass<TRampPalette>("ramppalette");


      // A command-line URI takes precedence over the last saved remote; a failure to apply it is
      // reported and startup continues.
      var uri = App.CommandLineParameterSet ? App.CommandLineArguments[0] : Properties.Settings.Default.Remote;
      try { Connect.URI = uri; }
      catch (Exception e)
      {
        MessageBox.Show("## exception setting command line uri "+uri+": "+e.Message);
      }
      Connect.URIHistory = Properties.Settings.Default.RemoteHistory;
      try
      {
        // Only a command-line URI connects at startup: the connect handler is called directly,
        // with event arguments built as if the connection control had raised them.
        if (App.CommandLineParameterSet)
          UserControlConnection_OnConnect(Connect,
            new UserControlConnection.ConnectURIEventArgs(UserControlConnection.ConnectEvent, Connect.URI, Connect.URIHistory));
      }
      catch (Exception e)
      {
        MessageBox.Show("## exception opening command line uri "+uri+": "+e.Message);
      }
    }

    // Key method to manage descending and ascending order of items in a ListView
    private void TilerLayersListView_OnColumnClick(object sender, RoutedEventArgs e)
    {
      // Clicks on anything other than a column header, or on a header whose content is not a
      // string, are ignored.
      GridViewColumnHeader gridViewColumnHeader = e.OriginalSource as GridViewColumnHeader;
      if (gridViewColumnHeader != null)
      {
        string sortBy = gridViewColumnHeader.Content as string;
        if (sortBy != null)
        {
          List<TTilerLayer> sortedListItems = null;
          // Only these four headers sort; clicking, for example, a "URL" header leaves
          // sortedListItems null and the rows untouched. Each sort orders by the property's
          // CompareTo, ascending.
          switch (sortBy)
          {
            case "Type":
              sortedListItems = TilerLayers.ToList();
              sortedListItems.Sort((tl1, tl2) => tl1.Type.CompareTo(tl2.Type));
              break;
            case "Bin":
              sortedListItems = TilerLayers.ToList();
              sortedListItems.Sort((tl1, tl2) => tl1.Bin.CompareTo(tl2.Bin));
              break;
            case "Collection":
              sortedListItems = TilerLayers.ToList();
              sortedListItems.Sort((tl1, tl2) => tl1.Collection.CompareTo(tl2.Collection));
              break;
            case "Field":
              sortedListItems = TilerLayers.ToList();
              sortedListItems.Sort((tl1, tl2) => tl1.Field.CompareTo(tl2.Field));
              break;
          }

          if (sortedListItems != null)
          {
            // Sorting happens on a copy that is then written back into the same
            // ObservableCollection instance, so the list view's binding stays attached and shows
            // the new order.
            TilerLayers.Clear();
            foreach (var item in sortedListItems)
            {
              TilerLayers.Add(item);
            }
          }

        }
      }
    }


    public string Bin
    {
      get { return fBin; }
      set
      {
        fBin = value;

        // SelectBin runs before the change notification, so anything that reacts to Bin sees the
        // new layer collection already requested.
        SelectBin(value);

        NotifyPropertyChanged("Bin");
      }
    }

    public TTilerModel SelectedTilerModel
    {
      get { return fSelectedTilerModel; }
      set
      {
        fSelectedTilerModel = value;

        // A model's bin is selected through SelectBin directly, so the Bin property and its
        // notification stay unchanged.
        SelectTilerModel(value);

        NotifyPropertyChanged("SelectedTilerModel");
      }
    }

    public TTilerLayer SelectedTilerLayer
    {
      get { return fSelectedTilerLayer; }
      set
      {
        // Only stores and notifies; the double-click and remove handlers read this selection.
        fSelectedTilerLayer = value;
        NotifyPropertyChanged("SelectedTilerLayer");
      }
    }


    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }


    private void Window_Closed(object sender, EventArgs e)
    {
      // The null-conditional calls let the window close when no connection was ever made.
      fConnection?.StopHeartbeat();
      fConnection?.Disconnect();
      fConnection = null;
    }

    private void UserControlConnection_OnConnect(object aSender, UserControlConnection.ConnectURIEventArgs e)
    {
      fWDData = null;

      // The same handler toggles: with no connection it connects, otherwise it tears the existing
      // connection down.
      if (fConnection == null)
      {
        // Apart from the URI, connection parameters and certificates come from the application
        // settings.
        fConnection = UserControlConnection.ConnectToIMBOnURI(e.URI, Properties.Settings.Default.ModelName, V.VERSION, "world"
          , "", Properties.Settings.Default.ConnectionCertificate, Properties.Settings.Default.ConnectionCertificatePassword
          , Properties.Settings.Default.RootCertificate, Properties.Settings.Default.StrictCertificateCheck);
        // A null or failed connection only resets the button caption to "Connect".
        if (fConnection != null && fConnection.Connect(true))
        {
          fConnection.StartHeartbeat();

          MCService.TestServices(fConnection, 3 , 10);

          fWDData = new TWDData(fConnection, "data"); 
          // Bin states arrive from the connection, so the change to Bins is queued on the UI
          // thread; a state with a value adds the bin if not yet listed, and a null state removes
          // it.
          fWDData.OnBinState += (aBinID, aState) =>
          {
            Dispatcher.BeginInvoke((Action) (() =>
            {
              if (aState.HasValue)
              {
                if (!Bins.Contains(aBinID))
                  Bins.Add(aBinID);
              }
              else
                Bins.Remove(aBinID);
            }));

          };

          fWDNotStoredData = new TWDData(fConnection, "notstoreddata");

          var conn = (aSender as UserControlConnection);
          if (conn!=null)
            conn.ConnectCaption = "Disconnect";
          fConnection.StartHeartbeat();
          fConnection.OnDisconnect += Connection_OnDisconnect;
          fConnection.OnRecover += Connection_OnRecover;

          // TilerModels is cleared before model control starts; HandleInstance then adds instances
          // as they are reported. A failure here is shown, but the connection stays open.
          try
          {
            TilerModels.Clear();
            fMCControl = new MCControl(fConnection, false, true);
            fMCControl.OnInstance += HandleInstance;
            fMCControl.Inquire(15);

          }
          catch (Exception exc)
          {
            MessageBox.Show("Could not enable model control services: " + exc.Message, "No model control", MessageBoxButton.OK, MessageBoxImage.Error);
          }
          // remember this connection
          Properties.Settings.Default.Remote = e.URI;
          // The URI and its history are saved only after a successful connect.
          Properties.Settings.Default.RemoteHistory = e.URIHistory;
          Properties.Settings.Default.Save();
        }
        else
        {
          var conn = (aSender as UserControlConnection);
          if (conn != null)
            conn.ConnectCaption = "Connect";
        }
      }
      else
      {
        // Teardown cleans up the data channel and unregisters model control before the connection
        // is disconnected and dropped.
        fWDData?.Cleanup();
        fWDData = null;

        fMCControl?.Unregister();
        fMCControl = null;

        fConnection.StopHeartbeat();
        fConnection.Disconnect();
        fConnection = null;
        var conn = (aSender as UserControlConnection);
        if (conn != null)
          conn.ConnectCaption = "Connect";
      }
    }

    private bool Connection_OnRecover(TConnection aConnection, bool aQuick)
    {
      // After recovery both lists are rebuilt on the UI thread from the state held by fMCControl
      // and fTilerLayers.
      Dispatcher.BeginInvoke((Action) (()=>
      {
        Log.WriteLn("IMB connection recovered..", LogLevel.llNormal);

        RefreshModels();
        RefreshTilerLayers();
      }));
      return true;
    }

    private bool Connection_OnDisconnect(TConnection aConnection)
    {
      // Only logs; the lists keep their rows until a recovery refreshes them.
      Dispatcher.BeginInvoke((Action) (() =>
      {
        Log.WriteLn("IMB connection disconnected, trying to recover..", LogLevel.llNormal);
      }));
      return true;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
      // Refresh does nothing while disconnected.
      if (fConnection != null)
      {
        RefreshModels();
        RefreshTilerLayers();
      }
    }

    private void RefreshModels()
    {
      // The list is cleared first, so it stays empty when there is no model control.
      TilerModels.Clear();

      if (fMCControl == null)
        return;
      // The instances dictionary is enumerated while holding a lock on it.
      lock (fMCControl.Instances.Objects)
      {
        foreach (var pair in fMCControl.Instances.Objects)
        {
          AddModel(pair.Key, pair.Value);
        }
      }
    }

    private void HandleInstance(MCControl aMCControl, Guid aID, MCInstance aInstance, bool aNewOrChanged)
    {
      // Queued on the UI thread because TilerModels is bound; the existing row is found by a
      // linear search on ID.
      Dispatcher.BeginInvoke((Action)(() =>
      {
        TTilerModel model = null;
        foreach (var m in TilerModels)
        {
          if (m.ID.Equals(aID))
          {
            model = m;
            break;
          }
        }

        if (model != null)
        {
          // A known instance that is new or changed gets only its State and Bin updated; otherwise
          // the callback reports it gone and its row is removed.
          if (aNewOrChanged)
          {
            model.State = aInstance.State.ToString();
            model.Bin = aInstance.Bin;
          }
          else
          {
            TilerModels.Remove(model);
          }
        }
        else
        {
          // An unknown instance reported as gone is ignored; a new one goes through AddModel,
          // which may still skip it.
          if (aNewOrChanged)
            AddModel(aID, aInstance);
        }
      }));
    }




    private void AddModel(Guid aID, MCInstance aInstance)
    {
      // Without a known setup, the name falls back to the setup ID's string form and the version
      // stays empty.
      var modelName = aInstance.SetupID.ToString();
      var version = "";
      MCSetup setup;

      if (fMCControl.Setups.Objects.TryGetValue(aInstance.SetupID, out setup))
      {
        modelName = setup.Name;
        version = setup.Version;
      }

      // Case-insensitive prefix filter: "tiler" and "TilerWebService" pass, "MyTiler" does not.
      if (modelName.StartsWith("tiler", StringComparison.OrdinalIgnoreCase))
      {
        // Node shows the node's name when model control knows it, otherwise its ID as text.
        var node = aInstance.NodeID.ToString();
        MCNode nodeD;
        if (fMCControl.Nodes.Objects.TryGetValue(aInstance.NodeID, out nodeD))
        {
          node = nodeD.Name;
        }

        var tiler = new TTilerModel()
        {
          ID = aID,
          Name = modelName,
          Version = version,
          Node = node,
          State = aInstance.State.ToString(),
          Bin = aInstance.Bin
        };
        TilerModels.Add(tiler);
      }
    }


    private void SelectTilerModel(TTilerModel aModel)
    {
      // select the bin if any
      if (aModel!=null && aModel.Bin != null)
        SelectBin(aModel.Bin);

    }

    private void SelectBin(string aBin)
    {
      // The old collection reference is dropped and the not-stored channel cleaned up before a new
      // bin is attached; with a null bin nothing is attached and fTilerLayers stays null.
      fTilerLayers = null;

      fWDNotStoredData.Cleanup();

      if (aBin != null)
      {
        fWDNotStoredBin = fWDNotStoredData.GetBin(aBin);

        fTilerLayers = fWDNotStoredBin.GetCollection<Layer>("TilerLayers");

        // Fields of the base Layer and each listed subclass are registered on the collection
        // before Inquire asks for its contents.
        Layer.RegisterFields(fTilerLayers);
        ReceptorLayer.RegisterFields(fTilerLayers);
        PointLayer.RegisterFields(fTilerLayers);
        PointRadiusLayer.RegisterFields(fTilerLayers);
        PieLayer.RegisterFields(fTilerLayers);
        LineLayer.RegisterFields(fTilerLayers);
        XODRLayer.RegisterFields(fTilerLayers);
        PolygonLayer.RegisterFields(fTilerLayers);
        GeometryPolygonLRLayer.RegisterFields(fTilerLayers);
        ICLayer.RegisterFields(fTilerLayers);
        TextLayer.RegisterFields(fTilerLayers);
        DiffLayer.RegisterFields(fTilerLayers);

        // Incoming objects are instantiated from their class name; a name that does not yield a
        // Layer gives null.
        fTilerLayers.OnObject += (aCollection, aID, aClassName) =>
        {
          return TWDComplexValue.CreateComplexValue(aClassName) as Layer;
        };
        // Each frame commit rebuilds the rows on the UI thread, so the list follows remote changes
        // without polling.
        fTilerLayers.OnFrameCommit += aCollection =>
        {
          Dispatcher.BeginInvoke((Action)(() =>
          {
            RefreshTilerLayers();
          }));
        };
        fTilerLayers.Inquire("");
        
      }
    }

    private void RefreshTilerLayers()
    {
      // Rows are rebuilt from scratch; with no collection the list ends up empty.
      TilerLayers.Clear();

      if (fTilerLayers != null)
      { 
        // The collection's objects are read while holding a lock on the dictionary.
        lock (fTilerLayers.Objects)
        {
          foreach (var pair in fTilerLayers.Objects)
          {
            // Each row copies the common layer properties; Field starts empty and is filled per
            // type below.
            var layer = new TTilerLayer()
            {
              ID = pair.Key,
              Type = pair.Value.GetType().Name,
              Bin = pair.Value.BinName,
              Collection = pair.Value.CollectionName,
              Field = "",
              Projection = pair.Value.ProjectionName,
              URL = pair.Value.URL,
              Extent = pair.Value.Extent
            };

            // Type tests run in order and the first match wins; types not tested here, such as
            // PointRadiusLayer and DiffLayer, keep the empty Field.
            if (pair.Value is ReceptorLayer)
            {
              var l = pair.Value as ReceptorLayer;
              layer.Field = l.FieldNameValue;
            }
            else if (pair.Value is PointLayer)
            {
              var l = pair.Value as PointLayer;
              layer.Field = l.FieldNameValue;
            }
            else if (pair.Value is PieLayer)
            {
              var l = pair.Value as PieLayer;
              layer.Field = l.FieldNameValue;
            }
            else if (pair.Value is LineLayer)
            {
              var l = pair.Value as LineLayer;
              layer.Field = l.FieldNameValue;
            }
            else if (pair.Value is XODRLayer)
            {
              layer.Field = "";
            }
            else if (pair.Value is PolygonLayer)
            {
              var l = pair.Value as PolygonLayer;
              layer.Field = l.FieldNameValue;
            }
            else if (pair.Value is GeometryPolygonLRLayer)
            {
              var l = pair.Value as GeometryPolygonLRLayer;
              // Four field names joined with slashes: value "a", value2 "b" and textures "c" and
              // "d" show as "a/b/c/d".
              layer.Field = $"{l.FieldNameValue}/{l.FieldNameValue2}/{l.FieldNameTexture}/{l.FieldNameTexture2}";
            }
            else if (pair.Value is ICLayer)
            {
              var l = pair.Value as ICLayer;
              layer.Field = $"{l.FieldNameLeftIntensity}/{l.FieldNameRightIntensity}/{l.FieldNameLeftCapacity}/{l.FieldNameRightCapacity}";
            }
            else if (pair.Value is TextLayer)
            {
              var l = pair.Value as TextLayer;
              // For text layers the column shows the text itself rather than a field name.
              layer.Field = l.Text;
            }


            TilerLayers.Add(layer);
          }
        }
      }
    }

    private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (SelectedTilerLayer != null)
      {

        // preview the area?
        // is the textbox the original source?
        var textBlock = (e.OriginalSource as TextBlock);
        // A double click on the cell whose text equals the layer URL opens that URL with the
        // layer's extent; any other cell opens the details dialog.
        if (textBlock!=null && textBlock.Text.Equals(SelectedTilerLayer.URL))
        {
          LayerDetailsWindow.StartURL(SelectedTilerLayer.Extent, SelectedTilerLayer.URL);
        }
        else
        {

          LayerDetailsWindow dlg = null;

          // The dialog is built only if the selected row's ID is still in the collection;
          // otherwise dlg stays null and nothing is shown.
          if (fTilerLayers != null)
          lock (fTilerLayers.Objects)
          {
            Layer l;
            if (fTilerLayers.Objects.TryGetValue(SelectedTilerLayer.ID, out l))
            {
              dlg = new LayerDetailsWindow()
              {
                ID = SelectedTilerLayer.ID.ToString(),
                ID10 = GuidToID10Str(SelectedTilerLayer.ID),
                Bin = l.BinName,
                Collection = l.CollectionName,
                MetaLayerObjectID = GuidToID10(SelectedTilerLayer.ID).Item1, 
                Projection = l.ProjectionName,
                Extent = l.Extent,
                URL = l.URL,
                Palette = l.Palette
              };

              // Each branch selects the tab for the layer's type and copies that type's fields;
              // the first matching test wins, and an unlisted type leaves no tab selected.
              if (l is ReceptorLayer)
              {
                var rl = l as ReceptorLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.ReceptorLayerTab;
                dlg.FieldNameX = rl.FieldNameX;
                dlg.FieldNameY = rl.FieldNameY;
                dlg.FieldNameValue = rl.FieldNameValue;
                dlg.ReceptorEdgeLength = rl.EdgeLength.ToString();
              }
              else if (l is PointLayer)
              {
                var pl = l as PointLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.PointLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameX = pl.FieldNameX;
                dlg.FieldNameY = pl.FieldNameY;
                dlg.FieldNameGeometry = pl.FieldNameGeometry;
                dlg.FieldNameValue = pl.FieldNameValue;
                dlg.Radius = pl.Radius.ToString();
              }
              else if (l is PointRadiusLayer)
              {
                var pl = l as PointRadiusLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.PointLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameX = pl.FieldNameX;
                dlg.FieldNameY = pl.FieldNameY;
                dlg.FieldNameValue = pl.FieldNameValue;
                dlg.FieldNameRadius = pl.FieldNameRadius;
                dlg.Radius = pl.DefaultRadius.ToString();
              }
              else if (l is PieLayer)
              {
                var pl = l as PieLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.PieLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameX = pl.FieldNameX;
                dlg.FieldNameY = pl.FieldNameY;
                dlg.FieldNameGeometry = pl.FieldNameGeometry;
                dlg.FieldNameValue = pl.FieldNameValue;
                dlg.ValueFactor = pl.ValueFactor.ToString();
                dlg.Radius = pl.Radius.ToString();
              }
              else if (l is LineLayer)
              {
                var pl = l as LineLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.LineLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameGeometry = pl.FieldNameGeometry;
                dlg.FieldNameValue = pl.FieldNameValue;
                dlg.LineWidth = pl.Width.ToString();
              }
              else if (l is XODRLayer)
              {
                var pl = l as XODRLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.XODRLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameGeometry = pl.FieldNameGeometry;
              }
              else if (l is PolygonLayer)
              {
                var pl = l as PolygonLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.PolygonLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameGeometry = pl.FieldNameGeometry; 
                dlg.FieldNameValue = pl.FieldNameValue; 
              }
              else if (l is GeometryPolygonLRLayer)
              {
                var pl = l as GeometryPolygonLRLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.GeometryPolygonLRLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameGeometry = pl.FieldNameGeometry;
                dlg.FieldNameValue = pl.FieldNameValue;
                dlg.FieldNameValue2 = pl.FieldNameValue2;
                dlg.FieldNameTexture = pl.FieldNameTexture;
                dlg.FieldNameTexture2 = pl.FieldNameTexture2;
                dlg.ValueFactor = pl.ValueFactor.ToString();
                dlg.TextureFactor = pl.TextureFactor.ToString();
                dlg.ZoomLevelShowNumbers = pl.ZoomLevelToShowValue.ToString();
              }
              else if (l is ICLayer)
              {
                var pl = l as ICLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.ICLayerTab;
                dlg.DimensionID = pl.Dimension.ToString();
                dlg.FieldNameGeometry = pl.FieldNameGeometry;
                dlg.FieldNameLeftIntensity = pl.FieldNameLeftIntensity.ToString();
                dlg.FieldNameRightIntensity = pl.FieldNameRightIntensity.ToString();
                dlg.FieldNameLeftCapacity = pl.FieldNameLeftCapacity.ToString();
                dlg.FieldNameRightCapacity = pl.FieldNameRightCapacity.ToString();
                dlg.IntensityFactor = pl.IntensityFactor.ToString();
                dlg.CapacityFactor = pl.CapacityFactor.ToString();
              }
              else if (l is TextLayer)
              {
                var pl = l as TextLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.TextLayerTab;
                dlg.Text = pl.Text;
              }
              else if (l is DiffLayer)
              {
                var pl = l as DiffLayer;
                dlg.LayerSpecificTabControl.SelectedItem = dlg.DiffLayerTab;
                dlg.DiffCurrentLayerID = pl.MainLayerID.ToString();
                dlg.DiffReferenceLayerID = pl.RefLayerID.ToString();
              }
              else
                dlg.LayerSpecificTabControl.SelectedItem = null;

              // only show the specific tab
              foreach (var item in dlg.LayerSpecificTabControl.Items)
              {
                // Every tab that is not selected is collapsed, so only the one for this type stays
                // visible, or none for an unlisted type.
                var tabItem = item as TabItem;
                if (tabItem!=null && !tabItem.IsSelected)
                  tabItem.Visibility = Visibility.Collapsed;
              }
            }
          }

          // ShowDialog runs after the lock is released, so the modal dialog does not hold the
          // collection lock while it is open.
          var res = dlg?.ShowDialog();
        }
      }
    }

    /// <summary>
    /// Formats the GuidToID10 parts as "int/short/short", for example "1/2/3".
    /// </summary>
    public static string GuidToID10Str(Guid aID)
    {
      var tuple = GuidToID10(aID);

      return $"{tuple.Item1}/{tuple.Item2}/{tuple.Item3}";
    }

    public static Tuple<int,short,short> GuidToID10(Guid aID)
    {
      // ToByteArray stores the first three GUID fields little-endian, so on a little-endian
      // machine bytes 0-3, 4-5 and 6-7 read back as those fields: 00000001-0002-0003-... gives (1,
      // 2, 3). The last eight bytes are not used.
      var bytes = aID.ToByteArray();

      var i1 =  BitConverter.ToInt32(bytes, 0);
      var i2 = BitConverter.ToInt16(bytes, 4);
      var i3 = BitConverter.ToInt16(bytes, 6);

      return new Tuple<int, short, short>(i1,i2,i3);
    }

    /// <summary>
    /// Walks from the menu item to its context menu and the menu's placement target to reach the
    /// list view, then takes its selected row.
    /// </summary>
    private void Layer_Remove_ListView_Click(object sender, RoutedEventArgs e)
    {
      // called from the popup menu on the listview
      if (e.Source is MenuItem menuItem)
      {
        if (menuItem.Parent is ContextMenu contextMenu)
        {
          if (contextMenu.PlacementTarget is ListView listView)
          {
            if (listView.SelectedItem is TTilerLayer layer)
            {
              
              // send an unset layer 
              fTilerLayers?.SetNoObject(layer.ID);

              // Commit sends the pending unset; with no bin selected fTilerLayers is null and
              // neither call runs.
              fTilerLayers?.Commit();
            }           
          }
        }
      }
    }

  }
}
