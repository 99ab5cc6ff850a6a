/*
 * Describes a layer of points located by X and Y fields, with a value field, a radius field and a
 * default radius, and moves these settings through the TWD layer collection. RegisterFields must
 * run first to set the static keys that Encode and ResetFields use. There is no SetFields helper
 * here; ResetFields re-sends whatever the instance already holds.
 */
using System;

using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
  public class PointRadiusLayer: Layer
  {
    /// <summary>
    /// -1 means unset, and ResetFields skips it in that case.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameX;
    public string FieldNameY;
    public string FieldNameValue;
    public string FieldNameRadius;
    /// <summary>
    /// Registered under the name "Radius_POINTRAD", not one built from DefaultRadius.
    /// </summary>
    public double DefaultRadius=3.0;
    /// <summary>
    /// Keys returned by RegisterFields; each one is 0 until that call runs.
    /// </summary>
    static public uint KeyLayerDimension { get; private set; }
    static public uint KeyLayerFieldNameX { get; private set; }
    static public uint KeyLayerFieldNameY { get; private set; }
    static public uint KeyLayerFieldNameValue { get; private set; }
    static public uint KeyLayerFieldNameRadius { get; private set; }
    static public uint KeyLayerDefaultRadius { get; private set; }

    public override byte[] Encode()
    {
      // Base layer bytes come first, followed by all six fields in a fixed order, set or not.
      return TByteBuffer.BB_join(new Byte[][]{
        base.Encode(),
        TByteBuffer.BB_key_int32(KeyLayerDimension, Dimension),
        TByteBuffer.BB_key_string(KeyLayerFieldNameX,FieldNameX),
        TByteBuffer.BB_key_string(KeyLayerFieldNameY,FieldNameY),
        TByteBuffer.BB_key_string(KeyLayerFieldNameValue,FieldNameValue),
        TByteBuffer.BB_key_string(KeyLayerFieldNameRadius,FieldNameRadius),
        TByteBuffer.BB_key_double(KeyLayerDefaultRadius,DefaultRadius)
      });    
    }
    public override TWDComplexValue Decode(TByteBuffer aBuffer)
    {
      return null;
    }

    public override string GetJSON()
    {
      // Writes the public instance members, including inherited ones; Json.NET ignores the static
      // keys.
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
        return "pointradiuslayer";
      }
    }

    /// <summary>
    /// Runs before the first use of the type, so RegisterFields registers "pointradiuslayer" as a
    /// side effect.
    /// </summary>
    static PointRadiusLayer()
    {
      TWDComplexValue.RegisterClass<PointRadiusLayer>(FieldTypeStatic);
    }

    static public void RegisterFields(TWDCollection<Layer> aCollection)
    {
      // The setters cast with as, so an object that is not a PointRadiusLayer throws
      // NullReferenceException on assignment.
      KeyLayerDimension=aCollection.Register_field_int32("Dimension_POINTRAD",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as PointRadiusLayer).Dimension=aValue;
        },
        null,null);
      KeyLayerFieldNameX=aCollection.Register_field_string("FieldNameX_POINTRAD",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PointRadiusLayer).FieldNameX=aValue;
        },
      null,null);
      KeyLayerFieldNameY=aCollection.Register_field_string("FieldNameY_POINTRAD",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          ( aObject as PointRadiusLayer).FieldNameY=aValue;
        },
      null,null);
      KeyLayerFieldNameValue=aCollection.Register_field_string("FieldNameValue_POINTRAD",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PointRadiusLayer).FieldNameValue=aValue;
        },
      null,null);
      KeyLayerFieldNameRadius=aCollection.Register_field_string("FieldNameRadius_POINTRAD",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PointRadiusLayer).FieldNameRadius=aValue;
        },
      null,null);
      KeyLayerDefaultRadius=aCollection.Register_field_double("Radius_POINTRAD",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, double aValue)
        {
          (aObject as PointRadiusLayer).DefaultRadius=aValue;
        },
      null,null);

    }

    /// <summary>
    /// Runs the base reset, then re-sends each field set on this instance, passing the field as
    /// both target and value. DefaultRadius is always sent, for example 3.0 when it has never been
    /// changed.
    /// </summary>
    public override void ResetFields(TWDCollection<Layer> aTilerCollection,Guid aID)
    {
      base.ResetFields(aTilerCollection,aID);
      
      if (Dimension!=-1)
      {
        aTilerCollection.SetValue(aID,KeyLayerDimension,ref Dimension,Dimension,double.NaN);
      }
      if (!String.IsNullOrEmpty(FieldNameX))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameX,ref FieldNameX,FieldNameX,double.NaN);
      }
      if (!String.IsNullOrEmpty(FieldNameY))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameY,ref FieldNameY,FieldNameY,double.NaN);
      }
      if (!String.IsNullOrEmpty(FieldNameValue))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameValue,ref FieldNameValue,FieldNameValue,double.NaN);
      }
      if (!String.IsNullOrEmpty(FieldNameRadius))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameRadius,ref FieldNameRadius,FieldNameRadius,double.NaN);
      }
      aTilerCollection.SetValue(aID,KeyLayerDefaultRadius,ref DefaultRadius,DefaultRadius,double.NaN);      
    }

  }


}
