/*
 * Describes a layer whose own settings are a geometry field and a dimension, registered as
 * "xodrlayer" and moved through the TWD layer collection like the other layer classes.
 * RegisterFields sets the keys, SetFields sends both settings on a full update only, and
 * ResetFields re-sends them when they are set.
 */
using System;

using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
  public class XODRLayer: Layer
  {
    /// <summary>
    /// -1 means unset; ResetFields skips it, but SetFields does not.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameGeometry;
    static public uint KeyLayerDimension { get; private set; }
    static public uint KeyLayerFieldNameGeometry { get; private set; }

    public override byte[] Encode()
    {
      // Base layer bytes first, then dimension and geometry field, written even when unset.
      return TByteBuffer.BB_join(new Byte[][]{
        base.Encode(),
        TByteBuffer.BB_key_int32(KeyLayerDimension, Dimension),
        TByteBuffer.BB_key_string(KeyLayerFieldNameGeometry,FieldNameGeometry),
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
        return "xodrlayer";
      }
    }

    static XODRLayer()
    {
      TWDComplexValue.RegisterClass<XODRLayer>(FieldTypeStatic);
    }

    static public void RegisterFields(TWDCollection<Layer> aCollection)
    {
      // The setters cast with as, so an object that is not an XODRLayer throws
      // NullReferenceException on assignment.
      KeyLayerDimension=aCollection.Register_field_int32("Dimension_XODR",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as XODRLayer).Dimension=aValue;
        },
        null,null);
      KeyLayerFieldNameGeometry=aCollection.Register_field_string("FieldNameGeometry_XODR",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as XODRLayer).FieldNameGeometry=aValue;
        },
      null,null);
    }
    /// <summary>
    /// A meta update sends nothing at all. On a full update the dimension is sent even when it is
    /// -1.
    /// </summary>
    static public void SetFields(bool aMetaLayerUpdate,TWDCollection<Layer> aTilerLayers
      ,Guid aTilerLayerID,Layer aTilerLayerAPI,
      string aFieldNameGeometry,int aDimension
      )
    {
      if (!aMetaLayerUpdate)
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameGeometry,ref (aTilerLayerAPI as XODRLayer).FieldNameGeometry,aFieldNameGeometry,double.NaN);
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerDimension,ref (aTilerLayerAPI as XODRLayer).Dimension,aDimension,double.NaN);
      }
    }

    /// <summary>
    /// After the base layer's reset, re-sends the dimension unless it is -1 and the geometry field
    /// unless it is null or empty.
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
    }

  }
}
