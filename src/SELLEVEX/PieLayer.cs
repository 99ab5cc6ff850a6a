/*
 * Describes a layer of pie symbols, positioned either by X and Y fields or by a geometry field,
 * and moves its settings through the TWD layer collection. RegisterFields fills the static keys
 * first. The two SetFields overloads then push caller values into a tiler layer, ResetFields
 * re-sends what an instance holds, and Encode and GetJSON serialize it. The value factor is stored
 * as the reciprocal of the one SetFields receives.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
  public class PieLayer: Layer
  {
    /// <summary>
    /// -1 means unset. ResetFields skips it in that case, and neither SetFields overload sets it.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameX;
    public string FieldNameY;
    public string FieldNameGeometry;
    public string FieldNameValue;
    /// <summary>
    /// Holds 1 divided by the factor passed to SetFields. The default of 1.0 is its own reciprocal.
    /// </summary>
    public double ValueFactor=1.0;
    public int Radius=10;
    /// <summary>
    /// Keys returned by RegisterFields; until that call runs, each one is 0.
    /// </summary>
    static public uint KeyLayerDimension { get; private set; }
    static public uint KeyLayerFieldNameX { get; private set; }
    static public uint KeyLayerFieldNameY { get; private set; }
    static public uint KeyLayerFieldNameGeometry { get; private set; }
    static public uint KeyLayerFieldNameValue { get; private set; }
    static public uint KeyLayerValueFactor { get; private set; }
    static public uint KeyLayerRadius { get; private set; }

    public override byte[] Encode()
    {
      // Writes the base layer's bytes, then every pie field under its key in a fixed order,
      // whether or not it is set.
      return TByteBuffer.BB_join(new Byte[][]{
        base.Encode(),
        TByteBuffer.BB_key_int32(KeyLayerDimension, Dimension),
        TByteBuffer.BB_key_string(KeyLayerFieldNameX,FieldNameX),
        TByteBuffer.BB_key_string(KeyLayerFieldNameY,FieldNameY),
        TByteBuffer.BB_key_string(KeyLayerFieldNameGeometry,FieldNameGeometry),
        TByteBuffer.BB_key_string(KeyLayerFieldNameValue,FieldNameValue),
        TByteBuffer.BB_key_double(KeyLayerValueFactor,ValueFactor),
        TByteBuffer.BB_key_int32(KeyLayerRadius,Radius)
      });    
    }
    public override TWDComplexValue Decode(TByteBuffer aBuffer)
    {
      return null;
    }

    public override string GetJSON()
    {
      // Serializes the public instance members, including the inherited ones; the static keys are
      // left out.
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
        return "pielayer";
      }
    }

    /// <summary>
    /// Runs before the first use of PieLayer, so calling RegisterFields also registers the class
    /// under "pielayer".
    /// </summary>
    static PieLayer()
    {
      TWDComplexValue.RegisterClass<PieLayer>(FieldTypeStatic);
    }

    static public void RegisterFields(TWDCollection<Layer> aCollection)
    {
      // Each registration pairs a name ending in _PIE with a setter that casts with as, so the
      // object must be a PieLayer or the assignment throws NullReferenceException.
      KeyLayerDimension=aCollection.Register_field_int32("Dimension_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as PieLayer).Dimension=aValue;
        },
        null,null);
      KeyLayerFieldNameX=aCollection.Register_field_string("FieldNameX_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PieLayer).FieldNameX=aValue;
        },
      null,null);
      KeyLayerFieldNameY=aCollection.Register_field_string("FieldNameY_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PieLayer).FieldNameY=aValue;
        },
      null,null);
      KeyLayerFieldNameGeometry=aCollection.Register_field_string("FieldNameGeometry_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PieLayer).FieldNameGeometry=aValue;
        },
      null,null);
      KeyLayerFieldNameValue=aCollection.Register_field_string("FieldNameValue_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, string aValue)
        {
          (aObject as PieLayer).FieldNameValue=aValue;
        },
      null,null);
      KeyLayerValueFactor=aCollection.Register_field_double("ValueFactor_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, double aValue)
        {
          (aObject as PieLayer).ValueFactor=aValue;
        },
      null,null);
      KeyLayerRadius=aCollection.Register_field_int32("Radius_PIE",
        delegate(Guid aID, Layer aObject, uint aKey, double aTimeStamp, int aValue)
        {
          (aObject as PieLayer).Radius=aValue;
        },
      null,null);
    }

    /// <summary>
    /// Overload for layers positioned by coordinate columns. A full update sends X, Y and radius; a
    /// meta update skips them. The value field and factor are sent only together, and only when a
    /// value field name is given, so the factor cannot be changed on its own.
    /// </summary>
    static public void SetFields(
      bool aMetaLayerUpdate,
      TWDCollection<Layer> aTilerLayers,
      Guid aTilerLayerID,Layer aTilerLayerAPI,
      string aFieldNameX,
      string aFieldNameY,
      string aPieValueFieldName,double aPieValueFactor,
      int aRadius)
    {
      if (!aMetaLayerUpdate)
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameX,ref (aTilerLayerAPI as PieLayer).FieldNameX,aFieldNameX,double.NaN);
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameY,ref (aTilerLayerAPI as PieLayer).FieldNameY,aFieldNameY,double.NaN);
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerRadius,ref (aTilerLayerAPI as PieLayer).Radius,aRadius,double.NaN);
      }

      if (!String.IsNullOrEmpty(aPieValueFieldName))
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameValue,ref (aTilerLayerAPI as PieLayer).FieldNameValue,aPieValueFieldName,double.NaN);
        // Sends the reciprocal: a factor of 4 is stored as 0.25. A factor of 0 gives positive
        // infinity, because double division does not throw.
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerValueFactor,ref (aTilerLayerAPI as PieLayer).ValueFactor,1/aPieValueFactor,double.NaN);
      }
    }
    /// <summary>
    /// Same as the coordinate overload, but positions come from one geometry field instead of X and
    /// Y columns.
    /// </summary>
    static public void SetFields(
      bool aMetaLayerUpdate,
      TWDCollection<Layer> aTilerLayers,
      Guid aTilerLayerID,Layer aTilerLayerAPI,
      string aFieldNameGeometry,
      string aPieValueFieldName,double aPieValueFactor,
      int aRadius)
    {
      if (!aMetaLayerUpdate)
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameGeometry,ref (aTilerLayerAPI as PieLayer).FieldNameGeometry,aFieldNameGeometry,double.NaN);
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerRadius,ref (aTilerLayerAPI as PieLayer).Radius,aRadius,double.NaN);
      }

      if (!String.IsNullOrEmpty(aPieValueFieldName))
      {
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerFieldNameValue,ref (aTilerLayerAPI as PieLayer).FieldNameValue,aPieValueFieldName,double.NaN);
        aTilerLayers.SetValue(aTilerLayerID,KeyLayerValueFactor,ref (aTilerLayerAPI as PieLayer).ValueFactor,1/aPieValueFactor,double.NaN);
      }
    }
    /// <summary>
    /// Re-sends held values after the base layer's reset. ValueFactor is already a reciprocal, so
    /// it is re-sent as it is and not inverted again. ValueFactor and Radius are sent every time.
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
      if (!String.IsNullOrEmpty(FieldNameGeometry))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameGeometry,ref FieldNameGeometry,FieldNameGeometry,double.NaN);
      }
      if (!String.IsNullOrEmpty(FieldNameValue))
      {
        aTilerCollection.SetValue(aID,KeyLayerFieldNameValue,ref FieldNameValue,FieldNameValue,double.NaN);
      }
      aTilerCollection.SetValue(aID,KeyLayerValueFactor,ref ValueFactor,ValueFactor,double.NaN);

      aTilerCollection.SetValue(aID,KeyLayerRadius,ref Radius,Radius,double.NaN);
    }

  }
}
