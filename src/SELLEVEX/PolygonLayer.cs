/*
 * Describes a layer of polygons taken from a geometry field and coloured or labelled from a value
 * field, moving its settings through the TWD layer collection. RegisterFields fills the static
 * keys first. SetFields pushes caller values into a tiler layer, ResetFields re-sends what an
 * instance holds, and Encode and GetJSON serialize it.
 */
using System;

using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
namespace SELLEVEX
{
  public class PolygonLayer: Layer
  {
    /// <summary>
    /// -1 means unset; SetFields and ResetFields both skip sending it then.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameGeometry;
    public string FieldNameValue;
    /// <summary>
    /// Keys returned by RegisterFields; each one is 0 until that call runs.
    /// </summary>
    static public uint KeyLayerDimension { get; private set; }
    static public uint KeyLayerFieldNameGeometry { get; private set; }
    static public uint KeyLayerFieldNameValue { get; private set; }

    public override byte[] Encode()
    {
      // Base layer bytes first, then dimension, geometry field and value field, written even when
      // unset.
      return TByteBuffer.BB_join(new Byte[][]{
        base.Encode(),
        TByteBuffer.BB_key_int32(KeyLayerDimension, Dimension),
        TByteBuffer.BB_key_string(KeyLayerFieldNameGeometry,FieldNameGeometry),
        TByteBuffer.BB_key_string(KeyLayerFieldNameValue,FieldNameValue),
      });    
    }
    public override TWDComplexValue Decode(TByteBuffer aBuffer)
    {
      return null;
    }

    public override string GetJSON()
    {
      return Newtonsoft.Json.JsonConvert.SerializeObject(this);
    }    

    public override string FieldType
    {
      get
      {
        return FieldTypeStatic;
      }
    }
    static public string FieldTypeStatic
    {
      get
      {
        return "polygonlayer";
      }
    }

    static PolygonLayer()
    {
      TWDComplexValue.RegisterClass<PolygonLayer>(FieldTypeStatic);
    }

    static public void RegisterFields(TWDCollection<Layer> aCollection)
    {
      // The setters cast with as, so an object that is not a PolygonLayer throws
      // NullReferenceException on assignment.
      KeyLayerDimension=aCollection.Register_field_int32("Dimension_POLY",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as PolygonLayer).Dimension=aValue;
        },
        null,null);
      KeyLayerFieldNameGeometry=aCollection.Register_field_string("FieldNameGeometry_POLY",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PolygonLayer).FieldNameGeometry=aValue;
        },
      null,null);
      KeyLayerFieldNameValue=aCollection.Register_field_string("FieldNameValue_POLY",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PolygonLayer).FieldNameValue=aValue;
        },
      null,null);
    }
    /// <summary>
    /// A meta update sends only the value expression. A full update also sends the geometry field,
    /// and the dimension unless it is -1. aTilerLayerAPI must be a PolygonLayer.
    /// </summary>
    static public void SetFields(bool aMetaLayerUpdate,TWDCollection<Layer> aTilerLayers
      ,Guid aTilerLayerID,Layer aTilerLayerAPI,
      int aDimension,
      string aGeometryFieldName,
      string aValueExpr
      )
    {
      if (!aMetaLayerUpdate)
      {
        if (aDimension!=-1)
        {
          aTilerLayers.SetValue(aTilerLayerID,KeyLayerDimension,ref (aTilerLayerAPI as PolygonLayer).Dimension,aDimension,double.NaN);
        }
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameGeometry,ref (aTilerLayerAPI as PolygonLayer).FieldNameGeometry,aGeometryFieldName,double.NaN);
      }
      // A null or empty expression keeps the current FieldNameValue.
      if ((aValueExpr!=null) && aValueExpr.Length>0)
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameValue,ref (aTilerLayerAPI as PolygonLayer).FieldNameValue,aValueExpr,double.NaN);
      }
    }

    /// <summary>
    /// Re-sends, after the base layer's reset, each field that is set; a dimension of -1 and empty
    /// strings are skipped.
    /// </summary>
    public override void ResetFields(TWDCollection<Layer> aTilerCollection,Guid aID)
    {
      base.ResetFields(aTilerCollection,aID);

      if (Dimension!=-1)
      {
        aTilerCollection.SetValue(aID,KeyLayerDimension,ref Dimension,Dimension,double.NaN);
      }

      if (!String.IsNullOrEmpty(FieldNameGeometry))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameGeometry,ref FieldNameGeometry,FieldNameGeometry,double.NaN);
      }
      if (!String.IsNullOrEmpty(FieldNameValue))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameValue,ref FieldNameValue,FieldNameValue,double.NaN);
      }
    }

  }
}
