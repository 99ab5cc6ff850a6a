/*
 * Layer settings are held as objects whose fields are bound to numeric keys in a
 * TWDCollection<Layer>. Each class's static RegisterFields registers named fields with the
 * collection and stores the keys it returns. Encode uses those keys to join key-tagged values into
 * one byte buffer, and SetFields and ResetFields use them in their SetValue calls, so
 * RegisterFields must run before any of these. Values the collection delivers reach an object
 * through the handlers passed in at registration. The three subclasses add their own fields under
 * suffixed names and tie themselves to a type string in a static constructor, while
 * FormatLegendDescription is a standalone text helper.
 */
using System;

namespace SELLEVEX
{

    /// <summary>
    /// Base for every layer kind: it holds the shared fields, the keys they are registered under,
    /// and the logic that encodes and re-sends them. Each subclass extends Encode and ResetFields
    /// by calling the base version first.
    /// </summary>
    public abstract class Layer : TWDComplexValue
    {
        public const string TILER_LAYERS_COLLECTION_NAME = "TilerLayers";

        public const int dvAbsolute = 0;
        public const int dvFraction = 1;

        /// <summary>
        /// Keys are assigned by RegisterFields and stay zero until then. They are static, so every
        /// Layer object shares the keys from the most recent registration.
        /// </summary>
        public static uint KeyLayerPalette { get; private set; }
        public static uint KeyLayerURL { get; private set; }
        public static uint KeyLayerExtent { get; private set; }
        public static uint KeyLayerPreview { get; private set; }
        public static uint KeyLayerBinName { get; private set; }
        public static uint KeyLayerCollectionName { get; private set; }
        public static uint KeyLayerProjectionName { get; private set; }
        public static uint KeyLayerDiffValue { get; private set; }
        public static uint KeyFilter { get; private set; }
        public static uint KeyURLID { get; private set; }

        public TWDPalette Palette;
        public string URL;
        public TWDExtent Extent;
        public byte[] Preview;
        public string BinName;
        public string CollectionName;
        public string ProjectionName;
        public int DiffValue;
        public string Filter;
        /// <summary>
        /// Nullable, so a URLID that was never set is distinct from a URLID of zero. It is filled
        /// through the URLID handler or through ForceURLID.
        /// </summary>
        public uint? URLID;

        /// <summary>
        /// Entries are joined in the order listed. Palette and Extent use the null-conditional
        /// operator, so a missing palette or extent passes null on to BB_join or BB_key_bytes
        /// instead of throwing here.
        /// </summary>
        public override byte[] Encode()
        {
            return TByteBuffer.BB_join(
                Palette?.EncodeDynamicProperty(KeyLayerPalette),
                TByteBuffer.BB_key_string(KeyLayerURL, URL),
                TByteBuffer.BB_key_bytes(KeyLayerExtent, Extent?.Encode()),
                TByteBuffer.BB_key_string(KeyLayerBinName, BinName),
                TByteBuffer.BB_key_string(KeyLayerCollectionName, CollectionName),
                TByteBuffer.BB_key_string(KeyLayerProjectionName, ProjectionName),
                TByteBuffer.BB_key_int32(KeyLayerDiffValue, DiffValue),
                TByteBuffer.BB_key_bytes(KeyLayerPreview, Preview),
                TByteBuffer.BB_key_string(KeyFilter, Filter)
                );
        }

