/*
 * Describes a layer set up by the names of a geometry field and of left and right intensity and
 * capacity fields, plus two scale factors, a dimension and a zoom level. Each setting has a key
 * that RegisterFields obtains from a shared TWDCollection<Layer>, and Encode writes every setting
 * under its key. SetFields pushes new values for a given layer ID, storing the two factors
 * inverted. ResetFields re-submits the values the instance already holds, skipping the ones still
 * unset. The static constructor registers the class under the "iclayer" field type.
 */
using Newtonsoft.Json;
using OxyPlot.Series;
using OxyPlot;
using System;
using System.Runtime.CompilerServices;

namespace SELLEVEX
{
    public class ICLayer : Layer
    {
        /// <summary>
        /// -1 means no dimension has been set; SetFields ignores values of -1 or less, and
        /// ResetFields skips the field while it is -1.
        /// </summary>
        public int Dimension = -1;
        public string FieldNameGeometry;
        public string FieldNameLeftIntensity;
        public string FieldNameRightIntensity;
        public string FieldNameLeftCapacity;
        public string FieldNameRightCapacity;
        public double IntensityFactor = 1.0;
        public double CapacityFactor = 1.0;
        public int ZoomLevelToShowValue = -1;

        public override byte[] Encode()
        {
            // Appends every setting after the base encoding, each tagged with its key. Dimension
            // and the zoom level go out as 32-bit integers even while still -1. Keys are 0 until
            // RegisterFields has run.
            return TByteBuffer.BB_join(new byte[][]
                {
                    base.Encode(),
                    TByteBuffer.BB_key_string(KeyLayerFieldNameGeometry, this.FieldNameGeometry),
                    TByteBuffer.BB_key_string(KeyLayerFieldNameLeftIntensity, this.FieldNameLeftIntensity),
                    TByteBuffer.BB_key_string(KeyLayerFieldNameRightIntensity, this.FieldNameRightIntensity),
                    TByteBuffer.BB_key_string(KeyLayerFieldNameLeftCapacity, this.FieldNameLeftCapacity),
                    TByteBuffer.BB_key_string(KeyLayerFieldNameRightCapacity, this.FieldNameRightCapacity),
                    TByteBuffer.BB_key_double(KeyLayerIntensityFactor, this.IntensityFactor),
                    TByteBuffer.BB_key_double(KeyLayerCapacityFactor, this.CapacityFactor),
                    TByteBuffer.BB_key_int32(KeyLayerDimension, this.Dimension),
                    TByteBuffer.BB_key_int32(KeyLayerZoomLevelToShowValues, this.ZoomLevelToShowValue)
                });
        }

        // Deprecated! Using new method to decode property fields.
        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            return null;
        }

        public override string GetJSON()
        {
            return JsonConvert.SerializeObject(this);
        }

        public override string FieldType
        {
            get { return FieldTypeStatic; }
        }
        public static string FieldTypeStatic
        {
            get { return "iclayer"; }
        }

        static ICLayer()
        {
            // Runs once, before any static member of ICLayer is first used.
            TWDComplexValue.RegisterClass<ICLayer>(FieldTypeStatic);
        }

        public static uint KeyLayerDimension { get; private set; }
        public static uint KeyLayerFieldNameGeometry { get; private set; }
        public static uint KeyLayerFieldNameLeftIntensity { get; private set; }
        public static uint KeyLayerFieldNameRightIntensity { get; private set; }
        public static uint KeyLayerFieldNameLeftCapacity { get; private set; }
        public static uint KeyLayerFieldNameRightCapacity { get; private set; }
        public static uint KeyLayerIntensityFactor { get; private set; }
        public static uint KeyLayerCapacityFactor { get; private set; }
        public static uint KeyLayerZoomLevelToShowValues { get; private set; }

