using System;
using System.Collections.Generic;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The core calls TilerEditor's jobs rest on (its window is WPF and does not run here): the
   /// TilerLayers collection of a bin, against the stand-in hub (its bin list and tiler models
   /// come from TWDData and model control as mccontrol's do: MccontrolTests).
   /// </summary>
   public class TilerEditorTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;

      public TilerEditorTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private static string NewBin()
      {
         return "tiler" + Guid.NewGuid().ToString("N").Substring(0, 8);
      }

      /// <summary>
      /// The TilerLayers collection of a notstoreddata bin as MainWindow.SelectBin opens it: the
      /// fields of every layer class registered, objects made by the class name they came with.
      /// </summary>
      private static TWDCollection<Layer> TilerLayers(TConnection aConnection, string aBin)
      {
         TWDCollection<Layer> lLayers = new TWDData(aConnection, "notstoreddata").GetBin(aBin).GetCollection<Layer>("TilerLayers");
         Layer.RegisterFields(lLayers);
         ReceptorLayer.RegisterFields(lLayers);
         PointLayer.RegisterFields(lLayers);
         PointRadiusLayer.RegisterFields(lLayers);
         PieLayer.RegisterFields(lLayers);
         LineLayer.RegisterFields(lLayers);
         XODRLayer.RegisterFields(lLayers);
         PolygonLayer.RegisterFields(lLayers);
         GeometryPolygonLRLayer.RegisterFields(lLayers);
         ICLayer.RegisterFields(lLayers);
         TextLayer.RegisterFields(lLayers);
         DiffLayer.RegisterFields(lLayers);
         lLayers.OnObject += (aCollection, aID, aClassName) => TWDComplexValue.CreateComplexValue(aClassName) as Layer;
         return lLayers;
      }

      [Fact]
      public void LayersComeBackAsTheClassTheyWereWrittenAs()
      {
         string lBin = NewBin();
         TWDCollection<Layer> lWriter = TilerLayers(fHub.Connect(), lBin);
         List<Layer> lLayers = new List<Layer>
         {
            new ReceptorLayer { FieldNameX = "x", EdgeLength = 25 },
            new PointLayer { FieldNameValue = "no2", Radius = 5 },
            new PointRadiusLayer { FieldNameY = "y", FieldNameRadius = "r", DefaultRadius = 4.5 },
            new PieLayer { FieldNameGeometry = "geom", ValueFactor = 0.5 },
            new LineLayer { FieldNameValue = "intensity", Width = 7 },
            new XODRLayer { FieldNameGeometry = "road", Dimension = 2 },
            new PolygonLayer { FieldNameValue = "area" },
            new GeometryPolygonLRLayer { FieldNameTexture2 = "right", ZoomLevelToShowValue = 14 },
            new ICLayer { FieldNameRightCapacity = "cap", CapacityFactor = 2 },
            new TextLayer { Text = "label" },
            new DiffLayer { MainLayerID = Guid.NewGuid(), RefLayerID = Guid.NewGuid() }
         };
         lLayers[0].Palette = new TRampPalette("ramp", new[] { new TRampPaletteEntry(0xFF000000, 0, "0"), new TRampPaletteEntry(0xFFFFFFFF, 10, "10") }, 0xFF0000FF, 0x00000000, 0xFFFF0000);
         // as a tiler writes a layer: its class name before its id, then its encoding as fields
         List<Guid> lIDs = new List<Guid>();
         foreach (Layer lLayer in lLayers)
         {
            lLayer.BinName = lBin;
            lLayer.CollectionName = lLayer.FieldType;
            lLayer.URL = "http://tiler/" + lLayer.FieldType;
            lLayer.Extent = new TWDExtent(1, 2, 3, 4);
            lIDs.Add(Guid.NewGuid());
            lWriter.EventEntry.SignalEvent(TByteBuffer.BB_join(
               TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, lLayer.FieldType),
               TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lIDs[^1]),
               lLayer.Encode()));
         }
         // a request on the writer's connection comes back after its events reached the store
         Assert.True(lWriter.Inquire());

         TWDCollection<Layer> lReader = TilerLayers(fHub.Connect(), lBin);
         Assert.True(lReader.Inquire());
         Assert.Equal(lLayers.Count, lReader.Objects.Count);
         for (int i = 0; i < lLayers.Count; i++)
         {
            Layer lRead = lReader.Objects[lIDs[i]];
            Assert.IsType(lLayers[i].GetType(), lRead);
            Assert.Equal(lLayers[i].Encode(), lRead.Encode());
         }
         Assert.Equal("r", ((PointRadiusLayer)lReader.Objects[lIDs[2]]).FieldNameRadius);
         Assert.Equal(0xFF808080u, ((TRampPalette)lReader.Objects[lIDs[0]].Palette).ValueToColors(5).Fill.Color);
      }
   }
}
