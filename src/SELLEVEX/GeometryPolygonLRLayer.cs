/*
 * Holds the settings of a polygon layer: a geometry field name, two value field names, two texture
 * field names, a dimension, two scale factors and a zoom level. These settings move through a
 * TWDCollection<Layer>. RegisterFields gets one key per setting from the collection, along with a
 * setter the collection can call to write an incoming value onto an instance. Encode, SetFields
 * and ResetFields all use those keys, so RegisterFields has to run first. SetFields writes new
 * settings through the collection, and ResetFields writes this instance's current values back
 * through it after the base layer's fields.
 */
using System;

namespace SELLEVEX
{
  public class GeometryPolygonLRLayer : Layer
  {
    /// <summary>
    /// -1 means no dimension: SetFields writes only values above -1, and ResetFields skips this
    /// field while it is -1.
    /// </summary>
    public int Dimension = -1;
    public string FieldNameGeometry;
    public string FieldNameValue;
    public string FieldNameValue2;
    public string FieldNameTexture;
    public string FieldNameTexture2;
    /// <summary>
    /// Both factors default to 1. SetFields does not store the factors it is given; it stores their
    /// reciprocals.
    /// </summary>
    public double ValueFactor = 1;
    public double TextureFactor = 1;  

    /// <summary>
    /// Each key stays at the uint default of 0 until RegisterFields assigns it from the collection.
    /// </summary>
    public static uint KeyLayerDimension { get; private set; }
    public static uint KeyLayerFieldNameGeometry { get; private set; }
    public static uint KeyLayerFieldNameValue { get; private set; }
    public static uint KeyLayerFieldNameValue2 { get; private set; }
    public static uint KeyLayerFieldNameTexture { get; private set; }
    public static uint KeyLayerFieldNameTexture2 { get; private set; }
    public static uint KeyLayerValueFactor { get; private set; }
    public static uint KeyLayerTextureFactor { get; private set; }

    public int ZoomLevelToShowValue = -1;
    public static uint KeyLayerZoomLevelToShowValues { get; private set; }



    public GeometryPolygonLRLayer() : base() { }

    override public byte[] Encode()
    {
      // Appends to the base layer's bytes one key-tagged entry per setting, in this order: the
      // five field names, Dimension, ValueFactor, TextureFactor, then the zoom level.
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

    /// <summary>
    /// Json.NET writes only the public instance members, so the static key properties do not appear
    /// in the output.
    /// </summary>
    public override string GetJSON() => Newtonsoft.Json.JsonConvert.SerializeObject(this);
    override public string FieldType => FieldTypeStatic;
    static public string FieldTypeStatic => "geometrypolygonlrlayer"; 

    /// <summary>
    /// Runs once before the type is first used and registers the class with TWDComplexValue under
    /// the FieldTypeStatic string.
    /// </summary>
    static GeometryPolygonLRLayer()
    {
      TWDComplexValue.RegisterClass<GeometryPolygonLRLayer>(FieldTypeStatic);
    }

    /// <summary>
    /// Each registration pairs a field name with a setter lambda and returns the key that Encode
    /// and SetValue use. The lambdas cast with as, so an object of another type becomes null and
    /// the assignment throws NullReferenceException.
    /// </summary>
    public static void RegisterFields(TWDCollection<Layer> aCollection)
    {
      KeyLayerDimension = aCollection.Register_field_int32(
        "Dimension_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).Dimension = aValue
      );
      KeyLayerFieldNameGeometry = aCollection.Register_field_string(
        "FieldNameGeometry_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).FieldNameGeometry = aValue
      );
      KeyLayerFieldNameValue = aCollection.Register_field_string(
        "FieldNameValue_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).FieldNameValue = aValue
      );
      KeyLayerFieldNameValue2 = aCollection.Register_field_string(
        "FieldNameValue2_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).FieldNameValue2 = aValue
      );
      KeyLayerFieldNameTexture = aCollection.Register_field_string(
        "FieldNameTexture_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).FieldNameTexture = aValue
      );
      KeyLayerFieldNameTexture2 = aCollection.Register_field_string(
        "FieldNameTexture2_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).FieldNameTexture2 = aValue
      );
      KeyLayerValueFactor = aCollection.Register_field_double(
        "ValueFactor_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).ValueFactor = aValue
      );
      KeyLayerTextureFactor = aCollection.Register_field_double(
        "TextureFactor_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).TextureFactor = aValue
      );
      KeyLayerZoomLevelToShowValues = aCollection.Register_field_int32(
        "ZoomLevelToShowValues_GPLR",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as GeometryPolygonLRLayer).ZoomLevelToShowValue = aValue
      );
    }

    /// <summary>
    /// Sends caller-supplied settings for layer aTilerLayerID through the collection, passing each
    /// field of aTilerLayerAPI by reference together with its new value. The L split names go to
    /// the first value and texture fields and the R names to the second. aTextureFactor comes
    /// before aValueFactor here, which is the reverse of the field order.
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
      // aTilerLayerAPI must be a GeometryPolygonLRLayer; for any other type the as-cast gives
      // null, and taking ref to its field throws NullReferenceException.
      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameGeometry,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).FieldNameGeometry,
        aGeometryFieldName
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameValue,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).FieldNameValue,
        aValueSplitL
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameValue2,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).FieldNameValue2,
        aValueSplitR
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameTexture,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).FieldNameTexture,
        aTextureSplitL
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerFieldNameTexture2,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).FieldNameTexture2,
        aTextureSplitR
      );

      // Stores the reciprocal: a factor of 4 is kept as 0.25, and a factor of 0 gives double
      // positive infinity instead of an exception.
      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerTextureFactor,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).TextureFactor,
        1.0 / aTextureFactor
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerValueFactor,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).ValueFactor,
        1.0 / aValueFactor
      );

      aTilerLayers.SetValue(
        aTilerLayerID,
        KeyLayerZoomLevelToShowValues,
        ref (aTilerLayerAPI as GeometryPolygonLRLayer).ZoomLevelToShowValue,
        aZoomLevelToShowValue
      );
      
      // An aDimension of -1 or less leaves the current Dimension in place; 0 or more is written.
      if (aDimension > -1)
      {
        aTilerLayers.SetValue(
          aTilerLayerID,
          KeyLayerDimension,
          ref (aTilerLayerAPI as GeometryPolygonLRLayer).Dimension,
          aDimension
        );
      }
    }

    /// <summary>
    /// The base fields go first. Then each setting of this instance is sent again under its own
    /// key, with its current value as the new value.
    /// </summary>
    public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
    {
      base.ResetFields(aTilerCollection, aID);

      // Unset values are skipped: Dimension at -1, and field names that are null or empty, are not
      // sent again.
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

      // The two factors and the zoom level have no unset check and are always sent, even at their
      // defaults of 1 and -1.
      aTilerCollection.SetValue(aID, KeyLayerValueFactor, ref ValueFactor, ValueFactor);

      aTilerCollection.SetValue(aID, KeyLayerTextureFactor, ref TextureFactor, TextureFactor);

      aTilerCollection.SetValue(aID, KeyLayerZoomLevelToShowValues, ref ZoomLevelToShowValue, ZoomLevelToShowValue);
    }
  }
}