        public static void RegisterFields(TWDCollection<Layer> aCollection)
        {
            // Each call registers a field name with the "_IC" suffix and returns its key. The
            // handler casts the target to ICLayer and assigns the incoming value to the matching
            // field, so Encode, SetFields and ResetFields must use the key stored here for that
            // same field.
            KeyLayerDimension = aCollection.Register_field_int32("Dimension_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).Dimension = aValue, "");
            KeyLayerFieldNameGeometry = aCollection.Register_field_string("FieldNameGeometry_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).FieldNameGeometry = aValue, "");
            KeyLayerFieldNameLeftIntensity = aCollection.Register_field_string("FieldNameLeftIntensity_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).FieldNameLeftIntensity = aValue, "");
            KeyLayerFieldNameRightIntensity = aCollection.Register_field_string("FieldNameRightIntensity_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).FieldNameRightIntensity = aValue, "");
            KeyLayerFieldNameLeftCapacity = aCollection.Register_field_string("FieldNameLeftCapacity_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).FieldNameLeftCapacity = aValue, "");
            KeyLayerFieldNameRightCapacity = aCollection.Register_field_string("FieldNameRightCapacity_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).FieldNameRightCapacity = aValue, "");
            KeyLayerIntensityFactor = aCollection.Register_field_double("IntensityFactor_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).IntensityFactor = aValue, "");
            KeyLayerCapacityFactor = aCollection.Register_field_double("CapacityFactor_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).CapacityFactor = aValue, "");
            KeyLayerZoomLevelToShowValues = aCollection.Register_field_int32("ZoomLevelToShowValues_IC",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as ICLayer).ZoomLevelToShowValue = aValue, "");
        }

        /// <summary>
        /// Casts the given layer to ICLayer. For each setting, it passes that field by ref with the
        /// new value to SetValue, under the setting's key and the given layer ID. Names and the
        /// zoom level are passed as given, but the factors are passed as their reciprocals.
        /// </summary>
        public static void SetFields(bool a, TWDCollection<Layer> aTilerLayers, Guid aTilerLayerID, Layer aTilerLayerAPI, int aDimension, string aGeometryFieldName,
            string aFieldNameLeftIntensity, string aFieldNameRightIntensity, string aFieldNameLeftCapacity, string aFieldNameRightCapacity,
            double aIntensityFactor, double aCapacityFactor, int aZoomLevelToShowValue)
        {
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameGeometry, ref (aTilerLayerAPI as ICLayer).FieldNameGeometry, aGeometryFieldName);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameLeftIntensity, ref (aTilerLayerAPI as ICLayer).FieldNameLeftIntensity, aFieldNameLeftIntensity);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameRightIntensity, ref (aTilerLayerAPI as ICLayer).FieldNameRightIntensity, aFieldNameRightIntensity);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameLeftCapacity, ref (aTilerLayerAPI as ICLayer).FieldNameLeftCapacity, aFieldNameLeftCapacity);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerFieldNameRightCapacity, ref (aTilerLayerAPI as ICLayer).FieldNameRightCapacity, aFieldNameRightCapacity);
            // Example: an intensity factor of 1000 is passed as 0.001, and 0.5 as 2. A factor of 0
            // gives positive infinity, because this is floating-point division and does not throw.
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerIntensityFactor, ref (aTilerLayerAPI as ICLayer).IntensityFactor, 1.0 / aIntensityFactor);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerCapacityFactor, ref (aTilerLayerAPI as ICLayer).CapacityFactor, 1.0 / aCapacityFactor);
            aTilerLayers.SetValue(aTilerLayerID, KeyLayerZoomLevelToShowValues, ref (aTilerLayerAPI as ICLayer).ZoomLevelToShowValue, aZoomLevelToShowValue);

            // A dimension of -1 or less leaves the dimension field and its stored value untouched.
            if (aDimension > -1) aTilerLayers.SetValue(aTilerLayerID, KeyLayerDimension, ref (aTilerLayerAPI as ICLayer).Dimension, aDimension);
        }

        /// <summary>
        /// Re-submits the instance's own values after the base fields. The dimension is skipped
        /// while -1 and each name while null or empty. The two factors and the zoom level are
        /// always sent.
        /// </summary>
        public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
        {
            base.ResetFields(aTilerCollection, aID);
            if (Dimension != -1)
                aTilerCollection.SetValue(aID, KeyLayerDimension, ref Dimension, Dimension);
            if (!string.IsNullOrEmpty(FieldNameGeometry))
                aTilerCollection.SetValue(aID, KeyLayerFieldNameGeometry, ref FieldNameGeometry, FieldNameGeometry);
            if (!string.IsNullOrEmpty(FieldNameLeftIntensity))
                aTilerCollection.SetValue(aID, KeyLayerFieldNameLeftIntensity, ref FieldNameLeftIntensity, FieldNameLeftIntensity);
            if (!string.IsNullOrEmpty(FieldNameRightIntensity))
                aTilerCollection.SetValue(aID, KeyLayerFieldNameRightIntensity, ref FieldNameRightIntensity, FieldNameRightIntensity);
            if (!string.IsNullOrEmpty(FieldNameLeftCapacity))
                aTilerCollection.SetValue(aID, KeyLayerFieldNameLeftCapacity, ref FieldNameLeftCapacity, FieldNameLeftCapacity);
            if (!string.IsNullOrEmpty(FieldNameRightCapacity))
                aTilerCollection.SetValue(aID, KeyLayerFieldNameRightCapacity, ref FieldNameRightCapacity, FieldNameRightCapacity);

            // The factors are sent as held, already reciprocal if they came through SetFields, so
            // they are not inverted a second time here.
            aTilerCollection.SetValue(aID, KeyLayerIntensityFactor, ref IntensityFactor, IntensityFactor);
            aTilerCollection.SetValue(aID, KeyLayerCapacityFactor, ref CapacityFactor, CapacityFactor);
            aTilerCollection.SetValue(aID, KeyLayerZoomLevelToShowValues, ref ZoomLevelToShowValue, ZoomLevelToShowValue);
        }
    }
}