        public static void RegisterFields(TWDCollection<Layer> aCollection)
        {
            TWDComplexValue jComplexValue = new TWDGeometry();

            // Each registration call returns the key that Encode and the SetValue calls later rely
            // on. Complex fields also pass a class tag such as "complex:palette".
            KeyLayerPalette = aCollection.Register_field_complex(
                "Palette",
                (aID, aObject, aKey, aTimeStamp, aValue, aClassName) =>
                {
                    // The handler ignores the value when aObject is null. DecodeStatic builds the
                    // value from aClassName, and the as-cast leaves Palette null if the result is
                    // not a TWDPalette.
                    if (aObject != null)
                    {
                        aObject.Palette = DecodeStatic(aValue, aClassName) as TWDPalette;
                    }
                },
                "complex:palette");

            KeyLayerURL = aCollection.Register_field_string(
                "URL",
                (aID, aObject, aKey, aTimeStamp, aValue) =>
                {
                    if (aObject != null)
                    {
                        aObject.URL = aValue;
                        // The listener runs after the field is assigned, so code reading
                        // aObject.URL inside OnURL already sees the new value.
                        aObject.OnURL?.Invoke(aID, aObject, aValue);
                    }
                });

            KeyLayerExtent = aCollection.Register_field_complex(
                "Extent",
                (aID, aObject, aKey, aTimeStamp, aValue, aClassName) =>
                {
                    if (aObject != null)
                    {
                        // A new TWDExtent is built from the raw value on every update, instead of
                        // going through DecodeStatic as the palette does.
                        aObject.Extent = new TWDExtent(aValue);
                    }
                },
                "complex:extent");

            KeyLayerPreview = aCollection.Register_field_bytes(
                "Preview",
                (aID, aObject, aKey, aTimeStamp, aValue) =>
                {
                    if (aObject != null)
                    {
                        aObject.Preview = aValue;
                        // As with URL, the field is stored before OnPreview fires.
                        aObject.OnPreview?.Invoke(aID, aObject, aValue);
                    }
                });

            KeyLayerBinName = aCollection.Register_field_string(
                "BinName",
                (aID, aObject, aKey, aTimeStamp, aValue) => aObject.BinName = aValue);

            KeyLayerCollectionName = aCollection.Register_field_string(
                "CollectionName",
                (aID, aObject, aKey, aTimeStamp, aValue) => aObject.CollectionName = aValue);

            KeyLayerProjectionName = aCollection.Register_field_string(
                "ProjectionName",
                (aID, aObject, aKey, aTimeStamp, aValue) => aObject.ProjectionName = aValue);

            // DiffValue arrives as a 32-bit integer, which matches BB_key_int32 in Encode.
            KeyLayerDiffValue = aCollection.Register_field_int32(
                "DiffValue",
                (aID, aObject, aKey, aTimeStamp, aValue) => aObject.DiffValue = aValue);

            KeyFilter = aCollection.Register_field_string(
                "Filter",
                (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Filter = aValue);

            // The uint value converts implicitly into the nullable URLID field.
            KeyURLID = aCollection.Register_field_uint32(
                "URLID",
                (aID, aObject, aKey, aTimeStamp, aValue) => aObject.URLID = aValue);
        }

        /// <summary>
        /// Optional listeners raised by the URL and Preview handlers. Each receives the layer's ID,
        /// the layer and the new value.
        /// </summary>
        public Action<Guid, Layer, string> OnURL;
        public Action<Guid, Layer, byte[]> OnPreview;

        //Formats a legend description using the otherwise obscure conventions of the legacy software.
        public static string FormatLegendDescription(string aDescription)
        {
            // The method works on its own local string. A null description throws at the first
            // IndexOf, and an empty one is returned unchanged.
            string jResult = aDescription;
            int i = jResult.IndexOf("~~");
            // Each pass removes one "~~" and adds at most one space, so the text shrinks by at
            // least one character per pass and the loop ends. For example, "a~~~~b" becomes "a
            // ~~b" and then "a  b".
            while (i >= 0)
            {
                if (i > 0)
                {
                    jResult = jResult.Remove(i, 2);
                    // A "~~" directly after a hyphen is dropped with no space, so "re-~~entry"
                    // becomes "re-entry", while "left~~right" becomes "left right".
                    if (jResult[i - 1] != '-')
                    {
                        jResult = jResult.Insert(i, " ");
                    }
                }
                else
                {
                    // At position zero there is no preceding character to test, so the pair is
                    // always replaced with a space.
                    jResult = jResult.Remove(i, 2);
                    jResult = jResult.Insert(i, " ");
                }

                i = jResult.IndexOf("~~");
            }

            // Second pass: a backslash followed by three characters is read as a decimal character
            // code, so "\065" becomes "A". The loop then moves past the decoded character and
            // never rescans it.
            for (i = 0; i < jResult.Length; i++)
            {
                // A backslash in the last position, or one directly followed by another backslash,
                // is left as is. In the second case the next iteration still examines the
                // following backslash.
                if (jResult[i] == '\\' && i + 1 < jResult.Length && jResult[i + 1] != '\\')
                {
                    try
                    {
                        int jCode = Convert.ToInt32(jResult.Substring(i + 1, 3));
                        jResult = jResult.Remove(i, 4).Insert(i, ((char)jCode).ToString());
                    }
                    catch
                    {
                        // Substring throws when fewer than three characters follow the backslash,
                        // and the conversion throws on non-numeric text. In both cases up to four
                        // characters starting at the backslash become one space, so "x\ab" becomes
                        // "x ".
                        jResult = jResult.Remove(i, Math.Min(4, jResult.Length - i)).Insert(i, " ");
                    }
                }
            }
            return jResult;
        }

        /// <summary>
        /// Writes URLID under its key through the collection, handing SetValue the layer's own
        /// field by reference together with the new value. The key must already be registered.
        /// </summary>
        public static void ForceURLID(TWDCollection<Layer> aTilerCollection, Guid aLayerID, Layer aLayer, uint aURLID)
        {
            aTilerCollection.SetValue(aLayerID, KeyURLID, ref aLayer.URLID, aURLID);
        }

        /// <summary>
        /// Re-sends the current values under their keys, passing each field both as the ref target
        /// and as the new value. Empty strings and a null palette are skipped, and DiffValue is
        /// always sent. URL, Extent, Preview and URLID are not re-sent here.
        /// </summary>
        public virtual void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
        {
            if (Palette != null)
            {
                // The palette is a complex value, so it goes through SetValueDynamic, which takes
                // the object rather than a field reference.
                aTilerCollection.SetValueDynamic(aID, KeyLayerPalette, Palette);
            }

            if (!string.IsNullOrEmpty(BinName))
            {
                aTilerCollection.SetValue(aID, KeyLayerBinName, ref BinName, BinName);
            }
            if (!string.IsNullOrEmpty(CollectionName))
            {
                aTilerCollection.SetValue(aID, KeyLayerCollectionName, ref CollectionName, CollectionName);
            }
            if (!string.IsNullOrEmpty(ProjectionName))
            {
                aTilerCollection.SetValue(aID, KeyLayerProjectionName, ref ProjectionName, ProjectionName);
            }
            aTilerCollection.SetValue(aID, KeyLayerDiffValue, ref DiffValue, DiffValue);

            if (!string.IsNullOrEmpty(Filter))
            {
                aTilerCollection.SetValue(aID, KeyFilter, ref Filter, Filter);
            }
        }
    }

