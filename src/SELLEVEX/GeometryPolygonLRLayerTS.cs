/*
 * Holds the same polygon layer settings as GeometryPolygonLRLayer, in a separate class registered
 * as "geometrypolygonlrlayer_ts". Its collection field names end in _GPLR_TS instead of _GPLR, so
 * the two classes register separate fields and keys. RegisterFields must run before Encode,
 * SetFields or ResetFields so that the keys are the collection's values rather than 0. SetFields
 * writes caller-supplied settings through the collection, and ResetFields writes back the settings
 * this instance already holds.
 */
using System;

namespace SELLEVEX
{
  public class GeometryPolygonLRLayerTS : Layer
  {
    /// <summary>
    /// -1 stands for no dimension; both SetFields and ResetFields test for it before writing this
    /// field.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameGeometry;
    public string FieldNameValue;
    public string FieldNameValue2;
    public string FieldNameTexture;
    public string FieldNameTexture2;
    /// <summary>
    /// Defaults of 1; values set through SetFields are the reciprocals of its arguments.
    /// </summary>
    public double ValueFactor = 1;
    public double TextureFactor = 1;  

    /// <summary>
    /// These static keys are shared by every instance and stay 0 until RegisterFields has run.
    /// </summary>
    public static uint KeyLayerDimension { get; private set; }
    public static uint KeyLayerFieldNameGeometry { get; private set; }
    public static uint KeyLayerFieldNameValue { get; private set; }
    public static uint KeyLayerFieldNameValue2 { get; private set; }
    public static uint KeyLayerFieldNameTexture { get; private set; }
    public static uint KeyLayerFieldNameTexture2 { get; private set; }
    public static uint KeyLayerValueFactor { get; private set; }
    public static uint KeyLayerTextureFactor { get; private set; }

    /// <summary>
    /// -1 by default and sent by ResetFields whatever its value.
    /// </summary>
    public int ZoomLevelToShowValue = -1;
    public static uint KeyLayerZoomLevelToShowValues { get; private set; }



    public GeometryPolygonLRLayerTS() : base() { }

    override public byte[] Encode()
    {
      // Serializes the base layer first, then the string settings, Dimension, the two factors and
      // the zoom level, each tagged with its registered key.
      return TByteBuffer.BB_join(new[] {
          base.Encode(),
          TByteBuffer.BB_key_string (KeyLayerFieldNameGeometry, FieldNameGeometry),
          TByteBuffer.BB_key_string (KeyLayerFieldNameValue, FieldNameValue),
          TByteBuffer.BB_key_string (KeyLayerFieldNameValue2, FieldNameValue2), 
          TByteBuffer.BB_key_string (KeyLayerFieldNameTexture, FieldNameTexture),
          TByteBuffer.BB_key_string (KeyLayerFieldNameTexture2, FieldNameTexture2),
          TByteBuffer.BB_key_int32 (KeyLayerDimension, Dimension),
          TByteBuffer.BB_key_double (KeyLayerValueFactor, ValueFactor),
          TByteBuffer.BB_key_double (KeyLayerTextureFactor, TextureFactor),
          TByteBuffer.BB_key_int32 (KeyLayerZoomLevelToShowValues, ZoomLevelToShowValue)
      });
    }

    override public TWDComplexValue Decode(TByteBuffer aBuffer)
    {
      return null;
    }

    public override string GetJSON() => Newtonsoft.Json.JsonConvert.SerializeObject(this);
    override public string FieldType => FieldTypeStatic;
    static public string FieldTypeStatic => "geometrypolygonlrlayer_ts"; 

    /// <summary>
    /// Registers the class with TWDComplexValue under "geometrypolygonlrlayer_ts" once, before the
    /// type is first used.
    /// </summary>
    static GeometryPolygonLRLayerTS()
    {
      TWDComplexValue.RegisterClass<GeometryPolygonLRLayerTS>(FieldTypeStatic);
    }

    /// <summary>
    /// Stores the key returned for each _GPLR_TS name. The setter lambdas cast the object with as,
    /// so a non-matching object makes the assignment throw NullReferenceException.
    /// </summary>
    public static void RegisterFields(TWDCollection<Layer> aCollection)
    {
      KeyLayerDimension = aCollection.Register_field_int32(
        "Dimension_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).Dimension = aValue
      );
      KeyLayerFieldNameGeometry = aCollection.Register_field_string(
        "FieldNameGeometry_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).FieldNameGeometry = aValue
      );
      KeyLayerFieldNameValue = aCollection.Register_field_string(
        "FieldNameValue_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).FieldNameValue = aValue
      );
      KeyLayerFieldNameValue2 = aCollection.Register_field_string(
        "FieldNameValue2_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).FieldNameValue2 = aValue
      );
      KeyLayerFieldNameTexture = aCollection.Register_field_string(
        "FieldNameTexture_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).FieldNameTexture = aValue
      );
      KeyLayerFieldNameTexture2 = aCollection.Register_field_string(
        "FieldNameTexture2_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).FieldNameTexture2 = aValue
      );
      KeyLayerValueFactor = aCollection.Register_field_double(
        "ValueFactor_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).ValueFactor = aValue
      );
      KeyLayerTextureFactor = aCollection.Register_field_double(
        "TextureFactor_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).TextureFactor = aValue
      );
      KeyLayerZoomLevelToShowValues = aCollection.Register_field_int32(
        "ZoomLevelToShowValues_GPLR_TS",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayerTS).ZoomLevelToShowValue = aValue
      );
    }

