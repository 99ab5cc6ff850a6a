/*
 * Holds one named setting whose value can be a string, int, double or bool, or an array of one of
 * these. The value can come from a JSON object of the form Name/Type/Value, and callers can read
 * it back as whichever scalar or array type they need. JSON input goes through the JObject
 * constructor, either singly or through CreateParameterList. That constructor picks a JSON2*
 * converter by the integer type code and can log each conversion through SELLEVEX.Log. The typed
 * constructors and SetValue overloads set the type code and boxed value together. The JSON
 * property writes that pair back out, and the GetValue/GetArray* methods cast the stored value
 * according to its code, falling back to a default or an empty or partial array when a cast fails.
 * The shared helpers SplitStr, Str2Bool, Str2Float and Float2Str fix the list syntax (',' or ';')
 * and the invariant '.' number format used by every path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IMBSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace mccontrol.imb.world
{
    /// <summary>
    /// Holds exactly one value at a time, and the pair fType/fValue decides how the JSON property
    /// and every getter read it. Adding a type code therefore means extending the constructor
    /// switch, JSON, each GetValue overload and each GetArray* method together.
    /// </summary>
    public class MCParameter
    {
        // the data types are like NodeParameter
        // here the possible types are fixed:
        // 0 -> string
        // 1 -> int
        // 2 -> float / double
        // 3 -> bool
        // all corresponding arrays
        private int fType;
        // fValue can be either of the above listet data-types
        private object fValue;

        /// <summary>
        /// Walks the array in order and builds one parameter per JSON object. Elements that are not
        /// objects, such as numbers, strings or nested arrays, are skipped without a log entry.
        /// Objects lacking a Name key are still added, as empty-named string parameters with value
        /// "", after the constructor's warning. aLog only switches the informational per-value
        /// logging; warnings are written either way.
        /// </summary>
        public static List<MCParameter> CreateParameterList(JArray aParameters, bool aLog = true)
        {
            var result = new List<MCParameter>();
            //iterate over all params in the array
            foreach (var jBefehl in aParameters)
            {
                if (jBefehl is JObject o)
                {
                    result.Add(new MCParameter(o, aLog));
                }
            }
            return result;
        }

        /// <summary>
        /// Initialised to empty, but the JSON constructor can still assign null when the Name key
        /// holds a JSON null, because the explicit string conversion passes null through.
        /// </summary>
        private string fName = "";

        /// <summary>
        /// Default parameter: empty name and an empty string value, so Type is 0 and GetValue("")
        /// returns "".
        /// </summary>
        public MCParameter()
        {
            fName="";
            SetValue("");
        }
        /// <summary>
        /// Stores the code and value as given, without checking that they match. The caller must
        /// box the CLR type the code expects (string, int, double, bool, string[], int[], double[],
        /// bool[] for codes 0, 1, 2, 3, 4, 5, 6, 7), because JSON and the getters unbox by exact
        /// type. For example, code 2 with a boxed int makes every later (double)Value cast throw.
        /// </summary>
        public MCParameter(string aName, int aType, object aValue)
        {
            fName = aName;
            SetValue(aType, aValue);
        }
        public MCParameter(string aName, string aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        public MCParameter(string aName, int aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        public MCParameter(string aName, bool aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        public MCParameter(string aName, double aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        /// <summary>
        /// Goes through SetValue(float), which widens to double, so Type becomes 2 and Value holds
        /// the nearest double: 0.1f is stored as about 0.10000000149.
        /// </summary>
        public MCParameter(string aName, float aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        /// <summary>
        /// The array reference is stored directly, so later changes to the caller's array show up
        /// through Value and JSON; the int[], bool[] and double[] overloads behave the same with
        /// codes 5, 7 and 6.
        /// </summary>
        public MCParameter(string aName, string[] aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        public MCParameter(string aName, int[] aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        public MCParameter(string aName, bool[] aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        public MCParameter(string aName, double[] aValue)
        {
            fName = aName;
            SetValue(aValue);
        }
        /// <summary>
        /// SetValue(float[]) copies the elements into a new double[] under code 6, so the caller's
        /// float array is not kept.
        /// </summary>
        public MCParameter(string aName, float[] aValue)
        {
            fName = aName;
            SetValue(aValue);
        }

        // AJSON is in the form like NodeParameter
        // { "Name":"xyz", "Type":0, "Value":"aValue" }
        // if there are other / additional keys they are ignored
        public MCParameter(JObject aJSON, bool aLog)
        {
            // Only the presence of the Name key is checked, not its value. Type defaults to 0 when
            // absent; when present, the explicit int conversion must succeed, otherwise it throws
            // out of the constructor.
            if (aJSON.ContainsKey("Name"))
            {
                fName = (string)aJSON["Name"];
                //type is optional, string by default
                fType = aJSON.ContainsKey("Type") ? (int)aJSON["Type"] : 0;
                //it is assumed that the json node contains the correct data-type for the string.
                var jValue = aJSON["Value"] ?? JValue.CreateNull();
                // The code selects the converter, and each converter also accepts other JSON token
                // kinds: {"Type":1,"Value":"42"} yields int 42 and {"Type":2,"Value":true} yields
                // 1.0. A missing Value key was replaced by a JSON null just above, so each
                // converter then returns its empty result: "", 0, false, NaN or an empty array.
                switch (fType)
                {
                    // 0 -> string
                    case 0:
                        fValue = JSON2String(Name, jValue, aLog);
                        break;
                    // 1 -> int
                    case 1:
                        fValue = JSON2Int(Name, jValue, aLog);
                        break;
                    // 3 -> bool
                    case 3:
                        fValue = JSON2Bool(Name, jValue, aLog);
                        break;
                    // 2 -> float/double
                    case 2:
                        fValue = JSON2Float(Name, jValue, aLog);
                        break;
                    // 4 -> string[]
                    case 4:
                        fValue = JSON2StringArray(Name, jValue, aLog);
                        break;
                    // 5 -> int[]
                    case 5:
                        fValue = JSON2IntArray(Name, jValue, aLog);
                        break;
                    // 7 -> bool[]
                    case 7:
                        fValue = JSON2BoolArray(Name, jValue, aLog);
                        break;
                    // 6 -> float[]
                    case 6:
                        fValue = JSON2FloatArray(Name, jValue, aLog);
                        break;
                    // An unknown code such as 9 still decodes the value as a string, but fType
                    // stays 9. The JSON getter then leaves its value token null, every GetValue
                    // overload returns aDefault, and every GetArray* method returns an empty
                    // array.
                    default:
                        fValue = JSON2String(Name, jValue, aLog);
                        break;
                }
            }
            else
            {
                // Without a name the object becomes an empty string parameter; the warning below
                // is written even when aLog is false.
                fName = "";
                fType = 0;
                fValue = "";
                SELLEVEX.Log.WriteLn("could not convert unnamed parameter " + aJSON.ToString(Formatting.None),SELLEVEX.LogLevel.llWarning,1);
            }
        }

        public string Name
        {
            get => fName;
            set => fName = value;
        }
        // see definition in SetValue, 0 -> string, 1 -> int, 3 -> bool, 2 -> float/double, 4 -> String[], 5 -> int[], 7 -> bool[], 6 -> float/double[]
        public int Type
        {
            get => fType;
            // Setting Type alone does not convert Value. After Type = 2 on an int value, the JSON
            // getter throws on its unboxing cast, and GetValue(double) catches the same failure
            // and returns its default.
            set => fType = value;
        }

        // see defintiion in SetValue
        public object Value
        {
            get => fValue;
            // Stores any object without touching Type; assign through SetValue to keep the code
            // and the boxed type matched.
            set => fValue = value;
        }

        // from aJSON {"Name":"xyz","Type":0,"Value":"abcd"} to
        // { ""Name"":"Filename1","Type":0,"Value":"StandardSimulatedData.standard"}
        public JObject JSON
        {
            get
            {
                // Produces the same Name/Type/Value shape the JSON constructor reads, so a
                // parameter round-trips: {"Name":"n","Type":6,"Value":[1.5,2]} is decoded as
                // double[] {1.5, 2.0} and written back as an array of those doubles. Each case
                // unboxes by exact type, and nothing here catches a mismatch.
                var jValue = (JToken)null;
                switch (Type)
                {
                    case 0:
                        jValue = new JValue((string)Value);
                        break;
                    case 1:
                        jValue = new JValue((int)Value);
                        break;
                    case 3:
                        jValue = new JValue((bool)Value);
                        break;
                    case 2:
                        jValue = new JValue((double)Value);
                        break;
                    case 4:
                    {
                        // The string elements are copied into a new JArray, one JSON value per
                        // element; the int, bool and double cases below build their arrays the
                        // same way.
                        var sa = (string[])Value;
                        jValue = new JArray(sa);
                        break;
                    }
                    case 5:
                        jValue = new JArray((int[])Value);
                        break;
                    case 7:
                        jValue = new JArray((bool[])Value);
                        break;
                    case 6:
                        jValue = new JArray((double[])Value);
                        break;
                }
                return new JObject { { "Name", Name }, { "Type", Type }, { "Value", jValue } };
            }
        }
        // 0 -> string
        // 1 -> int
        // 3 -> bool
        // 2 -> float / double
        // 4 -> String[]
        // 5 -> int[]
        // 7 -> bool[]
        // 6 -> float[]
        public void SetValue(int aType, object aValue)
        {
            // The only place where the pair is written; every typed overload below funnels here
            // with its code.
            fType = aType;
            fValue = aValue;
        }
        public void SetValue(string aValue)
        {
            SetValue(0, aValue);
        }
        public void SetValue(int aValue)
        {
            SetValue(1, aValue);
        }
        public void SetValue(bool aValue)
        {
            SetValue(3, aValue);
        }
        public void SetValue(double aValue)
        {
            SetValue(2, aValue);
        }
        /// <summary>
        /// Widened so that code 2, set through these overloads, holds a double, which is the type
        /// JSON and the getters unbox.
        /// </summary>
        public void SetValue(float aValue)
        {
            SetValue(2, (double)aValue);
        }
        public void SetValue(string[] aValue)
        {
            SetValue(4, aValue);
        }
        public void SetValue(int[] aValue)
        {
            SetValue(5, aValue);
        }
        public void SetValue(bool[] aValue)
        {
            SetValue(7, aValue);
        }
        public void SetValue(double[] aValue)
        {
            SetValue(6, aValue);
        }
        public void SetValue(float[] aValue)
        {
            // Copies element by element into a new double[], so {1.5f, 2f} becomes {1.5, 2.0}
            // under code 6.
            var dataDouble = new List<double>();
            foreach (var d in aValue)
                dataDouble.Add(d);
            SetValue(6, dataDouble.ToArray());
        }

        /// <summary>
        /// Returns scalars as text: ints via int.ToString(), bools as "True" or "False", and
        /// doubles in invariant format, so 2.5 gives "2.5". Array codes 4 to 7 and unknown codes
        /// yield aDefault rather than a joined list. A cast failure from a mismatched pair is
        /// caught and also yields aDefault.
        /// </summary>
        public string GetValue(string aDefault = "")
        {
            try
            {
                return Type switch
                {
                    0 => (string)Value,
                    1 => Value.ToString(),
                    3 => Value.ToString(),
                    2 => Float2Str((double)Value),
                    _ => aDefault
                };
            }
            catch (Exception)
            {
                return aDefault;
            }
        }

        /// <summary>
        /// The overload is chosen by the type of aDefault, so GetValue(0) lands here and
        /// GetValue(0.0) in the double overload. Strings must parse as a whole integer: "42" gives
        /// 42, while "4.2" or "x" gives aDefault. Doubles are truncated toward zero, so 2.9 gives 2
        /// and -2.9 gives -2.
        /// </summary>
        public int GetValue(int aDefault)
        {
            try
            {
                return Type switch
                {
                    0 => int.TryParse((string)Value, out int v) ? v : aDefault,
                    1 => (int)Value,
                    3 => (bool)Value ? 1 : 0,
                    2 => (int)(double)Value,
                    _ => aDefault
                };
            }
            catch (Exception)
            {
                return aDefault;
            }
        }
        /// <summary>
        /// Numbers are true when non-zero. Strings follow Str2Bool, so "", "0" and "false" in any
        /// case are false, while "no" is true.
        /// </summary>
        public bool GetValue(bool aDefault)
        {
            try
            {
                return Type switch
                {
                    0 => Str2Bool((string)Value),
                    1 => (int)Value != 0,
                    3 => (bool)Value,
                    2 => (double)Value != 0,
                    _ => aDefault
                };
            }
            catch (Exception)
            {
                return aDefault;
            }
        }
        /// <summary>
        /// Strings parse with the invariant culture, so "1.5" gives 1.5 while "1,5" fails and
        /// returns aDefault; ints are widened exactly.
        /// </summary>
        public double GetValue(double aDefault)
        {
            try
            {
                return Type switch
                {
                    0 => Str2Float((string)Value, aDefault),
                    1 => (int)Value,
                    3 => (bool)Value ? 1.0 : 0.0,
                    2 => (double)Value,
                    _ => aDefault
                };
            }
            catch (Exception)
            {
                return aDefault;
            }
        }
        /// <summary>
        /// A float aDefault selects the float Str2Float overload. Code 2 doubles are narrowed, so
        /// 0.1 becomes 0.1f. Ints are converted to float, which rounds values beyond 16777216.
        /// </summary>
        public float GetValue(float aDefault)
        {
            try
            {
                return Type switch
                {
                    0 => Str2Float((string)Value, aDefault),
                    1 => (int)Value,
                    3 => (bool)Value ? 1.0f : 0.0f,
                    2 => (float)(double)Value,
                    _ => aDefault
                };
            }
            catch (Exception)
            {
                return aDefault;
            }
        }
        /// <summary>
        /// Gives every type a string-array view. Scalars become one element; arrays are converted
        /// element-wise, with bools as "1" or "0" and doubles in invariant format. Any exception,
        /// for example from a null Value, ends the work and returns whatever was collected so far,
        /// often nothing.
        /// </summary>
        public string[] GetArrayString()
        {
            var result = new List<string>();
            try 
            {
                switch (Type)
                {
                    case 0: //the string parameter is supposed to contain a string with , as divider
                            //optionally this could be an array in json string format 
                        var sValue = (string)Value;
                        // Text that starts with '[' and ends with ']' is tried as JSON first.
                        // Elements are rendered with ToString(Formatting.None), so JSON strings
                        // keep their quotes: "[\"a\",1]" gives "\"a\"" and "1".
                        if (sValue.StartsWith('[') && sValue.EndsWith(']'))
                        {//could be a singe string, but luckily also valid json array!
                            try
                            {
                                var jArray = JArray.Parse(sValue);
                                if (jArray != null)
                                {
                                    foreach (var jToken in jArray)
                                    {
                                        result.Add(jToken.ToString(Formatting.None));
                                    }
                                    // This break leaves the switch, so the split fallback below is
                                    // not applied to successfully parsed text.
                                    break;//array detected properly, contained in a single string; or it would have thrown above!
                                }
                                var items = SplitStr(sValue);//shouldn't happen
                                result.AddRange(items);
                            }
                            catch (Exception e)
                            {
                                // Text like "[a, b]" is not valid JSON, so parsing throws, a
                                // warning is logged and SplitStr turns it into "a" and "b".
                                SELLEVEX.Log.WriteLine($"decoding string parameter {Name} as string array parameter: " +
                                    $"detected [] but json deocding failed with {e.Message}: " +
                                    $"fall back to normal decoding", SELLEVEX.LogLevel.llWarning);
                                var items = SplitStr(sValue);
                                result.AddRange(items);
                            }
                        }
                        else
                        {
                            // Plain text is split by SplitStr on ';' or ',', so "x; y" gives "x"
                            // and "y".
                            var items = SplitStr(sValue);
                            result.AddRange(items);
                        }
                        break;
                    case 1:
                        result.Add(((int)Value).ToString());
                        break;
                    case 3:
                        result.Add((bool)Value ? "1" : "0");
                        break;
                    case 2:
                        // Float2Str keeps the '.' format that the double getters parse back with
                        // the invariant culture.
                        result.Add(Float2Str((double)Value));
                        break;
                    case 4:
                        result.AddRange((string[])Value);
                        break;
                    case 5:
                        foreach (var i in (int[])Value)
                            result.Add(i.ToString());
                        break;
                    case 7:
                        foreach (var b in (bool[])Value)
                            result.Add(b ? "1" : "0");
                        break;
                    case 6:
                        foreach (var d in (double[])Value)
                            result.Add(Float2Str(d));
                        break;
                }
            }
            catch (Exception)
            {
            }
            return result.ToArray();
        }
        /// <summary>
        /// Items that do not parse as integers are dropped, so the result can be shorter than the
        /// input: "1, x, 3" gives [1, 3]. Doubles are truncated toward zero per element.
        /// </summary>
        public int[] GetArrayInt()
        {
            var result = new List<int>();
            try
            {
              switch (Type)
                {
                    case 0:
                        var items = SplitStr((string)Value);
                        foreach (var item in items)
                        {
                            if (int.TryParse(item.Trim(), out var i))
                            {
                                result.Add(i);
                            }
                        }
                        break;
                    case 1:
                        result.Add((int)Value);
                        break;
                    case 3:
                        result.Add((bool)Value ? 1 : 0);
                        break;
                    case 2:
                        result.Add((int)(double)Value);
                        break;
                    case 4:
                        foreach (var s in (string[])Value)
                        {
                            // Code 4 elements can carry JSON quotes from the bracketed-string
                            // decoding in JSON2StringArray, so quotes are stripped before parsing:
                            // "\"7\"" gives 7.
                            if (int.TryParse(s.Trim().Trim('"'), out var i))
                            {
                                result.Add(i);
                            }
                        }
                        break;
                    case 5:
                        result.AddRange((int[])Value);
                        break;
                    case 7:
                        foreach (var b in (bool[])Value)
                            result.Add(b ? 1 : 0);
                        break;
                    case 6:
                        foreach (var d in (double[])Value)
                            result.Add((int)d);
                        break;
                }
            }
            catch (Exception)
            {
            }
            return result.ToArray();
        }
        /// <summary>
        /// Each input item yields exactly one element, because Str2Bool maps any non-empty text
        /// other than "false" or "0" to true: "1;no;0" gives [true, true, false].
        /// </summary>
        public bool[] GetArrayBool()
        {
            var result = new List<bool>();
            try
            {
                switch (Type)
                {
                    case 0:
                        var items = SplitStr((string)Value);
                        foreach (var item in items)
                        {
                            result.Add(Str2Bool(item));
                        }
                        break;
                    case 1:
                        result.Add(((int)Value) != 0);
                        break;
                    case 3:
                        result.Add((bool)Value);
                        break;
                    case 2:
                        result.Add((double)Value != 0);
                        break;
                    case 4:
                        foreach (var s in (string[])Value)
                            result.Add(Str2Bool(s));
                        break;
                    case 5:
                        foreach (var i in (int[])Value)
                            result.Add(i != 0);
                        break;
                    case 7:
                        result.AddRange((bool[])Value);
                        break;
                    case 6:
                        foreach (var d in (double[])Value)
                            result.Add(d != 0);
                        break;
                }
            }
            catch (Exception)
            {
            }
            return result.ToArray();
        }
        /// <summary>
        /// Unlike GetArrayInt, unparseable text items are kept as NaN, so positions line up with
        /// the input: "1.5;abc;2" gives [1.5, NaN, 2].
        /// </summary>
        public double[] GetArrayDouble()
        {
            var result = new List<double>();
            try
            {
                switch (Type)
                {
                    case 0:
                        // SplitStr prefers ';' whenever one is present, so "1,5;2,5" yields items
                        // "1,5" and "2,5". The invariant parser rejects both, giving [NaN, NaN].
                        var items = SplitStr((string)Value);
                        foreach (var item in items)
                        {
                            result.Add(Str2Float(item.Trim().Trim('"').Trim(), double.NaN));
                        }
                        break;
                    case 1:
                        result.Add(((int)Value));
                        break;
                    case 3:
                        result.Add((bool)Value ? 1.0d : 0.0d);
                        break;
                    case 2:
                        result.Add((double)Value);
                        break;
                    case 4:
                        foreach (var s in (string[])Value)
                        {
                            result.Add(Str2Float(s.Trim().Trim('"').Trim(), double.NaN));
                        }
                        break;
                    case 5:
                        foreach (var i in (int[])Value)
                            result.Add(i);
                        break;
                    case 7:
                        foreach (var b in (bool[])Value)
                            result.Add(b ? 1.0d : 0.0d);
                        break;
                    case 6:
                        foreach (var d in (double[])Value)
                            result.Add(d);
                        break;
                }
            }
            catch (Exception)
            {
            }
            return result.ToArray();
        }
        /// <summary>
        /// Mirrors GetArrayDouble with float results: NaN for unparseable text, doubles narrowed
        /// per element, and ints converted to float.
        /// </summary>
        public float[] GetArraySingle()
        {
            var result = new List<float>();
            try
            {
                switch (Type)
                {
                    case 0:
                        var items = SplitStr((string)Value);
                        foreach (var item in items)
                        {
                            // The float.NaN default selects the float Str2Float overload, so text
                            // is parsed straight to float rather than through double.
                            result.Add(Str2Float(item.Trim().Trim('"').Trim(), float.NaN));
                        }
                        break;
                    case 1:
                        result.Add(((int)Value));
                        break;
                    case 3:
                        result.Add((bool)Value ? 1.0f : 0.0f);
                        break;
                    case 2:
                        result.Add((float)(double)Value);
                        break;
                    case 4:
                        foreach (var s in (string[])Value)
                        {
                            result.Add(Str2Float(s.Trim().Trim('"').Trim(), float.NaN));
                        }
                        break;
                    case 5:
                        foreach (var i in (int[])Value)
                            result.Add(i);
                        break;
                    case 7:
                        foreach (var b in (bool[])Value)
                            result.Add(b ? 1.0f : 0.0f);
                        break;
                    case 6:
                        foreach (var d in (double[])Value)
                            result.Add((float)d);
                        break;
                }
            }
            catch (Exception)
            {
            }
            return result.ToArray();
        }

        // the constructor also supports different "casts" where it is reasonable.
        private static string JSON2String(string aName, JToken aJValue, bool aLog)
        {
            // A JSON null gives "". Float tokens go through Float2Str, so 1.5 is stored as "1.5",
            // and booleans become "True" or "False" via bool.ToString().
            var result = "";
            if (aJValue.Type != JTokenType.Null)
            {
                switch (aJValue.Type)
                {
                    case JTokenType.String:
                        result = (string)aJValue;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (string) " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Integer:
                        var iValue = (int)aJValue;
                        result = iValue.ToString();
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (string, converted from int) " + iValue + " -> " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Float:
                        var dValue = (double)aJValue;
                        result = Float2Str(dValue);
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (string, converted from float) " + Float2Str(dValue) + " -> " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Boolean:
                        var bValue = (bool)aJValue;
                        result = bValue.ToString();
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (string, converted from bool) " + bValue + " -> " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    // Other token kinds, such as dates, are cast to string directly; this branch
                    // logs a warning even when aLog is false.
                    default:
                        result = (string)aJValue;
                        SELLEVEX.Log.WriteLn(aName + ": (string, converted from other (" + aJValue.Type + ")) " + result, 
                            SELLEVEX.LogLevel.llWarning, 1);
                        break;
                }
            }
            else
            {
                if (aLog)
                    SELLEVEX.Log.WriteLn(aName + ": (string) null -> '" + result + "'", SELLEVEX.LogLevel.llNormal, 1);
            }

            return result;
        }

        // the constructor also supports different "casts" where it is reasonable.
        private static int JSON2Int(string aName, JToken aJValue, bool aLog)
        {
            // Starts from 0, which is what a JSON null or a failed parse returns; int.TryParse
            // also writes 0 into result on failure, so the logged default is 0.
            var result = 0;
            if (aJValue.Type != JTokenType.Null)
            {
                switch (aJValue.Type)
                {
                    case JTokenType.String:
                        var string_ = (string)aJValue;
                        // Integer parsing accepts surrounding whitespace, so " 42 " gives 42,
                        // while "4.2" fails and logs a warning regardless of aLog.
                        if (int.TryParse(string_, out result))
                        {
                            if (aLog)
                                SELLEVEX.Log.WriteLn(aName + ": (int, converted from string) " + string_ + " -> " + result, 
                                    SELLEVEX.LogLevel.llNormal, 1);
                        }
                        else
                        {
                            SELLEVEX.Log.WriteLn("could not convert " + aName + ": (int, converted from string) " + string_ +
                                " -> default " + result, SELLEVEX.LogLevel.llWarning, 1);
                        }
                        break;
                    case JTokenType.Integer:
                        result = (int)aJValue;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (int) " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Float:
                        var dValue = (double)aJValue;
                        // The cast truncates toward zero, so 2.7 gives 2 and -2.7 gives -2.
                        result = (int)dValue;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (int, converted from float) " + Float2Str(dValue) + " -> " + result, 
                                SELLEVEX.LogLevel.llNormal,1);
                        break;
                    case JTokenType.Boolean:
                        var boolValue = (bool)aJValue;
                        result = boolValue ? 1 : 0;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (int, converted from bool) " + boolValue + " -> " + result, 
                                SELLEVEX.LogLevel.llNormal,1);
                        break;
                    // Remaining token kinds are read as text and parsed like strings; failures log
                    // a warning regardless of aLog.
                    default:
                        string_ = (string)aJValue;
                        if (int.TryParse(string_, out result))
                        {
                            if (aLog)
                                SELLEVEX.Log.WriteLn(aName + ": (int, converted from string (" + aJValue.Type + ")) " + string_ +
                                    " -> " + result, SELLEVEX.LogLevel.llNormal, 1);
                        }
                        else
                        {
                            SELLEVEX.Log.WriteLn("could not convert " + aName + " from other (" + aJValue.Type + "): " + string_ + 
                                " to int, default " + result, SELLEVEX.LogLevel.llWarning, 1);
                        }
                        break;
                }
            }
            else
            {
                if (aLog)
                    SELLEVEX.Log.WriteLn(aName + ": (int) null -> " + result, SELLEVEX.LogLevel.llNormal, 1);
            }
            return result;
        }

        // the constructor also supports different "casts" where it is reasonable.
        private static bool JSON2Bool(string aName, JToken aJValue, bool aLog)
        {
            // A null gives false. Strings go through Str2Bool, and numbers are true when non-zero,
            // so 0.0 gives false and 0.5 gives true.
            var result = false;
            if (aJValue.Type != JTokenType.Null)
            {
                switch (aJValue.Type)
                {
                    case JTokenType.String:
                        var string_ = (string)aJValue;
                        result = Str2Bool(string_);
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (bool, converted from string) " + string_ + " -> " + result, 
                                SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Integer:
                        var iValue = (int)aJValue;
                        result = iValue != 0;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (bool, converted from int) " + iValue + " -> " + result,
                                SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Float:
                        var dValue = (double)aJValue;
                        result = dValue != 0;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (bool, converted from float) " + Float2Str(dValue) + " -> " + result, 
                                SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Boolean:
                        result = (bool)aJValue;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (bool) " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    default:
                        string_ = (string)aJValue;
                        result = Str2Bool(string_);
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (bool, converted from other (" + aJValue.Type + ")) " + string_ + 
                                " -> " + result, SELLEVEX.LogLevel.llNormal, 1);
                        break;
                }
            }
            else
            {
                if (aLog)
                    SELLEVEX.Log.WriteLn(aName + ": (bool) null -> " + result, SELLEVEX.LogLevel.llNormal, 1);
            }
            return result;
        }

        // the constructor also supports different "casts" where it is reasonable.
        private static double JSON2Float(string aName, JToken aJValue, bool aLog)
        {
            // NaN, not 0, marks a null or unparseable value. So {"Type":2,"Value":null} stores
            // NaN, and GetValue(double) then returns NaN rather than its default.
            var result = double.NaN;
            if (aJValue.Type != JTokenType.Null)
            {
                switch (aJValue.Type)
                {
                    case JTokenType.String:
                        var string_ = (string)aJValue;
                        // Strings parse with the invariant culture: "2.5" gives 2.5, "1e3" gives
                        // 1000, and "2,5" gives NaN.
                        result = Str2Float(string_, double.NaN);
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (float, converted from string) " + string_ + " -> " + Float2Str(result), 
                                SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Integer:
                        var iValue = (int)aJValue;
                        result = iValue;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (float, converted from int) " + iValue.ToString(CultureInfo.InvariantCulture) + " -> " + Float2Str(result), 
                                SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Float:
                        result = (double)aJValue;
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (float) " + Float2Str(result), SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    case JTokenType.Boolean:
                        var boolValue = (bool)aJValue;
                        result = (boolValue ? 1.0 : 0.0);
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (float, converted from bool) " + boolValue + " -> " + Float2Str(result), 
                                SELLEVEX.LogLevel.llNormal, 1);
                        break;
                    default:
                        string_ = (string)aJValue;
                        result = Str2Float(string_, double.NaN);
                        if (aLog)
                            SELLEVEX.Log.WriteLn(aName + ": (float, converted from other (" + aJValue.Type + ")) " + string_ + 
                                " -> " + Float2Str(result), SELLEVEX.LogLevel.llNormal, 1);
                        break;
                }
            }
            else
            {
                if (aLog)
                    SELLEVEX.Log.WriteLn(aName + ": (float) null -> " + Float2Str(result), SELLEVEX.LogLevel.llNormal, 1);
            }
            return result;
        }

        // for *Array, different JSON types possible with different types of values, 
        // the constructor also supports different "casts" where it is reasonable.
        // string, int, bool, double types for the resulting arrays supported
        private static string[] JSON2StringArray(string aName, JToken aJValue, bool aLog)
        {
            // Returns an empty array for JSON null. Otherwise it accepts three shapes: a JSON
            // array, a single string holding a list, or any other scalar, which becomes a
            // one-element array.
            if (aJValue.Type != JTokenType.Null)
            {
                var result = new List<string>();
                if (aJValue is JArray jArray)
                {
                    foreach (var jToken in jArray)
                    {
                        // Array elements use the explicit string cast, so ["a","b"] gives a and b
                        // without quotes, unlike the bracketed-string path below.
                        result.Add((string)jToken);
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (string array) [" + string.Join(',', result) + "]", 
                            SELLEVEX.LogLevel.llNormal, 1);
                }
                else if (aJValue.Type == JTokenType.String)
                {
                    // Logging is off for the inner conversion so that only the array summary below
                    // is written.
                    var string_ = JSON2String(aName, aJValue, false);
                    // A string such as "[\"a\",\"b\"]" is parsed as JSON and its elements keep
                    // their quotes, giving "\"a\"" and "\"b\"". "[a,b]" fails to parse, logs a
                    // warning, and is split into a and b.
                    if (string_.StartsWith('[') && string_.EndsWith(']'))
                    {//could be a singe string, but luckily also valid json array!
                        try
                        {
                            var jArray2 = JArray.Parse(string_);
                            if (jArray2 != null)
                            {
                                foreach (var jToken in jArray2)
                                {
                                    result.Add(jToken.ToString(Formatting.None));
                                }
                            }
                            else
                            {
                                var items = SplitStr(string_);//shouldn't happen
                                result.AddRange(items);
                            }
                        }
                        catch (Exception e)
                        {
                            SELLEVEX.Log.WriteLine($"decoding string parameter {aName} as string array parameter: " +
                                $"detected [] but json deocding failed with {e.Message}: " +
                                $"fall back to normal decoding", SELLEVEX.LogLevel.llWarning);
                            var items = SplitStr(string_);
                            result.AddRange(items);
                        }
                    }
                    else
                    {
                        var items = SplitStr(string_);
                        result.AddRange(items);
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (string array converted from single string) [" + 
                            string.Join(',', result) + "]", SELLEVEX.LogLevel.llNormal, 1);
                }
                else
                {
                    // Numbers and booleans become one element in string form, so 3 gives ["3"] and
                    // true gives ["True"].
                    var string_ = JSON2String(aName, aJValue, false);
                    result.Add(string_);
                    if (aLog)
                    {
                        SELLEVEX.Log.WriteLn($"{aName}: (string array converted from single value ({aJValue.Type})) " +
                            $"[{string.Join(',', result)}]", SELLEVEX.LogLevel.llNormal, 1);
                    }
                }
            return result.ToArray();
            }
            if (aLog)
                SELLEVEX.Log.WriteLn(aName + ": (string array) null -> []", SELLEVEX.LogLevel.llNormal, 1);
            return Array.Empty<string>();
        }

        // for *Array, different JSON types possible with different types of values, 
        // the constructor also supports different "casts" where it is reasonable.
        // string, int, bool, double types for the resulting arrays supported
        private static int[] JSON2IntArray(string aName, JToken aJValue, bool aLog)
        {
            // Bracketed strings are not parsed as JSON here; SplitStr strips the brackets, and
            // items that fail int.TryParse are dropped, so "[1,2,x]" gives [1, 2].
            if (aJValue.Type != JTokenType.Null)
            {
                var result = new List<int>();
                if (aJValue is JArray jArray)
                {
                    foreach (var jToken in jArray)
                    {
                        // Each element uses the explicit int conversion. An element that cannot be
                        // converted, such as a JSON null or "x", throws. The exception propagates
                        // out of the constructor and CreateParameterList, so one bad element
                        // aborts the whole parameter.
                        result.Add((int)jToken);
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (int array) [" + string.Join(',', result) + "]", 
                            SELLEVEX.LogLevel.llNormal, 1);
                }
                else if (aJValue.Type == JTokenType.String)
                {
                    var items = SplitStr(JSON2String(aName, aJValue, false));
                    foreach (var item in items)
                    {
                        if (int.TryParse(item, out var i))
                        {
                            result.Add(i);
                        }
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (int array converted from single string) [" + 
                            string.Join(',', result) + "]", SELLEVEX.LogLevel.llNormal, 1);
                }
                else
                {
                    // Other scalars go through JSON2Int, so 2.7 gives [2] and true gives [1].
                    var iValue = JSON2Int(aName, aJValue, false);
                    result.Add(iValue);
                    if (aLog)
                        SELLEVEX.Log.WriteLn($"{aName}: (int array, converted single value ({aJValue.Type})) [{iValue}]", 
                            SELLEVEX.LogLevel.llNormal, 1);
                }
                return result.ToArray();
            }
            if (aLog)
                SELLEVEX.Log.WriteLn(aName + ": (int array) null -> []", SELLEVEX.LogLevel.llNormal, 1);
            return Array.Empty<int>();
        }

        // for *Array, different JSON types possible with different types of values, 
        // the constructor also supports different "casts" where it is reasonable.
        // string, int, bool, double types for the resulting arrays supported
        private static bool[] JSON2BoolArray(string aName, JToken aJValue, bool aLog)
        {
            if (aJValue.Type != JTokenType.Null)
            {
                var result = new List<bool>();
                if (aJValue is JArray jArray)
                {
                    foreach (var jToken in jArray)
                    {
                        // Array elements use the explicit bool conversion rather than Str2Bool, so
                        // JSON array elements and list strings follow different rules.
                        result.Add((bool)jToken);
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (bool array) [" + string.Join(',', result) + "]", 
                            SELLEVEX.LogLevel.llNormal, 1);
                }
                else if (aJValue.Type == JTokenType.String)
                {
                    // String lists map item by item through Str2Bool: "1,0,false,yes" gives [true,
                    // false, false, true].
                    var items = SplitStr(JSON2String(aName, aJValue, false));
                    foreach (var item in items)
                    {
                        result.Add(Str2Bool(item));
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (bool array converted from single string) [" + 
                            string.Join(',', result) + "]", SELLEVEX.LogLevel.llNormal, 1);
                }
                else
                {
                    // Other scalars use JSON2Bool, so 0 gives [false] and 2.5 gives [true].
                    var bValue = JSON2Bool(aName, aJValue, false);
                    result.Add(bValue);
                    if (aLog)
                        SELLEVEX.Log.WriteLn($"{aName}: (bool array, converted single value ({aJValue.Type})) [{bValue}]", 
                            SELLEVEX.LogLevel.llNormal, 1);
                }
                return result.ToArray();
            }
            if (aLog)
                SELLEVEX.Log.WriteLn(aName + ": (bool array) null -> []", SELLEVEX.LogLevel.llNormal, 1);
            return Array.Empty<bool>();
        }

        // for *Array, different JSON types possible with different types of values, 
        // the constructor also supports different "casts" where it is reasonable.
        // string, int, bool, double types for the resulting arrays supported
        private static double[] JSON2FloatArray(string aName, JToken aJValue, bool aLog)
        {
            if (aJValue.Type != JTokenType.Null)
            {
                var result = new List<double>();
                if (aJValue is JArray jArray)
                {
                    foreach (var jToken in jArray)
                    {
                        // An element that cannot be converted by the explicit double cast throws,
                        // as in JSON2IntArray.
                        result.Add((double)jToken);
                    }
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (float array) [" + 
                            string.Join(',', result.Select(d => Float2Str(d))) + "]", SELLEVEX.LogLevel.llNormal, 1);
                }
                else if (aJValue.Type == JTokenType.String)
                {
                    // Bad text items become NaN and keep their position, so "0.5, 1.5" gives [0.5,
                    // 1.5] and "1.5;x" gives [1.5, NaN].
                    var items = SplitStr(JSON2String(aName, aJValue, false));
                    foreach (var item in items)
                        result.Add(Str2Float(item, double.NaN));
                    if (aLog)
                        SELLEVEX.Log.WriteLn(aName + ": (float array converted from single string) [" + 
                            string.Join(',', result) + "]", SELLEVEX.LogLevel.llNormal, 1);
                }
                else
                {
                    // Other scalars go through JSON2Float, so true gives [1] and 4 gives [4].
                    var dValue = JSON2Float(aName, aJValue, false);
                    result.Add(dValue);
                    if (aLog)
                        SELLEVEX.Log.WriteLn($"{aName}: (float, converted single value ({aJValue.Type})) [{Float2Str(dValue)}]", 
                            SELLEVEX.LogLevel.llNormal, 1);
                }
                return result.ToArray();
            }
            if (aLog)
                SELLEVEX.Log.WriteLn(aName + ": (float array) null -> []", SELLEVEX.LogLevel.llNormal, 1);
            return Array.Empty<double>();
        }

        // helper to ensure that the culture is set to s.th that uses the . and not , as a decimal separator!
        private static string Float2Str(double d)
        {
            // The invariant culture always uses '.' and no group separators, so 1234.5 gives
            // "1234.5" on any machine.
            return d.ToString(CultureInfo.InvariantCulture);
        }

        private static double Str2Float(string s, double aDefault)
        {
            // NumberStyles.Float accepts surrounding whitespace, a sign, a '.' decimal point and
            // an exponent, but no group separators. So " -1.5e2 " gives -150, while "1,000" and a
            // null string give aDefault.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                return aDefault;
            return result;
        }

        private static float Str2Float(string s, float aDefault)
        {
            // Same parsing rules, but straight to float; callers reach this overload by passing a
            // float default.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                return aDefault;
            return result;
        }

        private static bool Str2Bool(string s)
        {
            // Whitespace is trimmed first, then all leading and trailing quotes. Only empty text,
            // "false" in any case, or exactly "0" is false: "\"False\"" gives false, while "00"
            // and "0.0" give true. A null argument throws from Trim.
            s = s.Trim().Trim('"'); //default cli workaround for missing false parameter -> empty string -> should be false!
            //all other values converted to true (e.g. anything else: 1, true)
            return s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase) && s != "0";
        }

        //accepts array in the form [a,b,c,d][a;b;c;d] or regular string with , or ;
        private static string[] SplitStr(string s)
        {
            // Removes one outer bracket pair, then splits on ';' if any is present, otherwise on
            // ','. Entries are trimmed and empty ones dropped: "[a, b,,c]" gives a, b and c, "" or
            // "[]" gives an empty array, and "[[1],[2]]" gives "[1]" and "[2]".
            if (s.StartsWith('[') && s.EndsWith(']'))
                s = s[1..^1];//strip of unneccasray brackets;
            var splitChar = s.Contains(';') ? ';' : ',';
            return s.Split(splitChar, StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        }
    }
}