    /// <summary>
    /// Receptor layer with X and Y field names, a value field name and an edge length. Its static
    /// keys are separate from those of the other layer kinds, so its own RegisterFields must run
    /// before they are used.
    /// </summary>
    public class ReceptorLayer : Layer
    {
        public static uint KeyLayerFieldNameX { get; private set; }
        public static uint KeyLayerFieldNameY { get; private set; }
        public static uint KeyLayerFieldNameValue { get; private set; }
        public static uint KeyLayerEdgeLength { get; private set; }

        public string FieldNameX;
        public string FieldNameY;
        public string FieldNameValue;
        public double EdgeLength;

        /// <summary>
        /// The base encoding comes first, with the four receptor entries appended after it.
        /// </summary>
        public override byte[] Encode()
        {
            return TByteBuffer.BB_join(base.Encode(),
                TByteBuffer.BB_key_string(KeyLayerFieldNameX, FieldNameX),
                TByteBuffer.BB_key_string(KeyLayerFieldNameY, FieldNameY),
                TByteBuffer.BB_key_string(KeyLayerFieldNameValue, FieldNameValue),
                TByteBuffer.BB_key_double(KeyLayerEdgeLength, EdgeLength))
                ;
        }

        /// <summary>
        /// Returns null; field values reach this class through the handlers set up in
        /// RegisterFields.
        /// </summary>
        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            return null;
        }

