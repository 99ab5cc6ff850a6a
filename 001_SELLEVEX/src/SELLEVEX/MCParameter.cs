using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace SELLEVEX
{
  /// <summary>
  /// A named value tagged with a numeric type code. Floats are always stored as double, and float
  /// arrays as double[]. Getters convert on request and return defaults or partial arrays instead
  /// of throwing.
  /// </summary>
  public class MCParameter
  {
    //TYPE:              enumerating types
    private int fType;                                      // type of parameter (int): 0 - string, 1 - int, 2 - float, 3 - bool, 4 - string array, 5 - int array, 6 - float array, 7 - bool array
    private object fValue;                                  // value of parameter (typically string or string array if converted from command line or JSON, but may also be int/float/bool or array of them)
    private string fName = "";                              // name of parameter
    private readonly ObservableCollection<string> fSelection = [];              //used to create combox-box allowing free text input matching certain options (selection contains default (!) selection for this parameter)
    private bool fFreeEdit = true;                              // allow edit of free text (in addition to selection) - if selection is not empty
    private string fUnit = "";
    //CONSTRUCTION
    //default constructor
    public MCParameter()
    {
      this.fName = "";
      this.SetValue("");                        //defines string parameter with value "" initially
    }
    //construct parameter with name, type and value
    public MCParameter(string aName, int aType, object aValue)
    {
      fName = aName;
      this.SetValue(aType, aValue);
    }
    //construct string parameter with name: distinguish the following scenarios
    public MCParameter(string aName, string aValue)
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, int aValue)                                           //single int value
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, bool aValue)                                           //single bool value
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, double aValue)
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, float aValue)
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, string[] aValue)                                 //string array
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, int[] aValue)                                    //int array value
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, bool[] aValue)                                   //bool array value
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, double[] aValue)                                   //double array value
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(string aName, float[] aValue)                                   //float array value
    {
      fName = aName;
      this.SetValue(aValue);
    }
    public MCParameter(JObject aJSON, bool aLog)            //construct parameter from JSON
    {
      this.fName = aJSON.ContainsKey("Name") ? (string)aJSON["Name"] : "";
      // A Type outside 0..7 is kept as given, but Value is read as a string. ValueAsJSON for that
      // type then writes null.
      fType = aJSON.ContainsKey("Type") ? (int)aJSON["Type"] : 0;   //default: string
      // A missing "Value" is read as JSON null, so the JSON2 helpers give their default.
      JToken jValue = aJSON["Value"] ?? JValue.CreateNull();

      // Parse Value depending on Type
      Value = fType switch
      {
        0 => JSON2String(Name, jValue, aLog),
        1 => JSON2Int(Name, jValue, aLog),
        3 => JSON2Bool(Name, jValue, aLog),
        2 => JSON2Float(Name, jValue, aLog),
        4 => JSON2StringArray(Name, jValue, aLog),
        5 => JSON2IntArray(Name, jValue, aLog),
        7 => JSON2BoolArray(Name, jValue, aLog),
        6 => JSON2FloatArray(Name, jValue, aLog),
        _ => JSON2String(Name, jValue, aLog),
      };
      // Optional: Selection list
      if (aJSON.ContainsKey("Selection"))
      {
        // Items are appended to the selection, which starts empty. The log prefix names the
        // parameter whose selection is read.
        foreach (string item in JSON2StringArray(fName + ": Selection", aJSON["Selection"], aLog))
          Selection.Add(item);
      }

      // Optional booleans and unit
      fFreeEdit = !aJSON.ContainsKey("FreeEdit") || (bool)aJSON["FreeEdit"];
      // FreeEdit defaults to true when absent. An explicit JSON null for either key throws or
      // yields null here.
      fUnit = aJSON.ContainsKey("Unit") ? (string)aJSON["Unit"] : "";
    }
    //creates a list of Parameters from JSON array (of JSON objects)
    public static List<MCParameter> CreateParameterList(JArray aParameters, bool aLog = true)
    {
      List<MCParameter> vRes = [];

      foreach (var item in aParameters)
      {
        // Entries that are not objects, such as numbers or strings, are skipped without a log
        // entry.
        if (item is JObject obj)    //only add parameters that are defined as objects
          vRes.Add(new MCParameter(obj, aLog));
      }
      return vRes;
    }

    //BASIC PROPERTIES
    public string Name { get => fName; set => fName = value; }
    public int Type { get => fType; set => fType = value; }
    //base value of parameter as is should be stored here
    public object Value { get => fValue; set => fValue = value; }
    //store strings as possible selection for CConfigurationParameters, this selection may also be used as default, 
    //or to indicate allowed "key"-values of keyed value-pairs
    public ObservableCollection<string> Selection { get => fSelection; }
    //FreeEdit: indicates whether additional free edit is allowed aside of selection (e.g., bnut interprets as flag/switch
    // When edit is used to convert a text entered as "Yes" or "True" to a boolean variable, we need this semantics
    public bool FreeEdit { get => fFreeEdit; set => fFreeEdit = value; }
    public string Unit { get => fUnit; set => fUnit = value; }

    //as JSON
    public JObject JSON
    {
      get
      {
        // This emits every key the JSON constructor reads, so the output can be read back into an
        // equal parameter.
        return new()
          {
            { "Name", Name },
            { "Type", Type },
            { "Value", ValueAsJSON },
            { "Selection", new JArray(Selection) },
            { "FreeEdit", FreeEdit },
            { "Unit", Unit }
          };
      }
    }
    //as JSON value based on type and value
    public JToken ValueAsJSON
    {
      // The casts assume Value matches Type, as SetValue and the JSON constructor ensure. A Value
      // set directly to another type throws here.
      get =>
        this.Type switch
        {
          0 => new JValue((string)this.Value),
          1 => new JValue((long)(int)this.Value),
          3 => new JValue((bool)this.Value),
          2 => new JValue((double)this.Value),
          4 => new JArray(((string[])this.Value)),
          5 => new JArray((int[])this.Value),
          7 => new JArray((bool[])this.Value),
          6 => new JArray((double[])this.Value),
          _ => new JValue((object?)null)
        };
    }
    //as pure string (from value as JSON without spaces)
    public string ValueAsText { get => ValueAsJSON.ToString(Newtonsoft.Json.Formatting.None); }

    //SET VALUES
    //Sets a value with specific index and type
    public void SetValue(int aType, object aValue) { fType = aType; fValue = aValue; }
    //sets single string value
    public void SetValue(string aValue) => this.SetValue(0, aValue);
    //sets single int value
    public void SetValue(int aValue) => this.SetValue(1, aValue);
    //sets single bool value
    public void SetValue(bool aValue) => this.SetValue(3, aValue);
    //sets single double as the base type of computation for floats (we may want to store floats more efficiently afterwards)
    public void SetValue(double aValue) => this.SetValue(2, aValue);
    /// <summary>
    /// Floats are widened to double so that type 2 always holds a double. Getters cast Value with
    /// (double), which would throw on a boxed float.
    /// </summary>
    public void SetValue(float aValue) => this.SetValue(2, (double)aValue);
    //sets string array
    public void SetValue(string[] aValue) => this.SetValue(4, aValue);
    //sets int array
    public void SetValue(int[] aValue) => this.SetValue(5, aValue);
    //sets bool array
    public void SetValue(bool[] aValue) => this.SetValue(7, aValue);
    //sets double array double
    public void SetValue(double[] aValue) => this.SetValue(6, aValue);
    //sets float array as double array (we may want to store floats more efficiently afterwards)
    public void SetValue(float[] aValue)
    {
      List<double> vValue = [];
      foreach (var item in aValue)
      {
        vValue.Add((double)item);
      }
      // The conversion is required because type 6 readers cast Value to double[]. A float[] stored
      // here would make every reader fail.
      this.SetValue(6, vValue.ToArray());
    }

    //GET VALUES (where possible)
    public string GetValue(string aDefault = "")                          //single string value: (try to) convert value to string 
    {
      try
      {
        // Array types return the values alone as compact JSON text, the same as ValueAsText.
        return this.Type switch
        {
          0 => (string)this.Value,
          1 => this.Value.ToString(),
          3 => this.Value.ToString(),
          2 => Float2Str((double)this.Value),
          4 => ValueAsText,
          5 => ValueAsText,
          7 => ValueAsText,
          6 => ValueAsText,
          _ => aDefault
        };
      }
      catch (Exception)
      {
        return aDefault;
      }
    }
    //single int value: convert to int
    public int GetValue(int aDefault)
    {
      try
      {
        return this.Type switch
        {
          0 => int.TryParse((string)this.Value, out int vValue) ? vValue : aDefault,
          1 => (int)this.Value,
          3 => (bool)this.Value == true ? 1 : 0,
          2 => (int)(double)this.Value,
          _ => aDefault
        };
      }
      catch (Exception)
      {
        return aDefault;
      }
    }
    //single bool value: convert to bool
    public bool GetValue(bool aDefault)
    {
      try
      {
        return this.Type switch
        {
          0 => Str2Bool((string)this.Value),
          1 => (int)this.Value != 0,
          3 => (bool)this.Value,
          2 => (double)this.Value != 0,
          _ => aDefault
        };
      }
      catch (Exception)
      {
        return aDefault;
      }
    }
    //single double value
    public double GetValue(double aDefault)
    {
      try
      {
        return this.Type switch
        {
          0 => Str2Float((string)this.Value, aDefault),
          1 => (int)this.Value,
          3 => (bool)this.Value ? 1.0 : 0.0,
          2 => (double)this.Value,
          _ => aDefault
        };
      }
      catch (Exception)
      {
        return aDefault;
      }
    }
    //single float value
    public float GetValue(float aDefault)
    {
      try
      {
        // Doubles outside float range become infinity, not the default.
        return this.Type switch
        {
          0 => Str2Float((string)this.Value, aDefault),
          1 => (int)this.Value,
          3 => (bool)this.Value ? 1.0f : 0.0f,
          2 => (float)(double)this.Value,
          _ => aDefault
        };
      }
      catch (Exception)
      {
        // A cast error from a Value that does not match Type is turned into the default.
        return aDefault;
      }
    }
    //get array value as string array
    public string[] GetArrayString()
    {
      List<string> vRes = [];
      // Any cast failure, for example a Value not matching Type, leaves vRes with whatever it had
      // collected so far. So a partial or empty array may be returned instead of an error.
      try
      {
        switch (this.Type)
        {
          case 0:
            string jsStr = (string)Value;
            // A string in JSON-array form is parsed as JSON. Elements keep their JSON text, so a
            // string element keeps its quotes.
            if (jsStr.StartsWith('[') && jsStr.EndsWith(']'))
            {
              try
              {
                JArray? array = JArray.Parse(jsStr);
                if (array != null)
                {
                  foreach (JToken token in array)
                    vRes.Add(token.ToString(Newtonsoft.Json.Formatting.None));
                }
                else
                {
                  vRes.AddRange(SplitStr(jsStr));
                }
              }
              catch (Exception e)
              {
                Log.WriteLine($"decoding string parameter {this.Name} as string array parameter: detected [] but json deocding failed with {e.Message}: fall back to normal decoding", LogLevel.llWarning, 0);
                vRes.AddRange(SplitStr(jsStr));
              }
            }
            else
            {
              vRes.AddRange(SplitStr(jsStr));
            }

            break;
          case 1:
            vRes.Add(((int)Value).ToString());
            break;
          case 3:
            // Bools become "1" or "0" here, but GetValue(string) gives "True" or "False". The two
            // outputs differ for the same value.
            vRes.Add((bool)Value ? "1" : "0");
            break;
          case 2:
            vRes.Add(Float2Str((double)Value));
            break;
          case 4:
            vRes.AddRange((string[])Value);
            break;
          case 5:
            foreach (int val in (int[])Value)
              vRes.Add(val.ToString());
            break;
          case 7:
            foreach (bool val in (bool[])Value)
              vRes.Add(val ? "1" : "0");
            break;
          case 6:
            foreach (double val in (double[])Value)
              vRes.Add(Float2Str(val));
            break;
        }
      }
      catch (Exception)
      {
        // ignored
      }
      return vRes.ToArray();
    }
    //get array value as int array
    public int[] GetArrayInt()
    {
      List<int> vRes = [];
      try
      {
        switch (this.Type)                                            //add element, or for array, loop through all elements and convert
        {
          case 0:
            foreach (string item in SplitStr((string)Value))
            {
              // Items that are not integers are skipped, so the result can be shorter than the
              // item count.
              if (int.TryParse(item.Trim(), out int vValue))
                vRes.Add(vValue);
            }
            break;
          case 1:
            vRes.Add((int)Value);
            break;
          case 3:
            vRes.Add((bool)Value == true ? 1 : 0);
            break;
          case 2:
            // The cast truncates the fraction, so 3.7 gives 3.
            vRes.Add((int)(double)Value);
            break;
          case 4:
            foreach (string item in (string[])Value)
            {
              // Quotes are stripped so elements taken from a JSON array string, such as "\"7\"",
              // still parse. Non-numeric items are dropped.
              if (int.TryParse(item.Trim().Trim('"'), out int vValue))
                vRes.Add(vValue);
            }
            break;
          case 5:
            vRes.AddRange((int[])Value);
            break;
          case 7:
            foreach (bool val in (bool[])Value)
              vRes.Add(val == true ? 1 : 0);
            break;
          case 6:
            foreach (double val in (double[])Value)
              vRes.Add((int)val);
            break;
        }

      }
      catch (Exception)
      {
        // ignored
      }
      return vRes.ToArray();
    }
    //get array value as bool array
    public bool[] GetArrayBool()
    {
      List<bool> vRes = [];
      try
      {
        switch (this.Type)                                            //add element, or for array, loop through all elements and convert
        {
          case 0:
            foreach (string item in SplitStr((string)Value))
              vRes.Add(Str2Bool(item));
            break;
          case 1:
            vRes.Add((int)Value != 0);
            break;
          case 3:
            vRes.Add((bool)Value);
            break;
          case 2:
            vRes.Add((double)Value != 0);
            break;
          case 4:
            foreach (string item in (string[])Value)
              vRes.Add(Str2Bool(item));
            break;
          case 5:
            foreach (int val in (int[])Value)
              vRes.Add(val != 0);
            break;
          case 7:
            vRes.AddRange((bool[])Value);
            break;
          case 6:
            foreach (double val in (double[])Value)
              vRes.Add(val != 0);
            break;
        }

      }
      catch (Exception)
      {
        // ignored
      }
      return vRes.ToArray();
    }
    //get array value as double array
    public double[] GetArrayDouble()
    {
      List<double> vRes = [];
      try
      {
        switch (this.Type)                                            //add element, or for array, loop through all elements and convert
        {
          case 0:
            foreach (string item in SplitStr((string)Value))
              vRes.Add(Str2Float(item.Trim().Trim('"').Trim(), double.NaN));
            break;
          case 1:
            vRes.Add((int)Value);
            break;
          case 3:
            vRes.Add((bool)Value ? 1.0 : 0.0);
            break;
          case 2:
            vRes.Add((double)Value);
            break;
          case 4:
            foreach (string item in (string[])Value)
              vRes.Add(Str2Float(item.Trim().Trim('"').Trim(), double.NaN));
            break;
          case 5:
            foreach (int val in (int[])Value)
              vRes.Add(val);
            break;
          case 7:
            foreach (bool val in (bool[])Value)
              vRes.Add(val ? 1.0 : 0.0);
            break;
          case 6:
            foreach (double val in (double[])Value)
              vRes.Add(val);
            break;
        }
      }
      catch (Exception)
      {
        // ignored
      }
      return vRes.ToArray();
    }
    //get array value as float array
    public float[] GetArraySingle()
    {
      List<float> vRes = [];
      try
      {
        switch (this.Type)                                            //add element, or for array, loop through all elements and convert
        {
          case 0:
            foreach (String item in SplitStr((String)this.Value))
              vRes.Add(Str2Float(item.Trim().Trim('"').Trim(), float.NaN));
            break;
          case 1:
            vRes.Add((int)this.Value);
            break;
          case 3:
            vRes.Add((bool)this.Value ? 1.0f : 0.0f);
            // Array values cast element-wise with (float). Values beyond float range become
            // infinity.
            break;
          case 2:
            vRes.Add((float)(double)this.Value);
            break;
          case 4:
            foreach (String item in (String[])this.Value)
              vRes.Add(Str2Float(item.Trim().Trim('"').Trim(), float.NaN));
            break;
          case 5:
            foreach (int val in (int[])this.Value)
              vRes.Add(val);
            break;
          case 7:
            foreach (bool val in (bool[])this.Value)
              vRes.Add(val ? 1.0f : 0.0f);
            break;
          case 6:
            foreach (double val in (double[])this.Value)
              vRes.Add((float)val);
            break;
        }
      }
      catch (Exception)
      {
        // ignored
      }
      return vRes.ToArray();
    }

    // Helper function to convert a JToken into a string
    private static string JSON2String(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type == JTokenType.Null)
      {
        if (aLog)
          Log.WriteLn(aName + ": (string) null -> '" + "" + "'");
        return "";
      }

      string value = "";
      switch (aJValue.Type)
      {
        case JTokenType.String:
          value = (string)aJValue;
          if (aLog) Log.WriteLn(aName + ": (string) " + value);
          break;
        case JTokenType.Integer:
          int intValue = (int)aJValue;
          value = intValue.ToString();
          if (aLog) Log.WriteLn($"{aName}: (string, converted from int) {intValue} -> {value}");
          break;
        case JTokenType.Float:
          double floatValue = (double)aJValue;
          // The invariant culture keeps the decimal point as '.', so 1.5 stays "1.5" in every
          // locale.
          value = floatValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (string, converted from float) {floatValue} -> {value}"));
          break;
        case JTokenType.Boolean:
          bool boolValue = (bool)aJValue;
          value = boolValue.ToString();
          if (aLog) Log.WriteLn($"{aName}: (string, converted from bool) {boolValue} -> {value}");
          break;
        default:
          value = (string)aJValue;
          // This warning is written even when aLog is false. The cast to string throws for arrays
          // and objects.
          Log.WriteLn($"{aName}: (string, converted from other ({aJValue.Type})) {value}", LogLevel.llWarning);
          break;
      }

      return value;
    }

    // Helper function to convert a JToken into an int
    private static int JSON2Int(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type == JTokenType.Null)
      {
        if (aLog)
          Log.WriteLn($"{aName}: (int) null -> {0}");
        return 0;
      }

      int value = 0;
      switch (aJValue.Type)
      {
        case JTokenType.String:
          string strValue = (string)aJValue;

          if (int.TryParse(strValue, out value))
          {
            if (aLog) Log.WriteLn($"{aName}: (int, converted from string) {strValue} -> {value}");
          }
          else
          {
            // On failure TryParse has set value to 0, so this warning logs, and the method
            // returns, 0.
            Log.WriteLn($"could not convert {aName}: (int, converted from string) {strValue} -> default {value}", LogLevel.llWarning);
          }

          break;
        case JTokenType.Integer:
          // A JSON integer outside the int range makes this cast throw, which aborts the
          // constructor.
          value = (int)aJValue;
          if (aLog) Log.WriteLn($"{aName}: (int) {value}");
          break;
        case JTokenType.Float:
          double floatValue = (double)aJValue;
          // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
          value = (int)floatValue;
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (int, converted from float) {floatValue} -> {value}"));
          break;
        case JTokenType.Boolean:
          bool boolValue = (bool)aJValue;
          value = boolValue ? 1 : 0;
          if (aLog) Log.WriteLn($"{aName}: (int, converted from bool) {boolValue} -> {value}");
          break;
        default:
          strValue = (string)aJValue;
          if (int.TryParse(strValue, out value))
          {
            if (aLog) Log.WriteLn($"{aName}: (int, converted from string ({aJValue.Type})) {strValue} -> {value}");
          }
          else
          {
            Log.WriteLn($"could not convert {aName} from other ({aJValue.Type}): {strValue} to int, default {value}", LogLevel.llWarning);
          }
          break;
      }

      return value;
    }

    // Helper function to convert a JToken into a boolean
    private static bool JSON2Bool(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type == JTokenType.Null)
      {
        if (aLog)
          Log.WriteLn($"{aName}: (bool) null -> {false}");
        return false;
      }

      bool value = false;
      switch (aJValue.Type)
      {
        case JTokenType.String:
          string strValue = (string)aJValue;
          value = Str2Bool(strValue);
          if (aLog) Log.WriteLn($"{aName}: (bool, converted from string) {strValue} -> {value}");
          break;
        case JTokenType.Integer:
          int intValue = (int)aJValue;
          value = intValue != 0;
          if (aLog) Log.WriteLn($"{aName}: (bool, converted from int) {intValue} -> {value}");
          break;
        case JTokenType.Float:
          double floatValue = (double)aJValue;
          value = floatValue != 0;
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (bool, converted from float) {floatValue} -> {value}"));
          break;
        case JTokenType.Boolean:
          value = (bool)aJValue;
          if (aLog) Log.WriteLn($"{aName}: (bool) {value}");
          break;
        default:
          strValue = (string)aJValue;
          value = Str2Bool(strValue);
          if (aLog) Log.WriteLn($"{aName}: (bool, converted from other ({aJValue.Type})) {strValue} -> {value}");
          break;
      }

      return value;
    }

    // Helper function to convert a JToken into a float
    private static double JSON2Float(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type == JTokenType.Null)
      {
        if (aLog)
          Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float) null -> {Double.NaN}"));
        // A float read as null becomes NaN, while int becomes 0 and bool false. Callers must test
        // with double.IsNaN.
        return Double.NaN;
      }

      // NaN is both the starting value and the parse default. A string that fails to parse
      // therefore yields NaN, not zero.
      double value = Double.NaN;
      switch (aJValue.Type)
      {
        case JTokenType.String:
          string strValue = (string)aJValue;
          value = Str2Float(strValue, value);
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float, converted from string) {strValue} -> {value}"));
          break;
        case JTokenType.Integer:
          int intValue = (int)aJValue;
          value = intValue;
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float, converted from int) {intValue} -> {value}"));
          break;
        case JTokenType.Float:
          value = (double)aJValue;
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float) {value}"));
          break;
        case JTokenType.Boolean:
          bool boolValue = (bool)aJValue;
          value = boolValue ? 1.0 : 0;
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float, converted from bool) {boolValue} -> {value}"));
          break;
        default:
          strValue = (string)aJValue;
          value = Str2Float(strValue, value);
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float, converted from other ({aJValue.Type})) {strValue} -> {value}"));
          break;
      }

      return value;
    }

    // Helper function to convert a JToken into a string array
    private static string[] JSON2StringArray(string aName, JToken aJValue, bool aLog)
    {
      // A missing "Value" key gives a null token. Reading its Type would then throw before this
      // check, so the check covers only an explicit JSON null.
      if (aJValue.Type != JTokenType.Null)
      {
        List<string> vRes = [];
        if (aJValue is JArray array)
        {
          // Each element is cast to string. Nested arrays or objects as elements throw here.
          vRes.AddRange(from item in array select (string)item);

          if (aLog) Log.WriteLn($"{aName}: (string array) [{string.Join(',', vRes)}]");
        }
        else if (aJValue.Type == JTokenType.String)  //single value not array: convert to array
        {
          string val = JSON2String(aName, aJValue, false);

          // Text that looks like a JSON array is parsed as JSON first. Each element keeps its JSON
          // form, so a string element keeps its quotes, such as "\"a\"". If parsing throws, the
          // text falls back to plain splitting.
          if (val.StartsWith('[') && val.EndsWith(']'))
          {
            try
            {
              JArray? jArray = JArray.Parse(val);
              if (jArray != null)
              {
                foreach (JToken token in jArray)
                  vRes.Add(token.ToString(Newtonsoft.Json.Formatting.None));
              }
              else
              {
                vRes.AddRange(SplitStr(val));
              }
            }
            catch (Exception e)
            {
              Log.WriteLine($"decoding string parameter {aName} as string array parameter: detected [] but json deocding failed with {e.Message}: fall back to normal decoding", LogLevel.llWarning, 0);
              vRes.AddRange(SplitStr(val));
            }
          }
          else
          {
            vRes.AddRange(SplitStr(val));
          }
          if (aLog) Log.WriteLn($"{aName}: (string array converted from single string) [{System.String.Join(',', vRes)}]");
        }
        else //convert single element to array of string type
        {
          string val = JSON2String(aName, aJValue, false);
          vRes.Add(val);
          if (aLog) Log.WriteLn($"{aName}: (string array converted from single value ({aJValue.Type})) [{System.String.Join(',', vRes)}]");
        }
        return [.. vRes];
      }
      else
      {
        if (aLog) Log.WriteLn(aName + ": (string array) null -> []");
      }
      return [];
    }

    // Helper function to convert a JToken into an int array
    private static int[] JSON2IntArray(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type != JTokenType.Null)
      {
        List<int> vRes = [];
        if (aJValue is JArray array)
        {
          // The cast throws for elements that are not integers. A single bad entry therefore
          // aborts construction of the whole parameter.
          vRes.AddRange(from item in array select (int)item);
          if (aLog) Log.WriteLn($"{aName}: (int array) [{System.String.Join(',', vRes)}]");
        }
        else if (aJValue.Type == JTokenType.String)  //single value not array: convert to array
        {
          // Text such as "1;2;3" or "[1,2,3]" is accepted for int arrays and split by SplitStr.
          string[] vSplit = SplitStr(JSON2String(aName, aJValue, false));
          foreach (string item in vSplit)
          {
            // In text form, items that are not integers are silently dropped. "1,x,3" gives [1,3].
            if (int.TryParse(item, out int val)) vRes.Add(val);
          }
          if (aLog) Log.WriteLn($"{aName}: (int array converted from single string) [{System.String.Join(',', vRes)}]");
        }
        else //convert single element to array of int type
        {
          int val = JSON2Int(aName, aJValue, false);
          vRes.Add(val);
          if (aLog) Log.WriteLn($"{aName}: (int array, converted single value ({aJValue.Type})) [{val}]");
        }
        return vRes.ToArray();
      }
      else
      {
        if (aLog) Log.WriteLn(aName + ": (int array) null -> []");
      }
      return [];
    }

    // Helper function to convert a JToken into a bool array
    private static bool[] JSON2BoolArray(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type != JTokenType.Null)
      {
        List<bool> vRes = [];
        if (aJValue is JArray array)
        {
          // Each element must be a JSON boolean or convertible to one. Otherwise the cast throws
          // out of the constructor, unlike the lenient single-string path below.
          vRes.AddRange(from item in array select (bool)item);
          if (aLog) Log.WriteLn($"{aName}: (bool array) [{System.String.Join(',', vRes)}]");
        }
        else if (aJValue.Type == JTokenType.String)  //single value not array: convert to array
        {
          string[] vSplit = SplitStr(JSON2String(aName, aJValue, false));
          foreach (string item in vSplit)
            vRes.Add(Str2Bool(item));
          if (aLog) Log.WriteLn($"{aName}: (bool array converted from single string) [{System.String.Join(',', vRes)}]");
        }
        else //convert single element to array of bool type
        {
          bool val = JSON2Bool(aName, aJValue, false);
          vRes.Add(val);
          if (aLog) Log.WriteLn($"{aName}: (bool array, converted single value ({aJValue.Type})) [{val}]");
        }
        return vRes.ToArray();
      }
      else
      {
        if (aLog) Log.WriteLn(aName + ": (bool array) null -> []");
      }
      return [];
    }

    // Helper function to convert a JToken into a float array
    private static double[] JSON2FloatArray(string aName, JToken aJValue, bool aLog)
    {
      if (aJValue.Type != JTokenType.Null)
      {
        List<double> vRes = [];
        if (aJValue is JArray array)
        {
          // Each element must convert to a double. A non-numeric element throws out of the JSON
          // constructor; no NaN is substituted here.
          vRes.AddRange(from item in array select (double)(double)item);

          if (aLog) Log.WriteLn($"{aName}: (float array) [{System.String.Join(',', vRes.Select(d => Float2Str(d)))}]");
        }
        else if (aJValue.Type == JTokenType.String)  //single value not array: convert to array
        {
          string[] vSplit = SplitStr(JSON2String(aName, aJValue, false));
          foreach (string item in vSplit)
            vRes.Add(Str2Float(item, Double.NaN));

          if (aLog) Log.WriteLn($"{aName}: (float array converted from single string) [{System.String.Join(',', vRes)}]");
        }
        else //convert single element to array of float type
        {
          double val = JSON2Float(aName, aJValue, false);
          vRes.Add(val);
          if (aLog) Log.WriteLn(string.Create(CultureInfo.InvariantCulture, $"{aName}: (float, converted single value ({aJValue.Type})) [{val}]"));
        }
        return vRes.ToArray();
      }
      else
      {
        if (aLog) Log.WriteLn(aName + ": (float array) null -> []");
      }
      return [];
    }

    //numeric information as string as well as strings with numeric information with correct number formatting timings
    private static string Float2Str(double d) => d.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" parses the same on every machine and "1,5" does
    /// not parse as one and a half. The caller's default is returned on failure.
    /// </summary>
    private static double Str2Float(string s, double aDefault) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : aDefault; }
    private static float Str2Float(string s, float aDefault) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : aDefault; }
    //String to bool: handles empty strings and the special strings "false", "0" and "-" as false, but all other cases as true
    private static bool Str2Bool(string s)
    {
      // Quotes are trimmed here because items from JSON text such as "\"false\"" arrive with their
      // quotes. Without this they would read as true.
      s = s.Trim().Trim('"');
      // Only an empty string, "false" in any case, "0" and "-" count as false after trimming
      // blanks and quotes. Any other text is true, so "no" and "off" also give true.
      return !String.IsNullOrEmpty(s) && !s.Equals("false", StringComparison.OrdinalIgnoreCase) && s != "0" && s != "-";
    }
    private static string[] SplitStr(string s)
    {
      if (s.StartsWith('[')
          && s.EndsWith(']'))
      {
        // A single outer pair of brackets is stripped before splitting, so "[a,b]" gives "a" and
        // "b". Inner brackets are left as they are.
        s = s[1..^1];
      }
      // The delimiter is chosen once for the whole string. If any ';' is present, commas are kept
      // inside the items, so "1,5;2,5" gives "1,5" and "2,5". Otherwise "1,2,3" gives three items.
      // Empty items are dropped and each item is trimmed.
      char vDelimiter = s.Contains(';') ? ';' : ',';
      return s.Split(vDelimiter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
  }
}
