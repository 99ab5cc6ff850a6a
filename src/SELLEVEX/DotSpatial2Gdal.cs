/*
 * Provides value types shared over a network data layer: a bounding extent for geometry, packed
 * ARGB colours, discrete and ramp colour palettes that map numbers to colours, a reader for a
 * project's source EPSG code, and a proxy that forwards schema requests between two connections.
 * Extent and palettes derive from TWDComplexValue; their static constructors register each class
 * under its FieldTypeStatic string. Each class has paired Encode and Decode methods that write and
 * read fields in the same fixed order. A palette's Encode writes the base description first, then
 * its own fixed fields, then its entries, so Decode reads entries until the buffer runs out.
 * Palette ValueToColors builds TGeoColors from entry colours, and the ToJSON methods turn palettes
 * into legend JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELLEVEX
{
    /// <summary>
    /// An axis-aligned bounding box held as four doubles. A NaN minimum marks it as empty, so the
    /// first point added sets the box rather than being compared with it.
    /// </summary>
    public class TWDExtent : TWDComplexValue
    {
        /// <summary>
        /// Starts empty: all bounds are NaN, so IsEmpty is true until a point is added with Expand.
        /// </summary>
        public TWDExtent()
        {
            fXMin = Double.NaN;
            fYMin = Double.NaN;
            fXMax = Double.NaN;
            fYMax = Double.NaN;
        }

        /// <summary>
        /// A zero-size box at a single point, for example (3,4) gives XMin=XMax=3 and YMin=YMax=4.
        /// </summary>
        public TWDExtent(double aX, double aY)
        {
            fXMin = aX;
            fYMin = aY;
            fXMax = aX;
            fYMax = aY;
        }

        /// <summary>
        /// Each axis is ordered on its own, so swapped corners are accepted: (5,0,1,2) gives X 1..5
        /// and Y 0..2.
        /// </summary>
        public TWDExtent(double aXMin, double aYMin, double aXMax, double aYMax)
        {
            if (aXMin <= aXMax)
            {
                fXMin = aXMin;
                fXMax = aXMax;
            }
            else
            {
                fXMin = aXMax;
                fXMax = aXMin;
            }
            if (aYMin <= aYMax)
            {
                fYMin = aYMin;
                fYMax = aYMax;
            }
            else
            {
                fYMin = aYMax;
                fYMax = aYMin;
            }
        }

        /// <summary>
        /// Starts empty and grows over every point of the geometry. A null geometry or one with no
        /// points leaves the extent empty.
        /// </summary>
        public TWDExtent(TWDGeometry aGeometry)
        {
            fXMin = Double.NaN;
            fYMin = Double.NaN;
            fXMax = Double.NaN;
            fYMax = Double.NaN;
            Expand(aGeometry);
        }

        /// <summary>
        /// Builds the extent from the four doubles written by Encode.
        /// </summary>
        public TWDExtent(byte[] aBuffer)
        {
            Decode(new TByteBuffer(aBuffer));
        }

        /// <summary>
        /// Writes XMin, YMin, XMax, YMax in that order. Decode reads them back in the same order,
        /// so the two must change together.
        /// </summary>
        public override byte[] Encode()
        {
            return TByteBuffer.BB_join(
              TByteBuffer.BB_double(fXMin),
              TByteBuffer.BB_double(fYMin),
              TByteBuffer.BB_double(fXMax),
              TByteBuffer.BB_double(fYMax)
            );
        }

        /// <summary>
        /// Reads the four bounds in Encode order. An empty buffer only logs a warning, and the
        /// bounds keep their current values.
        /// </summary>
        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            if (!aBuffer.IsEmpty)
            {
                fXMin = aBuffer.BB_read_double();
                fYMin = aBuffer.BB_read_double();
                fXMax = aBuffer.BB_read_double();
                fYMax = aBuffer.BB_read_double();
            }
            else
            {
                Log.WriteLn("incomplete TWDExtent.Decode", LogLevel.llWarning);
            }
            return this;
        }

        public override string FieldType => FieldTypeStatic;

        public const string FieldTypeStatic = "extent";

        /// <summary>
        /// Registers the class under "extent" before first use, so a complex value tagged with that
        /// field type can be built as a TWDExtent.
        /// </summary>
        static TWDExtent()
        {
            TWDComplexValue.RegisterClass<TWDExtent>(TWDExtent.FieldTypeStatic);
        }

        public double XMin => fXMin;

        public double YMin => fYMin;

        public double XMax => fXMax;

        public double YMax => fYMax;

        /// <summary>
        /// Width and Height are NaN while the extent is empty, and zero for a single-point extent.
        /// </summary>
        public double Width => fXMax - fXMin;

        public double Height => fYMax - fYMin;

        /// <summary>
        /// Only the minimums are checked. Expand can set one axis without the other, and the box
        /// counts as empty while either minimum is still NaN.
        /// </summary>
        public bool IsEmpty()
        {
            return Double.IsNaN(fXMin) || Double.IsNaN(fYMin);
        }

        /// <summary>
        /// Returns true when any bound changed. On an empty box each axis is set only from a
        /// non-NaN coordinate. Otherwise the point widens the box. For example, after Expand(3,4),
        /// Expand(1,6) gives X 1..3 and Y 4..6 and returns true, while a point already inside
        /// returns false.
        /// </summary>
        public bool Expand(double aX, double aY)
        {
            bool result = false;
            if (IsEmpty())
            {
                if (!Double.IsNaN(aX))
                {
                    fXMin = aX;
                    fXMax = aX;
                    result = true;
                }
                if (!Double.IsNaN(aY))
                {
                    fYMin = aY;
                    fYMax = aY;
                    result = true;
                }
            }
            else
            {
                if (fXMin > aX)
                {
                    fXMin = aX;
                    result = true;
                }
                if (fXMax < aX)
                {
                    fXMax = aX;
                    result = true;
                }
                if (fYMin > aY)
                {
                    fYMin = aY;
                    result = true;
                }
                if (fYMax < aY)
                {
                    fYMax = aY;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// The non-short-circuit | makes sure both corners are applied even when the first already
        /// changed the box. An empty argument returns false without touching this extent.
        /// </summary>
        public bool Expand(TWDExtent aExtent)
        {
            return !aExtent.IsEmpty() && (Expand(aExtent.fXMin, aExtent.fYMin) | Expand(aExtent.fXMax, aExtent.fYMax));
        }

        /// <summary>
        /// Reports true if at least one point widened the box. A null geometry returns false.
        /// </summary>
        public bool Expand(TWDGeometry aGeometry)
        {
            bool result = false;
            if (aGeometry != null)
            {
                foreach (TWDGeometryPart part in aGeometry.Parts)
                {
                    foreach (TWDGeometryPoint point in part.Points)
                    {
                        if (Expand(point.x, point.y))
                        {
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Edges are inclusive, so boxes that only share a border or corner still intersect. Either
        /// box being empty gives false.
        /// </summary>
        public bool Intersects(TWDExtent aExtent)
        {
            return !IsEmpty() && !aExtent.IsEmpty() && fXMin <= aExtent.fXMax && fXMax >= aExtent.fXMin && fYMin <= aExtent.fYMax && fYMax >= aExtent.fYMin;
        }

        /// <summary>
        /// Inclusive on all four sides. An empty extent contains no point.
        /// </summary>
        public bool Contains(double aX, double aY)
        {
            return !IsEmpty() && aX >= fXMin && aX <= fXMax && aY >= fYMin && aY <= fYMax;
        }

        /// <summary>
        /// The midpoint on each axis, for example X 0..10 gives 5. It is NaN while the extent is
        /// empty.
        /// </summary>
        public double CenterX()
        {
            return (fXMin + fXMax) / 2.0;
        }

        public double CenterY()
        {
            return (fYMin + fYMax) / 2.0;
        }

        /// <summary>
        /// Shifts both corners by the same offsets, so size is kept. An empty extent stays NaN and
        /// so stays empty.
        /// </summary>
        public void Translate(double dx, double dy)
        {
            fXMin += dx;
            fYMin += dy;
            fXMax += dx;
            fYMax += dy;
        }

        private double fXMin;
        private double fYMin;
        private double fXMax;
        private double fYMax;

        /// <summary>
        /// Newtonsoft serialises the public readable properties here, which include the bounds,
        /// Width, Height and FieldType, not the private fields.
        /// </summary>
        public override string GetJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Reads a project's source EPSG code from the "pblsproject" collection of the bin named by the
    /// part of aBinName before its first dot.
    /// </summary>
    public class TWDProjection
    {

        /// <summary>
        /// The field handler is registered before Inquire so that values returned for the inquiry
        /// reach it. Cleanup then releases the temporary data object.
        /// </summary>
        public TWDProjection(TConnection aConnection, string aBinName)
        {
            TWDData data = new TWDData(aConnection, "data");
            string name = aBinName.Split('.')[0];
            TWDCollection<object> col = data.GetBin(name).GetCollection<object>("pblsproject", "", true);
            col.Register_field_int32("SOURCE_EPSG", (aID, aObject, aKey, aTimeStamp, aNewValue) =>
            {
                // Only positive values are accepted. Zero or negative values leave EPSG at its
                // current value, which starts as DEFAULT_EPSG.
                if (aNewValue > 0)
                    EPSG = aNewValue;
            });
            col.Inquire("");
            data.Cleanup(false);
        }

        public const int DEFAULT_EPSG = 28992;
        public int EPSG { get; private set; } = DEFAULT_EPSG;
    }

    /// <summary>
    /// A colour packed into one uint as alpha in bits 24-31, red 16-23, green 8-15 and blue 0-7. A
    /// is 0 (transparent) in the parameterless constructor and Black, but 255 by default in the
    /// byte constructor.
    /// </summary>
    public class TAlphaRGBPixel
    {
        public TAlphaRGBPixel() { Color = 0; }
        public TAlphaRGBPixel(uint aARGB)
        {
            Color = aARGB;
        }
        /// <summary>
        /// Packs channels as ARGB, for example red 255, green 128, blue 0 at full alpha gives
        /// 0xFFFF8000.
        /// </summary>
        public TAlphaRGBPixel(byte aRed, byte aGreen, byte aBlue, byte aAlpha = 255)
        {
            Color = (((uint)aAlpha) << 24) | (((uint)aRed) << 16) | (((uint)aGreen) << 8) | aBlue;
        }

        public static readonly TAlphaRGBPixel Black = new TAlphaRGBPixel(0);

        public static implicit operator TAlphaRGBPixel(uint aARGB) => new TAlphaRGBPixel(aARGB);
        /// <summary>
        /// A null pixel converts to 0. Callers use this to treat a missing colour and a fully
        /// transparent black colour the same way.
        /// </summary>
        public static implicit operator uint(TAlphaRGBPixel v) => v?.Color ?? 0;

        [Newtonsoft.Json.JsonIgnore]
        public double Opacity
        {
            // Maps alpha 0..255 to 0..1, for example A=128 gives about 0.502. The setter
            // truncates, so 0.5 gives A=127.
            get => A / 255.0;
            set => A = (uint)(255 * value);
        }

        [Newtonsoft.Json.JsonIgnore]
        public string OpacityToJSON
        {
            get { return Opacity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
            // Unparseable text falls back to full opacity (1).
            set { Opacity = double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out double f) ? f : 1; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string ColorToJSON
        {
            // Only the RGB part is written, as six hex digits: 0x80FF8000 gives "#FF8000". Alpha
            // is reported separately through OpacityToJSON.
            get { return "#" + (Color & 0xFFFFFF).ToString("X6"); }
            set
            {
                // Text without a leading '#' or with invalid hex is ignored, and the colour is
                // left unchanged.
                if (value.StartsWith('#') && uint.TryParse(value.Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out uint ui))
                {
                    // A six-digit value parses with alpha 0. The previous alpha is kept, or full
                    // alpha is used if there was none, so "#FF0000" does not make the colour
                    // invisible. Eight digits set alpha directly, unless that alpha is 0.
                    uint opacity = A;
                    Color = ui;
                    if (A == 0)
                        A = (opacity != 0) ? opacity : 255;
                }
            }
        }

        /// <summary>
        /// Linear interpolation of one channel, rounded: fraction 0.25 between 0 and 200 gives 50.
        /// It is returned as a pixel so the caller can cast it back to uint.
        /// </summary>
        public static TAlphaRGBPixel RampByte(double aFraction, double aLow, double aHigh)
        {
            return (TAlphaRGBPixel)(uint)Math.Round((aLow + aFraction * (aHigh - aLow)));

        }

        /// <summary>
        /// Interpolates each of the four channels separately with the same fraction. For example,
        /// value 15 between 10 and 20 gives fraction 0.5, and red from 0 to 255 gives 127.5, which
        /// Math.Round takes to 128. Values outside the low and high range give fractions outside
        /// 0..1.
        /// </summary>
        public static TAlphaRGBPixel FromColorRamp(double aValue, double aLowValue, double aHighValue, TAlphaRGBPixel aLowColor, TAlphaRGBPixel aHighColor)
        {
            double fraction = (aValue - aLowValue) / (aHighValue - aLowValue);
            uint newColor = (((uint)RampByte(fraction, aLowColor.Color & 0xFF, aHighColor.Color & 0xFF)) |
                            (((uint)RampByte(fraction, (aLowColor.Color >> 8) & 0xFF, (aHighColor.Color >> 8) & 0xFF)) << 8) |
                            (((uint)RampByte(fraction, (aLowColor.Color >> 16) & 0xFF, (aHighColor.Color >> 16) & 0xFF)) << 16) |
                            (((uint)RampByte(fraction, (aLowColor.Color >> 24) & 0xFF, (aHighColor.Color >> 24) & 0xFF)) << 24));
            return (TAlphaRGBPixel)newColor;
        }

        public uint Color { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public uint A
        {
            get => (Color >> 24) & 0xFF;
            // The setters mask the new channel to 8 bits and replace only that channel's bits,
            // leaving the other three channels unchanged.
            set => Color = (Color & 0xFFFFFF) | ((value & 0xFF) << 24);
        }
        [Newtonsoft.Json.JsonIgnore]
        public uint R
        {
            get => (Color >> 16) & 0xFF;
            set => Color = (Color & 0xFF00FFFF) | ((((uint)value & 0xFF)) << 16);
        }
        [Newtonsoft.Json.JsonIgnore] public uint G
        {
            get => (Color >> 8) & 0xFF;
            set => Color = (Color & 0xFFFF00FF) | ((((uint)value & 0xFF)) << 8);
        }
        [Newtonsoft.Json.JsonIgnore] public uint B
        {
            get => Color & 0xFF;
            set => Color = (Color & 0xFFFFFF00) | ((uint)value & 0xFF);
        }
    }

    /// <summary>
    /// Up to three colours for drawing a feature. Any of them may be null, and null is written and
    /// read as the value 0.
    /// </summary>
    public struct TGeoColors
    {
        public TAlphaRGBPixel Fill;
        public TAlphaRGBPixel Outline;
        public TAlphaRGBPixel Fill2;

        public TGeoColors(TAlphaRGBPixel aFill = null, TAlphaRGBPixel aOutline = null, TAlphaRGBPixel aFill2 = null)
        {
            Fill = aFill;
            Outline = aOutline;
            Fill2 = aFill2;
        }

        /// <summary>
        /// Writes Fill, Outline and Fill2 as three uint32 values in that order. Null colours become
        /// 0, so on decode they come back as pixel objects holding 0, not as null.
        /// </summary>
        public readonly byte[] Encode() => TByteBuffer.BB_join(
              TByteBuffer.BB_uint32(Fill?.Color ?? 0),
              TByteBuffer.BB_uint32(Outline?.Color ?? 0),
              TByteBuffer.BB_uint32(Fill2?.Color ?? 0)
            );

        /// <summary>
        /// Fills the struct in place from three uint32 values and returns a copy of it. An empty
        /// buffer only logs a warning and leaves the colours unchanged.
        /// </summary>
        public TGeoColors Decode(TByteBuffer aBuffer)
        {
            if (!aBuffer.IsEmpty)
            {
                Fill = new TAlphaRGBPixel(aBuffer.BB_read_uint32());
                Outline = new TAlphaRGBPixel(aBuffer.BB_read_uint32());
                Fill2 = new TAlphaRGBPixel(aBuffer.BB_read_uint32());
            }
            else
            {
                Log.WriteLn("incomplete TGeoColors.Decode", LogLevel.llWarning);
            }
            return this;
        }

        /// <summary>
        /// Returns the first non-zero colour in the order Fill, Outline, Fill2, and aDefault when
        /// all are zero or null.
        /// </summary>
        public readonly TAlphaRGBPixel Main(TAlphaRGBPixel aDefault = null)
        {
            return ((uint)Fill != 0) ? Fill : (((uint)Outline != 0) ? Outline : (((uint)Fill2 != 0) ? Fill2 : aDefault));
        }

        /// <summary>
        /// Adds nothing for a zero or null colour. An opacity property is added only when alpha is
        /// neither 255 nor 0. For example, 0x80FF0000 under "fill" adds fillOpacity "0.502" and
        /// fillColor "#FF0000".
        /// </summary>
        private static void AddColor(string aFieldPrefix, TAlphaRGBPixel aColor, ref Newtonsoft.Json.Linq.JObject aResult)
        {
            if ((uint)aColor != 0)
            {
                if ((aColor.Color & 0xFF000000) != 0xFF000000)
                    if ((aColor.Color & 0xFF000000) != 0)
                        aResult.Add(new Newtonsoft.Json.Linq.JProperty(aFieldPrefix + "Opacity", aColor.OpacityToJSON));
                aResult.Add(new Newtonsoft.Json.Linq.JProperty(aFieldPrefix + "Color", aColor.ColorToJSON));
            }
        }

        /// <summary>
        /// Properties appear in the order fill, outline, fill2. The object is empty when all three
        /// colours are zero.
        /// </summary>
        public readonly Newtonsoft.Json.Linq.JObject ToJSON()
        {
            var result = new Newtonsoft.Json.Linq.JObject();
            AddColor("fill", Fill, ref result);
            AddColor("outline", Outline, ref result);
            AddColor("fill2", Fill2, ref result);
            return result;
        }
    }


    /// <summary>
    /// Common base of the palettes. It encodes only the description, and each subclass appends its
    /// own data after it.
    /// </summary>
    public abstract class TWDPalette : TWDComplexValue
    {


        public TWDPalette() : base() { fDescription = ""; }
        public TWDPalette(string aDescription) : base() { fDescription = aDescription; }

        public const string FieldTypeStatic = "palette";

        public override byte[] Encode() => TByteBuffer.BB_string(fDescription);

        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            fDescription = aBuffer.BB_read_string();
            return this;
        }

        public enum LegendFormat
        {
            lfVertical = 0,
            lfHorizontal = 1
        }

        public string Description
        {
            get => fDescription;
            set => fDescription = value;
        }

        /// <summary>
        /// Chooses the concrete type from the "FieldType" property that GetJSON writes through the
        /// FieldType override. A missing or unknown type returns null.
        /// </summary>
        public static TWDPalette FromJSON(Newtonsoft.Json.Linq.JObject aPalette)
        {
            string fieldType = (string)aPalette["FieldType"];
            switch (fieldType)
            {
                case TDiscretePalette.FieldTypeStatic:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<TDiscretePalette>(aPalette.ToString(Newtonsoft.Json.Formatting.None));
                case TRampPalette.FieldTypeStatic:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<TRampPalette>(aPalette.ToString(Newtonsoft.Json.Formatting.None));
                default:
                    return null;
            }
        }

        public abstract TWDPalette Clone();
        public abstract TGeoColors ValueToColors(double aValue);
        public abstract double MinValue();
        public abstract double MaxValue();
        public abstract Newtonsoft.Json.Linq.JToken ToJSON(LegendFormat aLegendFormat);
        protected string fDescription;
    }

    /// <summary>
    /// One class of a discrete palette: the colours to use for values in [MinValue, MaxValue).
    /// </summary>
    public class TDiscretePaletteEntry
    {
        public TDiscretePaletteEntry() { }
        public TDiscretePaletteEntry(TGeoColors aColors, double aMinValue, double aMaxValue, string aDescription)
        {
            Colors = aColors;
            MinValue = aMinValue;
            MaxValue = aMaxValue;
            Description = aDescription;
        }
        public TDiscretePaletteEntry(uint aARGB, double aMinValue, double aMaxValue, string aDescription)
        {
            Colors = new TGeoColors(new TAlphaRGBPixel(aARGB), null, null);
            MinValue = aMinValue;
            MaxValue = aMaxValue;
            Description = aDescription;
        }

        /// <summary>
        /// Writes the colours, then the min and max values, then the description. Decode reads them
        /// in this order.
        /// </summary>
        public byte[] Encode() => TByteBuffer.BB_join(
          Colors.Encode(),
          TByteBuffer.BB_double(MinValue),
          TByteBuffer.BB_double(MaxValue),
          TByteBuffer.BB_string(Description)
        );

        public void Decode(TByteBuffer aBuffer)
        {
            // Colors is a field, so TGeoColors.Decode updates this entry's colours in place.
            Colors.Decode(aBuffer);
            MinValue = aBuffer.BB_read_double();
            MaxValue = aBuffer.BB_read_double();
            Description = aBuffer.BB_read_string();
        }

        /// <summary>
        /// Half-open range: with Min 0 and Max 10, the value 0 is in the range and 10 is not. A NaN
        /// bound means that side has no limit.
        /// </summary>
        public bool ValueInRange(double aValue)
        {
            return (Double.IsNaN(MinValue) || (MinValue <= aValue)) && (Double.IsNaN(MaxValue) || (aValue < MaxValue));
        }

        public TGeoColors Colors;
        public double MinValue;
        public double MaxValue;
        public string Description;
    }

    /// <summary>
    /// Maps a value to the colours of the class whose range holds it, and falls back to the no-data
    /// colours.
    /// </summary>
    public class TDiscretePalette : TWDPalette
    {
        public TDiscretePalette() : base() { }
        /// <summary>
        /// Entries are copied into new entry objects, so later changes to the caller's array do not
        /// affect this palette.
        /// </summary>
        public TDiscretePalette(string aDescription, TDiscretePaletteEntry[] aEntries, TGeoColors aNoDataColors) : base(aDescription)
        {
            foreach (var entry in aEntries)
                fEntries.Add(new TDiscretePaletteEntry(entry.Colors, entry.MinValue, entry.MaxValue, entry.Description));
            fNoDataColors = aNoDataColors;
        }
        public TDiscretePalette(byte[] aBuffer) { Decode(new TByteBuffer(aBuffer)); }

        public const string FieldTypeStatic = "discretepalette";

        /// <summary>
        /// Layout: description, no-data colours, then every entry with no count written. Decode
        /// relies on the entries running to the end of the buffer.
        /// </summary>
        public override byte[] Encode()
        {
            TByteBuffers result = new TByteBuffers();
            result.Add(base.Encode());
            result.Add(fNoDataColors.Encode());
            foreach (var entry in fEntries)
                result.Add(entry.Encode());
            return result.Join();
        }

        /// <summary>
        /// An empty buffer leaves the palette as it is. Otherwise existing entries are dropped and
        /// entries are read until no bytes remain.
        /// </summary>
        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            if (!aBuffer.IsEmpty)
            {
                fEntries.Clear();
                base.Decode(aBuffer);
                fNoDataColors.Decode(aBuffer);
                while (aBuffer.Remaining > 0)
                {
                    TDiscretePaletteEntry entry = new TDiscretePaletteEntry();
                    entry.Decode(aBuffer);
                    fEntries.Add(entry);
                }
            }
            return this;
        }

        public override string FieldType => FieldTypeStatic;

        static TDiscretePalette()
        {
            TWDComplexValue.RegisterClass<TDiscretePalette>(TDiscretePalette.FieldTypeStatic);
        }

        public override TWDPalette Clone()
        {
            TDiscretePalette result = new TDiscretePalette();
            result.fDescription = fDescription;
            result.fNoDataColors = fNoDataColors;
            foreach (var entry in fEntries)
                result.fEntries.Add(new TDiscretePaletteEntry(entry.Colors, entry.MinValue, entry.MaxValue, entry.Description));
            return result;
        }

        /// <summary>
        /// Searches from the last entry down, so where ranges overlap the later entry wins. NaN
        /// values, and values that no range holds, get the no-data colours.
        /// </summary>
        public override TGeoColors ValueToColors(double aValue)
        {
            if (!Double.IsNaN(aValue))
            {
                int index = fEntries.Count - 1;
                while ((index >= 0) && !fEntries[index].ValueInRange(aValue))
                    index--;
                if (index >= 0)
                    return fEntries[index].Colors;
                else
                    return fNoDataColors;
            }
            else
                return fNoDataColors;
        }

        /// <summary>
        /// NaN minimums are skipped once a number is found, because any comparison with NaN is
        /// false. The result is NaN only when there are no entries or every MinValue is NaN.
        /// </summary>
        public override double MinValue()
        {
            double resultValue = Double.NaN;
            foreach (var entry in fEntries)
                if (Double.IsNaN(resultValue))
                    resultValue = entry.MinValue;
                else if (resultValue > entry.MinValue)
                    resultValue = entry.MinValue;
            return resultValue;
        }

        /// <summary>
        /// The largest MaxValue, found the same way as MinValue.
        /// </summary>
        public override double MaxValue()
        {
            double resultValue = Double.NaN;
            foreach (var entry in fEntries)
                if (Double.IsNaN(resultValue))
                    resultValue = entry.MaxValue;
                else if (resultValue < entry.MaxValue)
                    resultValue = entry.MaxValue;
            return resultValue;
        }

        public TGeoColors NoDataColors => fNoDataColors;
        public List<TDiscretePaletteEntry> Entries => fEntries;

        /// <summary>
        /// Builds a legend property named "grid2" for horizontal layout and "grid" otherwise. Each
        /// label is an object keyed by the entry description, holding that entry's colour JSON.
        /// </summary>
        public override Newtonsoft.Json.Linq.JToken ToJSON(LegendFormat aLegendFormat)
        {
            Newtonsoft.Json.Linq.JObject grid = new Newtonsoft.Json.Linq.JObject();
            grid.Add(new Newtonsoft.Json.Linq.JProperty("title", this.Description));
            Newtonsoft.Json.Linq.JArray labels = new Newtonsoft.Json.Linq.JArray();
            foreach (var entry in this.Entries)
                labels.Add(new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty(entry.Description, entry.Colors.ToJSON())));
            grid.Add(new Newtonsoft.Json.Linq.JProperty("labels", labels));
            return new Newtonsoft.Json.Linq.JProperty(aLegendFormat == LegendFormat.lfHorizontal ? "grid2" : "grid", grid);
        }

        public override string GetJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        protected TGeoColors fNoDataColors;
        protected List<TDiscretePaletteEntry> fEntries = new List<TDiscretePaletteEntry>();
    }

    /// <summary>
    /// One stop of a colour ramp: a colour placed at a value.
    /// </summary>
    public class TRampPaletteEntry
    {
        public TRampPaletteEntry() { }
        public TRampPaletteEntry(TAlphaRGBPixel aColor, double aValue, string aDescription)
        {
            Color = aColor;
            Value = aValue;
            Description = aDescription;
        }
        /// <summary>
        /// A null colour is written as 0. Decode reads the colour, then the value, then the
        /// description.
        /// </summary>
        public byte[] Encode() => TByteBuffer.BB_join(
          TByteBuffer.BB_uint32(Color?.Color ?? 0),
          TByteBuffer.BB_double(Value),
          TByteBuffer.BB_string(Description)
        );

        public void Decode(TByteBuffer aBuffer)
        {
            Color = new TAlphaRGBPixel(aBuffer.BB_read_uint32());
            Value = aBuffer.BB_read_double();
            Description = aBuffer.BB_read_string();
        }

        public TAlphaRGBPixel Color;
        public double Value;
        public string Description;
    }

    /// <summary>
    /// Interpolates colours between stops that are sorted by ascending Value. Separate colours
    /// cover values below the first stop, above the last stop, and missing (NaN) values.
    /// </summary>
    public class TRampPalette : TWDPalette
    {
        public TRampPalette() : base() { }
        public TRampPalette(string aDescription, TRampPaletteEntry[] aEntries, TAlphaRGBPixel aLowerDataColor, TAlphaRGBPixel aNoDataColor, TAlphaRGBPixel aHigherDataColor) : base(aDescription)
        {
            foreach (var entry in aEntries)
                fEntries.Add(new TRampPaletteEntry(entry.Color, entry.Value, entry.Description));
            fLowerDataColor = aLowerDataColor;
            fNoDataColor = aNoDataColor;
            fHigherDataColor = aHigherDataColor;
        }

        public TRampPalette(byte[] aBuffer) { Decode(new TByteBuffer(aBuffer)); }

        public const string FieldTypeStatic = "ramppalette";

        /// <summary>
        /// Layout: description, the lower, no-data and higher colours as three uint32 values, then
        /// every stop until the end of the buffer.
        /// </summary>
        public override byte[] Encode()
        {
            TByteBuffers result = new TByteBuffers();
            result.Add(base.Encode());
            result.Add(TByteBuffer.BB_uint32(fLowerDataColor));
            result.Add(TByteBuffer.BB_uint32(fNoDataColor));
            result.Add(TByteBuffer.BB_uint32(fHigherDataColor));
            foreach (var entry in fEntries)
                result.Add(entry.Encode());
            return result.Join();
        }

        /// <summary>
        /// As with the discrete palette, an empty buffer keeps the current state. Otherwise stops
        /// are read until no bytes remain.
        /// </summary>
        public override TWDComplexValue Decode(TByteBuffer aBuffer)
        {
            if (!aBuffer.IsEmpty)
            {
                fEntries.Clear();
                base.Decode(aBuffer);
                fLowerDataColor = (TAlphaRGBPixel)aBuffer.BB_read_uint32();
                fNoDataColor = (TAlphaRGBPixel)aBuffer.BB_read_uint32();
                fHigherDataColor = (TAlphaRGBPixel)aBuffer.BB_read_uint32();
                while (aBuffer.Remaining > 0)
                {
                    TRampPaletteEntry entry = new TRampPaletteEntry();
                    entry.Decode(aBuffer);
                    fEntries.Add(entry);
                }
            }
            return this;
        }

        public override string FieldType => FieldTypeStatic;
        static TRampPalette()
        {
            TWDComplexValue.RegisterClass<TRampPalette>(TRampPalette.FieldTypeStatic);
        }

        public override TWDPalette Clone()
        {
            TRampPalette result = new TRampPalette();
            result.fDescription = fDescription;
            result.fLowerDataColor = fLowerDataColor;
            result.fNoDataColor = fNoDataColor;
            result.fHigherDataColor = fHigherDataColor;
            foreach (var entry in fEntries)
                result.fEntries.Add(new TRampPaletteEntry(entry.Color, entry.Value, entry.Description));
            return result;
        }

        /// <summary>
        /// Only Fill is set. It starts as the no-data colour, which stays when there are no stops
        /// or the value is NaN. For stops 0 (blue) and 10 (red): value 5 finds stop 0 and blends
        /// halfway, value 10 lands on the last stop and gives red exactly, value -1 gives the lower
        /// colour and 11 the higher colour.
        /// </summary>
        public override TGeoColors ValueToColors(double aValue)
        {
            var result = new TGeoColors(fNoDataColor);
            if ((fEntries.Count > 0) && !Double.IsNaN(aValue))
            {
                int index = fEntries.Count - 1;
                if (aValue <= fEntries[index].Value)
                {
                    // Walks down to the last stop whose Value is not above aValue. This assumes
                    // stops are in ascending order.
                    while ((index >= 0) && (aValue < fEntries[index].Value))
                        index--;
                    if (index >= 0)
                    {
                        if (index < fEntries.Count - 1)
                            result.Fill = TAlphaRGBPixel.FromColorRamp(aValue, fEntries[index].Value, fEntries[index + 1].Value, fEntries[index].Color, fEntries[index + 1].Color);
                        else
                            result.Fill = fEntries[index].Color;
                    }
                    else
                        result.Fill = fLowerDataColor;
                }
                else
                {
                    result.Fill = fHigherDataColor;
                }
            }
            return result;
        }

        /// <summary>
        /// The smallest stop value. Because comparisons with NaN are false, a NaN stop value is
        /// skipped once a number has been found.
        /// </summary>
        public override double MinValue()
        {
            double resultValue = Double.NaN;
            foreach (var entry in fEntries)
                if (Double.IsNaN(resultValue))
                    resultValue = entry.Value;
                else if (resultValue > entry.Value)
                    resultValue = entry.Value;
            return resultValue;
        }

        /// <summary>
        /// The largest stop value, found the same way as MinValue.
        /// </summary>
        public override double MaxValue()
        {
            double resultValue = Double.NaN;
            foreach (var entry in fEntries)
                if (Double.IsNaN(resultValue))
                    resultValue = entry.Value;
                else if (resultValue < entry.Value)
                    resultValue = entry.Value;
            return resultValue;
        }

        public TAlphaRGBPixel LowerDataColor => fLowerDataColor;
        public TAlphaRGBPixel NoDataColor => fNoDataColor;
        public TAlphaRGBPixel HigherDataColor => fHigherDataColor;
        public List<TRampPaletteEntry> Entries => fEntries;

        /// <summary>
        /// Width, LogScale and TickFontSize are used only for the legend JSON and are not part of
        /// Encode.
        /// </summary>
        public int Width { get; set; } = 0;
        public bool LogScale { get; set; } = false;
        public int TickFontSize { get; set; }

        /// <summary>
        /// Each stop appears twice, as a gradient colour and as a label at the same position.
        /// </summary>
        public override Newtonsoft.Json.Linq.JToken ToJSON(LegendFormat aLegendFormat)
        {
            Newtonsoft.Json.Linq.JArray gradients = new Newtonsoft.Json.Linq.JArray();
            Newtonsoft.Json.Linq.JArray labels = new Newtonsoft.Json.Linq.JArray();
            foreach (var entry in this.Entries)
            {
                gradients.Add(new Newtonsoft.Json.Linq.JObject(
                    new Newtonsoft.Json.Linq.JProperty("color", entry.Color.ColorToJSON),
                    new Newtonsoft.Json.Linq.JProperty("position", entry.Value)
                ));
                labels.Add(new Newtonsoft.Json.Linq.JObject(
                    new Newtonsoft.Json.Linq.JProperty("description", entry.Description),
                    new Newtonsoft.Json.Linq.JProperty("position", entry.Value)
                ));
            }
            return new Newtonsoft.Json.Linq.JProperty("scale",
                new Newtonsoft.Json.Linq.JObject(
                    new Newtonsoft.Json.Linq.JProperty("title", this.Description),
                    Width > 0 ? new Newtonsoft.Json.Linq.JProperty("width", $"{Width}px") : new Newtonsoft.Json.Linq.JProperty("width", Width),
                    new Newtonsoft.Json.Linq.JProperty("logScale", LogScale ? 1 : 0),
                    new Newtonsoft.Json.Linq.JProperty("tickFontSize", $"{TickFontSize}px"),
                    new Newtonsoft.Json.Linq.JProperty("gradients", gradients),
                    new Newtonsoft.Json.Linq.JProperty("labels", labels)
                )
            );
        }

        public override string GetJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        protected TAlphaRGBPixel fLowerDataColor;
        protected TAlphaRGBPixel fNoDataColor;
        protected TAlphaRGBPixel fHigherDataColor;
        protected List<TRampPaletteEntry> fEntries = new List<TRampPaletteEntry>();
    }

    /// <summary>
    /// Holds a source and a target connection for the classes that relay data between them.
    /// </summary>
    public class TWDProxy
    {
        public TWDProxy(TConnection aSourceConnection, TConnection aTargetConnection)
        {
            SourceConnection = aSourceConnection;
            TargetConnection = aTargetConnection;
        }

        public TConnection SourceConnection { get; private set; }
        public TConnection TargetConnection { get; private set; }
    }

    /// <summary>
    /// Answers schema requests received on the target connection by forwarding them to the source
    /// connection's schema event.
    /// </summary>
    public class TWDProxySchema : TWDProxy
    {
        public TWDProxySchema(TConnection aSourceConnection, string aSchemaName, TConnection aTargetConnection, string aTargetSchemaEventName) : base(aSourceConnection, aTargetConnection)
        {
            SchemaName = aSchemaName;
            SourceSchemaEvent = IMB5ProtocolWorld.EventEntrySchema(aSourceConnection, aSchemaName);
            TargetSchemaEvent = aTargetConnection.EventEntry(aTargetSchemaEventName, false, true);
            // The handler is attached once, when the proxy is built, so every later request on the
            // target event is forwarded.
            TargetSchemaEvent.Respond().OnRequest += On3Request;
        }

        public string SchemaName { get; private set; }
        public TEventEntry SourceSchemaEvent { get; private set; }
        public TEventEntry TargetSchemaEvent { get; private set; }

        /// <summary>
        /// Marks the request as handled. It forwards the raw request bytes to the source schema
        /// event and returns the results joined into one reply buffer.
        /// </summary>
        private byte[] On3Request(TEventEntry aEventEntry, Guid aRequestID, TByteBuffer aRequestData, ref bool aDone)
        {
            aDone = true;
            return SourceSchemaEvent.Request(aRequestData.Buffer, out int dummy).Join();
        }
    }

}