        public override string GetJSON()
        {
            // Serializes the whole object, inherited fields included, with Newtonsoft.Json's
            // default settings.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public override string FieldType => FieldTypeStatic;
        public static string FieldTypeStatic => "receptorlayer";

        /// <summary>
        /// The static constructor runs before the type is first used and ties "receptorlayer" to
        /// this class through RegisterClass.
        /// </summary>
        static ReceptorLayer()
        {
            RegisterClass<ReceptorLayer>(FieldTypeStatic);
        }

        /// <summary>
        /// Field names carry a _RECEP suffix, which keeps them apart from the same-named fields of
        /// the other layer kinds. Each handler casts aObject to ReceptorLayer, so an object of
        /// another kind yields a null cast and the assignment throws.
        /// </summary>
        public static void RegisterFields(TWDCollection<Layer> aCollection)
        {
            KeyLayerFieldNameX = aCollection.Register_field_string(
                "FieldNameX_RECEP",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayer).FieldNameX = aValue);

            KeyLayerFieldNameY = aCollection.Register_field_string(
                "FieldNameY_RECEP",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayer).FieldNameY = aValue);

            KeyLayerFieldNameValue = aCollection.Register_field_string(
                "FieldNameValue_RECEP",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayer).FieldNameValue = aValue);