    /// <summary>
    /// Takes the new settings for layer aTilerLayerID and hands each one to the collection together
    /// with a reference to the matching field of aTilerLayerAPI. aMetaLayerUpdate is not read here.
    /// The factor arguments come texture first, value second.
    /// </summary>
    public static void SetFields(
      bool aMetaLayerUpdate,
      TWDCollection<Layer> aTilerLayers,
      Guid aTilerLayerID,
      Layer aTilerLayerAPI,
      int aDimension,
      string aGeometryFieldName,
      string aValueSplitL,
      string aValueSplitR,
      string aTextureSplitL,
      string aTextureSplitR,
      double aTextureFactor,
      double aValueFactor,
      int aZoomLevelToShowValue
    ) {
      // The as-cast to GeometryPolygonLRLayerTS yields null for any other layer type, and the ref
      // to its field then throws NullReferenceException.
      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameGeometry,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).FieldNameGeometry,
        aGeometryFieldName
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameValue,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).FieldNameValue,
        aValueSplitL
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameValue2,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).FieldNameValue2,
        aValueSplitR
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameTexture,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).FieldNameTexture,
        aTextureSplitL
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameTexture2,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).FieldNameTexture2,
        aTextureSplitR
      );

      // A texture factor of 2 is stored as 0.5. A factor of 0 yields positive infinity, because
      // double division does not throw.
      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerTextureFactor,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).TextureFactor,
        1.0 / aTextureFactor
      );

      // The value factor is inverted the same way, so 10 becomes 0.1.
      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerValueFactor,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).ValueFactor,
        1.0 / aValueFactor
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerZoomLevelToShowValues,
        ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).ZoomLevelToShowValue,
        aZoomLevelToShowValue
      );
      
      // Only a non-negative aDimension is written, so a caller can pass -1 to keep the current
      // one.
      if (aDimension > -1)
      {
        aTilerLayers.SetValue(
          aTilerLayerID,
          KeyLayerDimension,
          ref (aTilerLayerAPI as GeometryPolygonLRLayerTS).Dimension,
          aDimension
        );
      }
    }

    /// <summary>
    /// Calls the base first, then sends each setting this instance holds back under its key. The
    /// field is passed both by reference and as the new value.
    /// </summary>
    public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
    {
      base.ResetFields(aTilerCollection, aID);

      // Dimension is sent only when it is not -1, and each field name only when it is non-null and
      // non-empty.
      if (Dimension != -1)
      {
        aTilerCollection.SetValue(aID, KeyLayerDimension, ref Dimension, Dimension);
      }
      
      if (!string.IsNullOrEmpty(FieldNameGeometry))
      {
        aTilerCollection.SetValue(aID, KeyLayerFieldNameGeometry, ref FieldNameGeometry, FieldNameGeometry);
      }

      if (!string.IsNullOrEmpty(FieldNameValue))
      {
        aTilerCollection.SetValue(aID, KeyLayerFieldNameValue, ref FieldNameValue, FieldNameValue);
      }

      if (!string.IsNullOrEmpty(FieldNameValue2))
      {
        aTilerCollection.SetValue(aID, KeyLayerFieldNameValue2, ref FieldNameValue2, FieldNameValue2);
      }

      if (!string.IsNullOrEmpty(FieldNameTexture))
      {
        aTilerCollection.SetValue(aID, KeyLayerFieldNameTexture, ref FieldNameTexture, FieldNameTexture);
      }

      if (!string.IsNullOrEmpty(FieldNameTexture2))
      {
        aTilerCollection.SetValue(aID, KeyLayerFieldNameTexture2, ref FieldNameTexture2, FieldNameTexture2);
      }

      // Both factors and the zoom level are sent unconditionally.
      aTilerCollection.SetValue(aID, KeyLayerValueFactor, ref ValueFactor, ValueFactor);

      aTilerCollection.SetValue(aID, KeyLayerTextureFactor, ref TextureFactor, TextureFactor);

      aTilerCollection.SetValue(aID, KeyLayerZoomLevelToShowValues, ref ZoomLevelToShowValue, ZoomLevelToShowValue);
    }
  }
}
