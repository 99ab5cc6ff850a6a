using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{

	public class MCParameter
  {

		private string fName;
		private int fType;

		public object Value;
		public ObservableCollection<string> Selection = new ObservableCollection<string>();
		private bool fFreeEdit = true;
		private string fUnit = "";

		/// <summary>
		/// aLog switches on logging of each value as it is read, including defaults and failed
		/// conversions.
		/// </summary>
		public MCParameter(JObject aParameter, bool aLog = true)
		{
			SetJSON(aParameter, aLog);
		}

    /// <summary>
    /// the name of the parameter
    /// <para>its unique key</para>
    /// </summary>
    public string Name
    {
      get
      {
        return fName;
      }
      set
      {
        fName = value;
      }
    }

    /// <summary>
    /// the type of the parameter
    /// <para> 0: string</para>
    /// <para> 1: int</para>
    /// <para> 2: float (double)</para>
    /// <para> 3: bool</para>
    /// <para> 4: array of string</para>
    /// <para> 5: array of int</para>
    /// <para> 6: array of float (double)</para>
    /// <para> 7: array of bool</para>
    /// </summary>
    public int Type
    {
      get
      {
        return fType;
      }
      set
      {
        fType = value; 
      }
    }

    /// <summary>
    /// true, if the parameter can by freely edited by the controller. Selection is ignored.
    /// </summary>
		public bool FreeEdit
    {
      get
      {
        return fFreeEdit;
      }
      set
      {
        fFreeEdit = value;
      }
    }

    /// <summary>
    /// a unit
    /// </summary>
		public string Unit
    {
      get
      {
        return fUnit;
      }
      set
      {
        fUnit = value;
      }
    }

		/// <summary>
		/// Setting JSON never logs, so it can be used while editing.
		/// </summary>
		public JObject JSON {
			get
			{
				return GetJSON();
			}
			set
			{
				SetJSON(value, false);
			}
		}

		private JObject GetJSON()
		{
			JObject jo = new JObject { { "Name", Name }, { "Type", Type } };

			// List types (4 to 7) are written as JSON arrays.
			if (Value != null)
				jo["Value"] = Type switch
				{
					0 => (string) Value,
					1 => (int) Value,
					2 => (double) Value,
					3 => (bool) Value,
					4 => new JArray((List<string>) Value),
					5 => new JArray((List<int>) Value),
					6 => new JArray((List<double>) Value),
					7 => new JArray((List<bool>) Value),
					_ => null
				};
			else
				jo["Value"] = JValue.CreateNull();

			if (!FreeEdit) jo["FreeEdit"] = false;

			if (!string.IsNullOrEmpty(Unit)) jo["Unit"] = Unit;

			if (Selection.Count > 0)
				jo["Selection"] = new JArray(Selection);

			return jo;
		}

		private void SetJSON(JObject aJSON, bool aLog)
		{
			var ji = 0;
			var jf = double.NaN;
			var jb = false;
			var js = "";

			Name = aJSON.ContainsKey("Name") ? aJSON["Name"].ToString() : "";
			// Type falls back to 0 (string) when it is missing or not an integer. The default
			// branch below then stores any value as its text.
			Type = aJSON.ContainsKey("Type") && aJSON["Type"].Type == JTokenType.Integer ? (int) aJSON["Type"] : 0;

			var jv = aJSON.ContainsKey("Value") ? aJSON["Value"] : null;
			if ((jv != null) && (jv.Type != JTokenType.Null))
				switch (Type)
				{
					case 1:
						if (jv.Type == JTokenType.Integer)
						{
							ji = (int) jv;
							if (aLog) Log.WriteLn($"{Name}: (int) {ji}");
						}
						else
						{
							js = jv.ToString();
							// Uses the current culture. A text value that fails to parse leaves 0,
							// and a warning is logged when aLog is true.
							if (int.TryParse(js, out ji))
							{
								if (aLog) Log.WriteLn($"{Name}: (int, converted from string) {ji}");
							}
							else if (aLog) Log.WriteLn($"could not convert {Name}: {js} to int, default {ji}", LogLevel.llWarning);
						}

						Value = ji;
						break;

					case 2:
						// Integer and float tokens are cast directly. Any other token goes through
						// the invariant-culture parse, so "2.5" reads as 2.5 whatever the machine
						// culture. On a failed parse the value stays NaN.
						if (jv.Type == JTokenType.Integer || jv.Type == JTokenType.Float)
						{
							jf = (double) jv;
							if (aLog) Log.WriteLn($"{Name}: (float) {jf}");
						}
						else
						{
							js = jv.ToString();
							if (double.TryParse(js, NumberStyles.Float, CultureInfo.InvariantCulture, out jf))
							{
								if (aLog) Log.WriteLn($"{Name}: (float, converted from string) {jf}");
							}
							else if (aLog) Log.WriteLn($"could not convert {Name}: {js} to float, default {jf}", LogLevel.llWarning);
						}

						Value = jf;
						break;

					case 3:
						if (jv.Type == JTokenType.Boolean)
						{
							jb = (bool) jv;
							if (aLog) Log.WriteLn($"{Name}: (bool) {jb}");
						}
						else
						{
							js = jv.ToString();
							jb = (js.Length > 0) && (js != "false") && (js != "f") && (js != "0");
							if (aLog) Log.WriteLn($"{Name}: (bool, converted from string) {jb}");
						}

						Value = jb;
						break;

					case 4:
						// A value for types 4 to 7 that is not a JSON array is left unread, so Value
						// keeps whatever it held before. A missing or null value gives an empty
						// list.
						if (jv is not JArray) break;
						Value = ((JArray) jv).Select(t => t.ToString()).ToList();
						break;

					case 5:
						if (jv is not JArray) break;
						Value = ((JArray) jv).Select(t => (int) t).ToList();
						break;

					case 6:
						if (jv is not JArray) break;
						Value = ((JArray) jv).Select(t => (double) t).ToList();
						break;

					case 7:
						if (jv is not JArray) break;
						Value = ((JArray) jv).Select(t => (bool) t).ToList();
						break;

					default:
						js = jv.ToString();
						if (aLog) Log.WriteLn($"{Name}: (string) {js}");
						Value = js;
						break;
				}
			else
				switch (Type)
				{
					case 1:
						if (aLog) Log.WriteLn($"{Name}: (int) no value, default {ji}");
						Value = ji;
						break;

					case 2:
						if (aLog) Log.WriteLn($"{Name}: (float) no value, default {jf}");
						Value = jf;
						break;

					case 3:
						// Bool is read only from a JSON boolean or as text: any non-empty string
						// other than "false", "f" or "0" gives true, so "False", "no" and "off"
						// all give true. This rule differs from TextValue and CheckedValue.
						if (aLog) Log.WriteLn($"{Name}: (bool) no value, default {jb}");
						Value = jb;
						break;

					case 4:
						if (aLog) Log.WriteLn($"{Name}: (array of string) no value, default []");
						Value = new List<string>();
						break;

					case 5:
						if (aLog) Log.WriteLn($"{Name}: (array of int) no value, default []");
						Value = new List<int>();
						break;

					case 6:
						if (aLog) Log.WriteLn($"{Name}: (array of float) no value, default []");
						Value = new List<double>();
						break;

					case 7:
						if (aLog) Log.WriteLn($"{Name}: (array of bool) no value, default []");
						Value = new List<bool>();
						break;

					default:
						// js is still the empty string here, so a string parameter with no value
						// becomes "".
						if (aLog) Log.WriteLn($"{Name}: (string) no value, default '{js}'");
						Value = js;
						break;
				}

			// Items replace the existing ones when "Selection" is an array. Only a missing
			// "Selection" key clears the list otherwise.
			if (aJSON.ContainsKey("Selection"))
			{
				if (aJSON["Selection"] is JArray ja)
				{
					Selection.Clear();
					foreach (var jt in ja)
					{
						Selection.Add(jt.ToString());
					}
				}
			} else Selection.Clear();

			// A missing key means editable. A "FreeEdit" that is present but not a boolean throws
			// on the cast.
			FreeEdit = !aJSON.ContainsKey("FreeEdit") || (bool) aJSON["FreeEdit"];
			Unit = aJSON.ContainsKey("Unit") ? aJSON["Unit"].ToString() : "";
		}

    /// <summary>
    /// returns the current value of the parameter as string
    /// </summary>
    public string TextValue
    {
      get
      {
        if (Value != null)
        {
            // List values are joined with "|", for example ints 1, 2, 3 give "1|2|3". The setter
            // splits this back.
            return Type switch
            {
                1 => ((int)Value).ToString(),
                2 => ((double)Value).ToString(CultureInfo.InvariantCulture),
                3 => ((bool)Value).ToString(),
                4 => string.Join("|", (List<string>)Value),
                5 => string.Join("|", ((List<int>)Value).Select(x => x.ToString())),
                6 => string.Join("|", ((List<double>)Value).Select(x => x.ToString(CultureInfo.InvariantCulture))),
                7 => string.Join("|", ((List<bool>)Value).Select(x => x.ToString())),
                _ => (string)Value,
            };
        }
        return "";
      } 
      set
      {
        // Input that cannot be parsed for int or float leaves Value unchanged and raises no error.
        if (value != null)
        {
          switch (Type)
          {
            case 1:
              if (int.TryParse(value, out int ji))
                Value = ji;
              break;

            case 2:
              if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var jf))
                Value = jf;
              break;

            case 3:
              // Here only "-", "0" and "false" in any case give false. "f" gives true, unlike the
              // JSON reader.
              Value = value != "-" && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
              break;

            case 4:
              Value = value.Length > 0 ? value.Split('|').ToList() : new List<string>();
              break;

            case 5:
              var si = value.Length > 0 ? value.Split('|') : new string[0];
              if (si.All(x => int.TryParse(x, out _)))
                Value = si.Select(x => int.Parse(x)).ToList();
              break;

            case 6:
              var sf = value.Length > 0 ? value.Split('|') : new string[0];
              if (sf.All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                Value = sf.Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
              break;

            case 7:
              var sb = value.Length > 0 ? value.Split('|') : new string[0];
              if (sb.All(x => bool.TryParse(x, out _)))
                Value = sb.Select(x => bool.Parse(x)).ToList();
              break;

            default:
              Value = value;
              break;
          }
        } else Value = null;
      }
    }

		public bool CheckedValue
		{
			get
			{
				if (Value != null)
				{
					switch (Type)
					{
						case 1:
							return ((int) Value) != 0;
						case 2:
							return ((double)Value) != 0;
						case 3:
              return (bool) Value;
						case 4:
						    return false;
						case 5:
						    return false;

						case 6:
						    return false;

						case 7:
						    return false;
                }

                // Any other Type code lands here with a string Value. The same three "false"
                // spellings as in the TextValue setter give false.
                var s = (string)Value;

				return s != "-" && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
				}
				return false;
			}
			set
			{
				// Assigning a flag turns the parameter into a bool one, whatever its type was
				// before.
				Type = 3;
				Value = value;
			}
		}

    /// <summary>
    /// Creates a parameter list
    /// </summary>
    /// <param name="aParameters">a JSON array with the parameters</param>
    /// <param name="aLog">if true. there will be log output. set to false when used while editing</param>
    /// <returns>a list of parameter objects</returns>
    public static List<MCParameter> CreateParameterList(JArray aParameters, bool aLog = true)
    {
      var result = new List<MCParameter>();

      foreach (var jt in aParameters)
      {
        // Entries that are not JSON objects are skipped silently, so the result can be shorter
        // than the array.
        if (jt is JObject jo)
		      result.Add(new MCParameter(jo, aLog));
      }

      return result;
    }

    /// <summary>
    /// Converts a parameter list to JSON
    /// </summary>
    /// <param name="aParameterList">a collection of parameter objects</param>
    /// <returns>a JSON array of parameters</returns>
    public static JArray ParameterListToJSON(IEnumerable<MCParameter> aParameterList)
    {
      var result = new JArray();

      foreach (var p in aParameterList)
        result.Add(p.JSON);

      return result;
    }

  }

}