            KeyLayerEdgeLength = aCollection.Register_field_double(
                "EdgeLength_RECEP",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayer).EdgeLength = aValue);
        }

        /// <summary>
        /// When aMetaLayerUpdate is false, the X, Y and edge length are written. The value
        /// expression is written in both cases, but only when it is non-empty, so a meta-layer
        /// update with an empty expression writes nothing.
        /// </summary>
        public static void SetFields(bool aMetaLayerUpdate, TWDCollection<Layer> aTilerLayers, Guid aTilerLayerID, Layer aTilerLayerAPI, string aXFieldName, string aYFieldName, double aEdgeLength, string aValueExpr)
        {
            if (!aMetaLayerUpdate)
            {
                // aTilerLayerAPI must be a ReceptorLayer, because each ref target comes from an
                // as-cast.
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameX, ref (aTilerLayerAPI as ReceptorLayer).FieldNameX, aXFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameY, ref (aTilerLayerAPI as ReceptorLayer).FieldNameY, aYFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerEdgeLength, ref (aTilerLayerAPI as ReceptorLayer).EdgeLength, aEdgeLength);
            }

            if (!string.IsNullOrEmpty(aValueExpr))
            {
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameValue, ref (aTilerLayerAPI as ReceptorLayer).FieldNameValue, aValueExpr);
            }
        }

        /// <summary>
        /// Base fields are re-sent first, then the non-empty field names. EdgeLength is always
        /// sent, including zero.
        /// </summary>
        public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
        {
            base.ResetFields(aTilerCollection, aID);
            if (!string.IsNullOrEmpty(FieldNameX))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameX, ref FieldNameX, FieldNameX);
            }
            if (!string.IsNullOrEmpty(FieldNameY))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameY, ref FieldNameY, FieldNameY);
            }
            if (!string.IsNullOrEmpty(FieldNameValue))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameValue, ref FieldNameValue, FieldNameValue);
            }
            aTilerCollection.SetValue(aID, KeyLayerEdgeLength, ref EdgeLength, EdgeLength);
        }
    }

    /// <summary>
    /// Same shape as ReceptorLayer, but with its own static keys, field names suffixed _RECEP_TS
    /// and the type string "receptorlayer_ts". Registering one of the two classes does not set up
    /// the other.
    /// </summary>
    public class ReceptorLayerTS : Layer
    {
        static ReceptorLayerTS()
        {
            RegisterClass<ReceptorLayerTS>(FieldTypeStatic);
        }
        public static uint KeyLayerFieldNameX { get; private set; }
        public static uint KeyLayerFieldNameY { get; private set; }
        public static uint KeyLayerFieldNameValue { get; private set; }
        public static uint KeyLayerEdgeLength { get; private set; }

        public string FieldNameX;
        public string FieldNameY;
        public string FieldNameValue;
        public double EdgeLength;

        /// <summary>
        /// Base entries followed by the four entries specific to this class, encoded under this
        /// class's own keys.
        /// </summary>
        public override byte[] Encode()
        {
            return TByteBuffer.BB_join(base.Encode(),
                TByteBuffer.BB_key_string(KeyLayerFieldNameX, FieldNameX),
                TByteBuffer.BB_key_string(KeyLayerFieldNameY, FieldNameY),
                TByteBuffer.BB_key_string(KeyLayerFieldNameValue, FieldNameValue),
                TByteBuffer.BB_key_double(KeyLayerEdgeLength, EdgeLength))
                ;
        }

        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            return null;
        }

        public override string GetJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public override string FieldType => FieldTypeStatic;
        public static string FieldTypeStatic => "receptorlayer_ts";

        /// <summary>
        /// Handlers cast to ReceptorLayerTS, so they work only on objects of this class.
        /// </summary>
        public static void RegisterFields(TWDCollection<Layer> aCollection)
        {
            KeyLayerFieldNameX = aCollection.Register_field_string(
                "FieldNameX_RECEP_TS",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayerTS).FieldNameX = aValue);

            KeyLayerFieldNameY = aCollection.Register_field_string(
                "FieldNameY_RECEP_TS",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayerTS).FieldNameY = aValue);

            KeyLayerFieldNameValue = aCollection.Register_field_string(
                "FieldNameValue_RECEP_TS",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayerTS).FieldNameValue = aValue);

            KeyLayerEdgeLength = aCollection.Register_field_double(
                "EdgeLength_RECEP_TS",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ReceptorLayerTS).EdgeLength = aValue);
        }

        /// <summary>
        /// Same rules as ReceptorLayer.SetFields: the positional fields are written only when this
        /// is not a meta-layer update, and the value expression only when it is non-empty.
        /// </summary>
        public static void SetFields(bool aMetaLayerUpdate, TWDCollection<Layer> aTilerLayers, Guid aTilerLayerID, Layer aTilerLayerAPI, string aXFieldName, string aYFieldName, double aEdgeLength, string aValueExpr)
        {
            if (!aMetaLayerUpdate)
            {
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameX, ref (aTilerLayerAPI as ReceptorLayerTS).FieldNameX, aXFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameY, ref (aTilerLayerAPI as ReceptorLayerTS).FieldNameY, aYFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerEdgeLength, ref (aTilerLayerAPI as ReceptorLayerTS).EdgeLength, aEdgeLength);
            }

            if (!string.IsNullOrEmpty(aValueExpr))
            {
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameValue, ref (aTilerLayerAPI as ReceptorLayerTS).FieldNameValue, aValueExpr);
            }
        }

        /// <summary>
        /// Base fields first, then the non-empty names and the edge length, which is always sent.
        /// </summary>
        public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
        {
            base.ResetFields(aTilerCollection, aID);
            if (!string.IsNullOrEmpty(FieldNameX))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameX, ref FieldNameX, FieldNameX);
            }
            if (!string.IsNullOrEmpty(FieldNameY))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameY, ref FieldNameY, FieldNameY);
            }
            if (!string.IsNullOrEmpty(FieldNameValue))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameValue, ref FieldNameValue, FieldNameValue);
            }
            aTilerCollection.SetValue(aID, KeyLayerEdgeLength, ref EdgeLength, EdgeLength);
        }
    }

    /// <summary>
    /// Point layer with X and Y field names, a geometry field name, a value field name, a dimension
    /// and a radius. It ties itself to "pointlayer".
    /// </summary>
    public class PointLayer : Layer
    {
        public static uint KeyLayerDimension { get; private set; }
        public static uint KeyLayerFieldNameX { get; private set; }
        public static uint KeyLayerFieldNameY { get; private set; }
        public static uint KeyLayerFieldNameGeometry { get; private set; }
        public static uint KeyLayerFieldNameValue { get; private set; }
        public static uint KeyLayerRadius { get; private set; }

        public string FieldNameX;
        public string FieldNameY;
        public string FieldNameGeometry;
        public string FieldNameValue;
        /// <summary>
        /// -1 marks a dimension that was never set; SetFields and ResetFields skip it.
        /// </summary>
        public int Dimension = -1;
        /// <summary>
        /// Encode and ResetFields send this radius of 3 until another value is set.
        /// </summary>
        public int Radius = 3;

        /// <summary>
        /// Base entries followed by dimension, the four field names and radius; Dimension is
        /// written even when it is -1.
        /// </summary>
        public override byte[] Encode()
        {
            return TByteBuffer.BB_join(base.Encode(),
                TByteBuffer.BB_key_int32(KeyLayerDimension, Dimension),
                TByteBuffer.BB_key_string(KeyLayerFieldNameX, FieldNameX),
                TByteBuffer.BB_key_string(KeyLayerFieldNameY, FieldNameY),
                TByteBuffer.BB_key_string(KeyLayerFieldNameGeometry, FieldNameGeometry),
                TByteBuffer.BB_key_string(KeyLayerFieldNameValue, FieldNameValue),
                TByteBuffer.BB_key_int32(KeyLayerRadius, Radius))
                ;
        }

        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            return null;
        }

        public override string GetJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public override string FieldType => FieldTypeStatic;
        public static string FieldTypeStatic => "pointlayer";

        static PointLayer()
        {
            RegisterClass<PointLayer>(FieldTypeStatic);
        }

        /// <summary>
        /// Field names end in _POINT. Both integer fields are registered as int32, which matches
        /// Encode.
        /// </summary>
        public static void RegisterFields(TWDCollection<Layer> aCollection)
        {
            KeyLayerDimension = aCollection.Register_field_int32(
                "Dimension_POINT",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as PointLayer).Dimension = aValue);

            KeyLayerFieldNameX = aCollection.Register_field_string(
                "FieldNameX_POINT",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as PointLayer).FieldNameX = aValue);

            KeyLayerFieldNameY = aCollection.Register_field_string(
                "FieldNameY_POINT",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as PointLayer).FieldNameY = aValue);

            KeyLayerFieldNameGeometry = aCollection.Register_field_string(
                "FieldNameGeometry_POINT",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as PointLayer).FieldNameGeometry = aValue);

            KeyLayerFieldNameValue = aCollection.Register_field_string(
                "FieldNameValue_POINT",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as PointLayer).FieldNameValue = aValue);

            KeyLayerRadius = aCollection.Register_field_int32(
                "Radius_POINT",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as PointLayer).Radius = aValue);
        }

        /// <summary>
        /// When aMetaLayerUpdate is false, this writes dimension (unless it is -1), X, Y, geometry
        /// and radius, even when those names are null or empty. The value expression is written
        /// whenever it is non-empty, so a meta-layer update with aValueExpr "v" writes only
        /// FieldNameValue.
        /// </summary>
        public static void SetFields(bool aMetaLayerUpdate, TWDCollection<Layer> aTilerLayers, Guid aTilerLayerID, Layer aTilerLayerAPI, int aDimension, string aXFieldName, string aYFieldName, string aGeometryFieldName, int aRadius, string aValueExpr)
        {
            if (!aMetaLayerUpdate)
            {
                if (aDimension != -1)
                {
                    aTilerLayers.SetValue(aTilerLayerID, KeyLayerDimension, ref (aTilerLayerAPI as PointLayer).Dimension, aDimension);
                }

                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameX, ref (aTilerLayerAPI as PointLayer).FieldNameX, aXFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameY, ref (aTilerLayerAPI as PointLayer).FieldNameY, aYFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameGeometry, ref (aTilerLayerAPI as PointLayer).FieldNameGeometry, aGeometryFieldName);
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerRadius, ref (aTilerLayerAPI as PointLayer).Radius, aRadius);
            }

            if (!string.IsNullOrEmpty(aValueExpr))
            {
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameValue, ref (aTilerLayerAPI as PointLayer).FieldNameValue, aValueExpr);
            }
            return;
        }

        /// <summary>
        /// X/Y variant: writes X, Y and the value expression, even when the expression is empty.
        /// The radius comes from aTextureExpr when it parses as an integer and from aDefaultRadius
        /// otherwise, so "5" gives 5 while "" or "big" gives aDefaultRadius.
        /// </summary>
        public static void SetFields(bool a, TWDCollection<Layer> aTilerLayers, Guid aTilerLayerID, Layer aTilerLayerAPI, string aXFieldName, string aYFieldName, string aValueExpr, string aTextureExpr, int aDefaultRadius)
        {
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameX, ref (aTilerLayerAPI as PointLayer).FieldNameX, aXFieldName);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameY, ref (aTilerLayerAPI as PointLayer).FieldNameY, aYFieldName);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameValue, ref (aTilerLayerAPI as PointLayer).FieldNameValue, aValueExpr);
            if (!string.IsNullOrEmpty(aTextureExpr) && int.TryParse(aTextureExpr, out int jRadius))
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerRadius, ref (aTilerLayerAPI as PointLayer).Radius, jRadius);
            else
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerRadius, ref (aTilerLayerAPI as PointLayer).Radius, aDefaultRadius);
        }

        /// <summary>
        /// Geometry variant: writes the geometry field name instead of X and Y, with the same
        /// radius rule as the X/Y overload.
        /// </summary>
        public static void SetFields(bool a, TWDCollection<Layer> aTilerLayers, Guid aTilerLayerID, Layer aTilerLayerAPI, string aFieldNameGeometry, string aValueExpr, string aTextureExpr, int aDefaultRadius)
        {
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameGeometry, ref (aTilerLayerAPI as PointLayer).FieldNameGeometry, aFieldNameGeometry);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameValue, ref (aTilerLayerAPI as PointLayer).FieldNameValue, aValueExpr);
            if (!string.IsNullOrEmpty(aTextureExpr) && int.TryParse(aTextureExpr, out int jRadius))
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerRadius, ref (aTilerLayerAPI as PointLayer).Radius, jRadius);
            else
                aTilerLayers.SetValue(aTilerLayerID, KeyLayerRadius, ref (aTilerLayerAPI as PointLayer).Radius, aDefaultRadius);
        }

        /// <summary>
        /// Base fields first; a dimension of -1 and empty names are skipped, while Radius is always
        /// sent.
        /// </summary>
        public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
        {
            base.ResetFields(aTilerCollection, aID);
            if (Dimension != -1)
            {
                aTilerCollection.SetValue(aID, KeyLayerDimension, ref Dimension, Dimension);
            }
            if (!string.IsNullOrEmpty(FieldNameX))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameX, ref FieldNameX, FieldNameX);
            }
            if (!string.IsNullOrEmpty(FieldNameY))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameY, ref FieldNameY, FieldNameY);
            }
            if (!string.IsNullOrEmpty(FieldNameGeometry))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameGeometry, ref FieldNameGeometry, FieldNameGeometry);
            }
            if (!string.IsNullOrEmpty(FieldNameValue))
            {
                aTilerCollection.SetValue(aID, KeyLayerFieldNameValue, ref FieldNameValue, FieldNameValue);
            }
            aTilerCollection.SetValue(aID, KeyLayerRadius, ref Radius, Radius);
        }
    }
}
