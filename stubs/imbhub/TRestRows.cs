// Part of the stand-in hub (stubs/imbhub): the conversions of the REST side (TRestServer) between
// the store's encoded collection values and JSON rows, and the tab-separated text that the
// uploads send.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// A row is a JSON object: "id" the object's id, the other properties its fields by schema name.
   /// Values follow the field's schema type: numbers and bools as JSON numbers and bools (a NaN or
   /// infinite number as text), guids and strings as text, "complex:geometry" as the text of
   /// TWDGeometry in the geometry format asked for, other complex values and bytes as base64.
   /// </summary>
   public static class TRestRows
   {
      public const string ID = "id";
      public const string NoID = "noid";
      private const string ComplexPrefix = "complex:";

      static TRestRows()
      {
         // geometry values are made through the complex value registry, which the class joins
         RuntimeHelpers.RunClassConstructor(typeof(TWDGeometry).TypeHandle);
      }

      #region store to rows

      /// <summary>
      /// The objects in a collection's Inquire answers as rows, by id, in the order they came; a
      /// field comes out once, its untimed value overridden by timed values in timestamp order.
      /// Fields whose key is not in aFields are left out.
      /// </summary>
      public static Dictionary<Guid, JObject> Objects(List<byte[]> aAnswers, Dictionary<uint, TWDSchemaEntry> aFields, GeometryFormat aGeometryFormat)
      {
         Dictionary<Guid, JObject> lObjects = new Dictionary<Guid, JObject>();
         foreach (byte[] lAnswer in aAnswers)
         {
            TByteBuffer lBuffer = new TByteBuffer(lAnswer);
            JObject? lObject = null;
            string lClassName = "";
            while (lBuffer.Remaining > 0)
            {
               uint lKey = lBuffer.BB_read_uint32();
               switch (lKey)
               {
                  case IMB5ProtocolEntities.ID:
                     Guid lID = lBuffer.BB_read_guid();
                     if (!lObjects.TryGetValue(lID, out lObject))
                     {
                        lObject = new JObject { [ID] = lID.ToString() };
                        lObjects[lID] = lObject;
                     }
                     break;
                  case IMB5ProtocolEntities.TimeStamp: lBuffer.BB_read_double(); break;
                  case IMB5ProtocolEntities.TypeClass: lClassName = lBuffer.BB_read_string(); break;
                  default:
                     if (lObject != null && aFields.TryGetValue(lKey, out TWDSchemaEntry? lField))
                        lObject[lField.name] = ValueToJSON(lBuffer, lKey, lField.type, lClassName, aGeometryFormat);
                     else
                        lBuffer.BB_read_skip(lKey);
                     lClassName = "";
                     break;
               }
            }
         }
         return lObjects;
      }

      /// <summary>
      /// Reads the value of field aKey from aBuffer as JSON, by its schema type (by its wire type
      /// when the type is not one of the store's).
      /// </summary>
      public static JToken ValueToJSON(TByteBuffer aBuffer, uint aKey, string aType, string aClassName, GeometryFormat aGeometryFormat)
      {
         string lType = aType.ToLowerInvariant();
         switch (TByteBuffer.KeyToWireType(aKey))
         {
            case TByteBuffer.wt64Bit: return Number(aBuffer.BB_read_double());
            case TByteBuffer.wt32Bit: return Number(aBuffer.BB_read_single());
            case TByteBuffer.wtVarInt:
               switch (lType)
               {
                  case "bool": return aBuffer.BB_read_bool();
                  case "int32": return aBuffer.BB_read_int32();
                  case "uint32":
                  case "uint64": return aBuffer.BB_read_uint64();
                  default: return aBuffer.BB_read_int64();
               }
            case TByteBuffer.wtLengthDelimited:
               switch (lType)
               {
                  case "string": return aBuffer.BB_read_string();
                  case "guid": return aBuffer.BB_read_guid().ToString();
               }
               byte[] lBytes = aBuffer.BB_read_bytes();
               string lClassName = aClassName.Length > 0 ? aClassName : lType.StartsWith(ComplexPrefix) ? lType.Substring(ComplexPrefix.Length) : "";
               TWDComplexValue? lValue = lClassName.Length > 0 ? TWDComplexValue.DecodeStatic(lBytes, lClassName) : null;
               if (lValue is TWDGeometry lGeometry)
                  return GeometryToText(lGeometry, aGeometryFormat);
               return Convert.ToBase64String(lBytes);
            default:
               aBuffer.BB_read_skip(aKey);
               return JValue.CreateNull();
         }
      }

      private static JToken Number(double aValue)
      {
         return double.IsFinite(aValue) ? new JValue(aValue) : new JValue(aValue.ToString(CultureInfo.InvariantCulture));
      }

      /// <summary>
      /// As TWDDataTable writes geometries: WKT for Point, Line and Polygon, a JSON array of the
      /// parts' points for JSONArray, the geometry's own JSON otherwise.
      /// </summary>
      private static JToken GeometryToText(TWDGeometry aGeometry, GeometryFormat aGeometryFormat)
      {
         return aGeometryFormat == GeometryFormat.JSONArray ? aGeometry.GetJSONArray() : TWDDataTable.GeometryToText(aGeometry, aGeometryFormat);
      }

      #endregion

      #region rows to store

      /// <summary>
      /// A collection payload that sets the rows: per row its id ("id", a new one when missing),
      /// the timestamp when given, then its fields; a null value, or an empty text for a field
      /// that is no string, removes the field, a row with "noid" removes that object. aField
      /// gives the schema field of a name (made when new).
      /// </summary>
      public static byte[] RowsToPayload(IEnumerable<JObject> aRows, double aTimeStamp, Func<string, JToken, TWDSchemaEntry> aField)
      {
         TByteBuffers lPayload = new TByteBuffers();
         foreach (JObject lRow in aRows)
         {
            if (lRow.TryGetValue(NoID, out JToken? lNoID))
            {
               lPayload.Add(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.NoObject, Guid.Parse((string)lNoID!)));
               continue;
            }
            Guid lID = lRow.TryGetValue(ID, out JToken? lIDValue) && lIDValue.Type != JTokenType.Null ? Guid.Parse((string)lIDValue!) : Guid.NewGuid();
            lPayload.Add(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID));
            if (TWDTimeStamp.IsTimeStamp(aTimeStamp))
               lPayload.Add(TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, aTimeStamp));
            foreach (JProperty lProperty in lRow.Properties())
            {
               if (lProperty.Name == ID)
                  continue;
               TWDSchemaEntry lField = aField(lProperty.Name, lProperty.Value);
               bool lEmptyText = lProperty.Value.Type == JTokenType.String && (string)lProperty.Value! == "";
               if (lProperty.Value.Type == JTokenType.Null || (lEmptyText && !lField.type.Equals("string", StringComparison.OrdinalIgnoreCase)))
                  lPayload.Add(TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.NoValue, lField.key));
               else
               {
                  byte[] lValue = ValueToBytes(lField.key, lField.type, lProperty.Value, out string lClassName);
                  if (lClassName.Length > 0)
                     lPayload.Add(TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, lClassName));
                  lPayload.Add(lValue);
               }
            }
         }
         return lPayload.Join();
      }

      /// <summary>
      /// A value keyed aKey, encoded by the schema type (by the key's wire type when the type is
      /// not one of the store's); a complex value's class name comes out in aClassName.
      /// </summary>
      public static byte[] ValueToBytes(uint aKey, string aType, JToken aValue, out string aClassName)
      {
         string lType = aType.ToLowerInvariant();
         CultureInfo lInvariant = CultureInfo.InvariantCulture;
         string lText = aValue is JValue lJValue && lJValue.Value != null ? Convert.ToString(lJValue.Value, lInvariant)! : aValue.ToString(Formatting.None);
         aClassName = "";
         switch (TByteBuffer.KeyToWireType(aKey))
         {
            case TByteBuffer.wt64Bit: return TByteBuffer.BB_key_double(aKey, double.Parse(lText, lInvariant));
            case TByteBuffer.wt32Bit: return TByteBuffer.BB_key_single(aKey, float.Parse(lText, lInvariant));
            case TByteBuffer.wtVarInt:
               switch (lType)
               {
                  case "bool": return TByteBuffer.BB_key_bool(aKey, lText == "1" || (lText != "0" && bool.Parse(lText)));
                  case "int32": return TByteBuffer.BB_key_int32(aKey, int.Parse(lText, lInvariant));
                  case "uint32": return TByteBuffer.BB_key_uint32(aKey, uint.Parse(lText, lInvariant));
                  case "uint64": return TByteBuffer.BB_key_uint64(aKey, ulong.Parse(lText, lInvariant));
                  default: return TByteBuffer.BB_key_int64(aKey, long.Parse(lText, lInvariant));
               }
            default:
               if (lType == "guid")
                  return TByteBuffer.BB_key_guid(aKey, Guid.Parse(lText));
               if (lType == ComplexPrefix + TWDGeometry.FieldTypeStatic)
               {
                  aClassName = TWDGeometry.FieldTypeStatic;
                  return TByteBuffer.BB_key_bytes(aKey, lText.Trim() == "[]" ? new TWDGeometry().Encode() : TWDGeometry.CreateFromString(lText).Encode());
               }
               if (lType == "bytes" || lType.StartsWith(ComplexPrefix))
               {
                  if (lType.StartsWith(ComplexPrefix))
                     aClassName = lType.Substring(ComplexPrefix.Length);
                  return TByteBuffer.BB_key_bytes(aKey, Convert.FromBase64String(lText));
               }
               return TByteBuffer.BB_key_string(aKey, lText);
         }
      }

      /// <summary>
      /// The schema type of a new field from a JSON value: int64, double, bool, or string.
      /// </summary>
      public static string TypeOfJSON(JToken aValue)
      {
         switch (aValue.Type)
         {
            case JTokenType.Integer: return "int64";
            case JTokenType.Float: return "double";
            case JTokenType.Boolean: return "bool";
            default: return "string";
         }
      }

      /// <summary>
      /// The schema type of a new field from its texts (nulls left out): int64 when all are
      /// integers, double when all are numbers, bool when all are bools, else string.
      /// </summary>
      public static string TypeOfTexts(IEnumerable<string?> aTexts)
      {
         List<string> lTexts = aTexts.Where((t) => t != null).Select((t) => t!).ToList();
         if (lTexts.Count > 0 && lTexts.All((t) => long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            return "int64";
         if (lTexts.Count > 0 && lTexts.All((t) => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            return "double";
         if (lTexts.Count > 0 && lTexts.All((t) => bool.TryParse(t, out _)))
            return "bool";
         return "string";
      }

      #endregion

      #region tab-separated text

      /// <summary>
      /// The lines of tab-separated text as fields, as TWDDataTable.RowToCSV writes them: an
      /// unquoted empty field is null; a quoted field (inner quotes doubled) may hold tabs and
      /// line ends. Empty lines are left out.
      /// </summary>
      public static IEnumerable<List<string?>> ReadTSV(TextReader aReader, char aSeparator = '\t')
      {
         List<string?> lFields = new List<string?>();
         StringBuilder lField = new StringBuilder();
         bool lQuoted = false;
         bool lInQuotes = false;
         int lChar;
         while ((lChar = aReader.Read()) >= 0)
         {
            char c = (char)lChar;
            if (lInQuotes)
            {
               if (c != '"')
                  lField.Append(c);
               else if (aReader.Peek() == '"')
                  lField.Append((char)aReader.Read());
               else
                  lInQuotes = false;
            }
            else if (c == '"' && lField.Length == 0)
               lQuoted = lInQuotes = true;
            else if (c == aSeparator || c == '\n')
            {
               lFields.Add(lQuoted || lField.Length > 0 ? lField.ToString() : null);
               lField.Clear();
               lQuoted = false;
               if (c == '\n')
               {
                  if (lFields.Count > 1 || lFields[0] != null)
                     yield return lFields;
                  lFields = new List<string?>();
               }
            }
            else if (c != '\r')
               lField.Append(c);
         }
         if (lQuoted || lField.Length > 0 || lFields.Count > 0)
         {
            lFields.Add(lQuoted || lField.Length > 0 ? lField.ToString() : null);
            yield return lFields;
         }
      }

      /// <summary>
      /// Rows from tab-separated text with a header line of field names (TWDDataTable's
      /// RowToCSVHeaders and RowToCSV); an empty field is left out of its row.
      /// </summary>
      public static List<JObject> RowsFromTSV(TextReader aReader)
      {
         List<JObject> lRows = new List<JObject>();
         List<string?>? lHeaders = null;
         foreach (List<string?> lLine in ReadTSV(aReader))
         {
            if (lHeaders == null)
            {
               lHeaders = lLine;
               continue;
            }
            JObject lRow = new JObject();
            for (int i = 0; i < lLine.Count && i < lHeaders.Count; i++)
            {
               if (lLine[i] != null && !string.IsNullOrEmpty(lHeaders[i]))
                  lRow[lHeaders[i]!] = lLine[i];
            }
            lRows.Add(lRow);
         }
         return lRows;
      }

      #endregion
   }
}
