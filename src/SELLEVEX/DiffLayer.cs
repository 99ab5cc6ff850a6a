/*
 * Describes a layer that refers to a main layer and a reference layer by GUID, and builds the
 * palette used to color their difference. Both IDs travel through the keyed byte encoding. Their
 * keys come from RegisterFields on a shared TWDCollection<Layer>. ResetFields re-submits the IDs
 * the instance holds.
 */
using Newtonsoft.Json;
using OxyPlot.Series;
using OxyPlot;
using System;
using System.Runtime.CompilerServices;

namespace SELLEVEX
{
    public class DiffLayer : Layer
    {
        public Guid MainLayerID;
        public Guid RefLayerID;

        public override byte[] Encode()
        {
            // Appends the two IDs after the base layer's encoding, each tagged with its key. The
            // keys stay 0 until RegisterFields has run, so registration must come first.
            return TByteBuffer.BB_join(new byte[][]
                {
                    base.Encode(),
                    TByteBuffer.BB_key_guid(KeyLayerMainLayerID, MainLayerID),
                    TByteBuffer.BB_key_guid(KeyLayerRefLayerID, RefLayerID),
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
            get { return "difflayer"; }
        }

        static DiffLayer()
        {
            // Runs once, before any static member of DiffLayer is first used, registering the
            // class under the "difflayer" field type.
            TWDComplexValue.RegisterClass<DiffLayer>(FieldTypeStatic);
        }

        public static uint KeyLayerMainLayerID { get; private set; }
        public static uint KeyLayerRefLayerID { get; private set; }

        public static void RegisterFields(TWDCollection<Layer> aCollection)
        {
            // Each registration returns the key that Encode and ResetFields use. The handler casts
            // the target to DiffLayer and writes the incoming GUID into the matching field.
            KeyLayerMainLayerID = aCollection.Register_field_guid("MainLayerID_DIFF",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as DiffLayer).MainLayerID = aValue, "");
            KeyLayerRefLayerID = aCollection.Register_field_guid("RefLayerID_DIFF",
                (aID, aObject, aKey, aTimeStamp, aValue) => (aObject as DiffLayer).RefLayerID = aValue, "");
        }

        public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
        {
            base.ResetFields(aTilerCollection, aID);
            // Passes each ID field by ref together with its own current value, after the base
            // fields have been re-submitted.
            aTilerCollection.SetValue(aID, KeyLayerMainLayerID, ref MainLayerID, MainLayerID);
            aTilerCollection.SetValue(aID, KeyLayerRefLayerID, ref RefLayerID, RefLayerID);
        }

        public static TWDPalette CreateDiffPalette(double aDiffRange, string aDescription, bool aColorBlind = false)
        {
            string lDescription = "difference";
            // A null or empty description leaves just "difference"; otherwise the formatted text
            // follows a comma.
            if((aDescription?.Length ?? 0) > 0) lDescription += ", " + FormatLegendDescription(aDescription);

            // Both branches list the stops in ascending value order, but a negative range reverses
            // which end color sits at the low end. For range 5 the stops are -5 ("<-5"), 0 and 5
            // (">5"). For range -5 they are -5 (">-5"), 0 and 5 ("<5"). A range of 0 puts all
            // three stops at 0.
            if (aDiffRange >= 0.0)
                return new TRampPalette(lDescription, new TRampPaletteEntry[]
                {
                    new TRampPaletteEntry(aColorBlind ? (TAlphaRGBPixel)0xFF4D9221 : (TAlphaRGBPixel)0xFF00FF00, -aDiffRange, $"<{-aDiffRange}"),
                    new TRampPaletteEntry((TAlphaRGBPixel)0xFFFFFFFF, 0f, "no change"),
                    new TRampPaletteEntry(aColorBlind ? (TAlphaRGBPixel)0xFFC51B7D : (TAlphaRGBPixel)0xFFFF0000, aDiffRange, $">{aDiffRange}"),
                }, aColorBlind ? (TAlphaRGBPixel)0xFF4D9221 : (TAlphaRGBPixel)0xFF00FF00, (TAlphaRGBPixel)0x00000000, aColorBlind ? (TAlphaRGBPixel)0xFFC51B7D : (TAlphaRGBPixel)0xFFFF0000)
                { Width = 300, TickFontSize = 11 };
            else
                return new TRampPalette(lDescription, new TRampPaletteEntry[]
                {
                    new TRampPaletteEntry(aColorBlind ? (TAlphaRGBPixel)0xFFC51B7D : (TAlphaRGBPixel)0xFFFF0000, aDiffRange, $">{aDiffRange}"),
                    new TRampPaletteEntry((TAlphaRGBPixel)0xFFFFFFFF, 0f, "no change"),
                    new TRampPaletteEntry(aColorBlind ? (TAlphaRGBPixel)0xFF4D9221 : (TAlphaRGBPixel)0xFF00FF00, -aDiffRange, $"<{-aDiffRange}"),
                }, aColorBlind ? (TAlphaRGBPixel)0xFFC51B7D : (TAlphaRGBPixel)0xFFFF0000, (TAlphaRGBPixel)0x00000000, aColorBlind ? (TAlphaRGBPixel)0xFF4D9221 : (TAlphaRGBPixel)0xFF00FF00)
                { Width = 300, TickFontSize = 11 };
        }

    }
}
