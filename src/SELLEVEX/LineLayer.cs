/*
 * Describes a map layer drawn as lines and carries its settings through the TWD layer collection.
 * RegisterFields must run once against that collection first, because it fills the static keys
 * that Encode, SetFields and ResetFields attach to every value; until it runs, every key is 0.
 * SetFields pushes values from a caller into a tiler layer, ResetFields re-sends the values an
 * instance already holds, and Encode and GetJSON turn the instance into bytes or JSON.
 */
using System;

using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
  public class LineLayer: Layer
  {
    /// <summary>
    /// -1 means no dimension has been chosen. SetFields and ResetFields do not send it while it is
    /// -1, but Encode still writes it.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameGeometry;
    public string FieldNameValue;
    public string FieldNameValue2;
    public int Width = 3;
    /// <summary>
    /// Also starts at -1, but ResetFields sends it even then.
    /// </summary>
    public int ZoomLevelToShowValue=-1;
    /// <summary>
    /// Keys returned by RegisterFields. Encode, SetFields and ResetFields all label their values
    /// with these keys.
    /// </summary>
    static public uint KeyLayerDimension { get; private set; }
    static public uint KeyLayerFieldNameGeometry { get; private set; }
    static public uint KeyLayerFieldNameValue { get; private set; }
    static public uint KeyLayerFieldNameValue2 { get; private set; }
    static public uint KeyLayerWidth { get; private set; }
    static public uint KeyLayerZoomLevelToShowValues { get; private set; }

    public override byte[] Encode()
    {
      // Appends this class's key/value pairs after the base layer's bytes in a fixed order. Every
      // field is written, including -1 and unset strings.
      return TByteBuffer.BB_join(new Byte[][]{
        base.Encode(),
        TByteBuffer.BB_key_int32(KeyLayerDimension, Dimension),
        TByteBuffer.BB_key_string(KeyLayerFieldNameGeometry,FieldNameGeometry),
        TByteBuffer.BB_key_string(KeyLayerFieldNameValue,FieldNameValue),
        TByteBuffer.BB_key_string(KeyLayerFieldNameValue2,FieldNameValue2),
        TByteBuffer.BB_key_int32(KeyLayerWidth,Width),
        TByteBuffer.BB_key_int32(KeyLayerZoomLevelToShowValues,ZoomLevelToShowValue),
      });    
    }
    public override TWDComplexValue Decode(TByteBuffer aBuffer)
    {
      return null;
    }

    public override string GetJSON()
    {
      // Json.NET writes the public instance fields and properties, including inherited ones, and
      // skips the static keys.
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
        return "linelayer";
      }
    }

    static LineLayer()
    {
      TWDComplexValue.RegisterClass<LineLayer>(FieldTypeStatic);
    }

    static public void RegisterFields(TWDCollection<Layer> aCollection)
    {
      // Each call binds a field name to a setter delegate and keeps the key that comes back. The
      // delegates cast with as, so an object of another Layer class gives null and the assignment
      // throws NullReferenceException.
      KeyLayerDimension=aCollection.Register_field_int32("Dimension_LINE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as LineLayer).Dimension=aValue;
        },
        null,null);
      KeyLayerFieldNameGeometry=aCollection.Register_field_string("FieldNameGeometry_LINE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as LineLayer).FieldNameGeometry=aValue;
        },
      null,null);
      KeyLayerFieldNameValue=aCollection.Register_field_string("FieldNameValue_LINE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as LineLayer).FieldNameValue=aValue;
        },
      null,null);
      KeyLayerFieldNameValue2=aCollection.Register_field_string("FieldNameValue2_LINE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as LineLayer).FieldNameValue2=aValue;
        },
      null,null);
      KeyLayerWidth=aCollection.Register_field_int32("Width_LINE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as LineLayer).Width=aValue;
        },
      null,null);
      KeyLayerZoomLevelToShowValues=aCollection.Register_field_int32("ZoomLevelToShowValues_LINE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as LineLayer).ZoomLevelToShowValue=aValue;
        },
      null,null);

    }
    /// <summary>
    /// When aMetaLayerUpdate is true, only the value expression is sent. FieldNameValue2 and
    /// ZoomLevelToShowValue are never set here. aTilerLayerAPI must be a LineLayer, or the casts
    /// give null.
    /// </summary>
    static public void SetFields(bool aMetaLayerUpdate,TWDCollection<Layer> aTilerLayers
      ,Guid aTilerLayerID,Layer aTilerLayerAPI,
      int aDimension,
      string aGeometryFieldName,
      int aWidth,
      string aValueExpr
      )
    {
      if (!aMetaLayerUpdate)
      {
        if (aDimension!=-1)
        {
          aTilerLayers.SetValue(aTilerLayerID,KeyLayerDimension,ref (aTilerLayerAPI as LineLayer).Dimension,aDimension,double.NaN);
        }
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameGeometry,ref (aTilerLayerAPI as LineLayer).FieldNameGeometry,aGeometryFieldName,double.NaN);
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerWidth,ref (aTilerLayerAPI as LineLayer).Width,aWidth,double.NaN);
      }
      // A null or empty expression leaves FieldNameValue as it was, even on a full update.
      if ((aValueExpr!=null) && aValueExpr.Length>0)
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameValue,ref (aTilerLayerAPI as LineLayer).FieldNameValue,aValueExpr,double.NaN);
      }
    }

    /// <summary>
    /// Runs the base layer's reset first, then re-sends each held value, passing the field as both
    /// target and value; with Width 3, for example, 3 is sent again. A dimension of -1 and empty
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

      if (!String.IsNullOrEmpty(FieldNameValue2))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameValue2,ref FieldNameValue2,FieldNameValue2,double.NaN);
      }
      aTilerCollection.SetValue(aID,KeyLayerWidth,ref Width,Width,double.NaN);
      aTilerCollection.SetValue(aID,KeyLayerZoomLevelToShowValues,ref ZoomLevelToShowValue,ZoomLevelToShowValue,double.NaN);
    }

  }
}
