/*
 * Holds one named, typed value, identified by a kind code from 0 to 7, together with a selection
 * list, a free-edit flag and a unit, and converts it to and from Newtonsoft JSON. Values come in
 * through the typed constructors and SetValue overloads, which store the kind code and the boxed
 * value together. They also come in through the JObject constructor, whose static JSON2*
 * converters coerce a token of any JSON type to the declared kind. Going out, the GetValue
 * overloads and GetArray* methods convert the stored value to the caller's type, falling back to a
 * default or a partial result when a cast fails. JSON and ValueAsJSON write it back out, and the
 * Str2*, Float2Str and SplitStr helpers handle number text in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
	{
	/// <summary>
	/// Readers pick their result type from the default they are given, so GetValue(0) returns int,
	/// GetValue(0.0) returns double and GetValue(0f) returns float.
	/// </summary>
	public class MCParameter
		{
		private string fName = "";
		// 0 string
		// 1 int
		// 2 float
		// 3 bool
		// 4 string[]
		// 5 int[]
		// 6 float[]
		// 7 bool[]
		private int fType = 0;
		/// <summary>
		/// The CLR type of the boxed value must match fType: string, int, double, bool, string[],
		/// int[], double[] or bool[]. Kinds 2 and 6 hold double and double[], never float, because
		/// readers unbox with direct casts such as (double) Value.
		/// </summary>
		private object fValue;

		/// <summary>
		/// Readonly and created once, so the JSON constructor and callers add entries to this same
		/// instance through Selection.
		/// </summary>
		private readonly ObservableCollection<string> fSelection = new();

		private bool fFreeEdit = true;

		private string fUnit = "";
		
		/// <summary>
		/// Entries of aParameters that are not JSON objects, such as bare numbers or nested arrays,
		/// are skipped without a log entry. An empty array gives an empty list, and aLog is passed
		/// to each entry's constructor.
		/// </summary>
		public static List<MCParameter> CreateParameterList(JArray aParameters, bool aLog = true)
			{
			List<MCParameter> lResult = new();
			foreach (var item in aParameters)
				{
				var lItem = item as JObject;
				if (lItem != null)
					lResult.Add(new MCParameter(lItem, aLog));
				}
			return lResult;
			}

		public MCParameter()
			{
			fName = "";
			// Stores an empty string as kind 0, so a default-built parameter has a non-null string
			// value.
			SetValue("");
			}

		public MCParameter(string aName, int aType, object aValue)
			{
			fName = aName;
			// Stores aType and aValue as given with no check that they match, so the caller must
			// supply the CLR type listed for fValue.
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

		public MCParameter(string aName, float aValue)
			{
			fName = aName;
			// Goes through SetValue(float), which widens to double so that kind 2 keeps its double
			// invariant.
			SetValue(aValue);
			}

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

		public MCParameter(string aName, float[] aValue)
			{
			fName = aName;
			// SetValue(float[]) copies the elements into a new double[]; the caller's array is not
			// stored.
			SetValue(aValue);
			}

		/// <summary>
		/// Reads Name, Type, Value, Selection, FreeEdit and Unit, with a default for each missing
		/// key. The Value token is converted to the kind given by Type, and an unknown Type falls
		/// back to text conversion while fType keeps the unknown number. A missing "Value" is read
		/// as JSON null, so the converters give their default for the kind.
		/// </summary>
		public MCParameter(JObject aJSON, bool aLog)
			{
			fName = aJSON.ContainsKey("Name") ? (string) aJSON["Name"] : "";
			fType = aJSON.ContainsKey("Type") ? (int) aJSON["Type"] : 0;
			// The indexer yields a C# null for a missing key; replacing it with a JSON null token
			// lets each converter test aJValue.Type, which would otherwise throw a
			// NullReferenceException.
			JToken lValue = aJSON["Value"] ?? JValue.CreateNull();
			// For an unknown Type such as 9, the stored value is a string. ValueAsJSON then writes
			// JSON null, GetValue returns its default and each GetArray* returns an empty array,
			// because none of their switches handle that number.
			fValue = fType switch
			{
				0 => JSON2String(Name, lValue, aLog),
				1 => JSON2Int(Name, lValue, aLog),
				3 => JSON2Bool(Name, lValue, aLog),
				2 => JSON2Float(Name, lValue, aLog),
				4 => JSON2StringArray(Name, lValue, aLog),
				5 => JSON2IntArray(Name, lValue, aLog),
				7 => JSON2BoolArray(Name, lValue, aLog),
				6 => JSON2FloatArray(Name, lValue, aLog),
				_ => JSON2String(Name, lValue, aLog),
			};
			if (aJSON.ContainsKey("Selection"))
				{
				// The name gets a suffix so log lines for the selection can be told apart from
				// those for the value. Going through JSON2StringArray means a single string such
				// as "a;b" yields two entries.
				var JSON_Selection = JSON2StringArray(fName + ": Selection", aJSON["Selection"], aLog);
				foreach (var item in JSON_Selection)
					Selection.Add(item);
				}
			// When the key is absent the parameter stays editable, which matches the field's
			// initial value.
			fFreeEdit = aJSON.ContainsKey("FreeEdit") ? (bool) aJSON["FreeEdit"] : true;

			fUnit = aJSON.ContainsKey("Unit") ? (string) aJSON["Unit"] : "";
			}

		public string Name
			{
			get { return fName; }
			set { fName = value; }
			}

		// 0 string
		// 1 int
		// 2 float
		// 3 bool
		// 4 string[]
		// 5 int[]
		// 6 float[]
		// 7 bool[]
		public int Type
			{
			get { return fType; }
			// Setting Type alone does not convert Value. Use a SetValue overload so that the kind
			// and the boxed value change together.
			set { fType = value; }
			}

		public object Value
			{
			get { return fValue; }
			set { fValue = value; }
			}

		/// <summary>
		/// There is no setter; callers change the list in place.
		/// </summary>
		public ObservableCollection<string> Selection => fSelection;

		public bool FreeEdit
			{
			get { return fFreeEdit; }
			set { fFreeEdit = value; }
			}

		public string Unit
			{
			get { return fUnit; }
			set { fUnit = value; }
			}

		/// <summary>
		/// Builds a new object on each read, with the same keys the JObject constructor reads, so
		/// the output can be passed back to it. Selection is copied into a new JArray.
		/// </summary>
		public JObject JSON => new()
			{
			{"Name", Name},
			{"Type", Type},
			{"Value", ValueAsJSON},
			{"Selection", new JArray(Selection)},
			{"FreeEdit", FreeEdit},
			{"Unit", Unit}
			};

		public JToken ValueAsJSON
			{
			get
				{
				// Kind 2 gives a JSON float token from the boxed double, which JSON2Float reads
				// back as a double. Any kind outside 0 to 7 gives a JSON null.
				return Type switch
				{
					0 => new JValue((string) Value),
					1 => new JValue((int) Value),
					3 => new JValue((bool) Value),
					2 => new JValue((double) Value),
					4 => new JArray((string[]) Value),
					5 => new JArray((int[]) Value),
					7 => new JArray((bool[]) Value),
					6 => new JArray((double[]) Value),
					_ => new JValue((object) null),
				};
				}
			}

		/// <summary>
		/// Compact JSON text, so kind 5 holding {1, 2} gives "[1,2]" and kind 0 holding abc gives
		/// "\"abc\"" with quotes.
		/// </summary>
		public string ValueAsText => ValueAsJSON.ToString(Formatting.None);

		/// <summary>
		/// This is the only method that writes both fields; every typed overload calls it with its
		/// fixed kind code.
		/// </summary>
		public void SetValue(int aType, object aValue)
			{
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

		public void SetValue(float aValue)
			{
			// The float is widened to double before storage, so 1.5f is stored as the double 1.5.
			SetValue(2, (double) aValue);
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
			// Copies each float into a new double list; an empty input stores an empty double[] as
			// kind 6.
			List<double> lResult = new();
			foreach (var item in aValue)
				lResult.Add(item);
			SetValue(6, lResult.ToArray());
			}

		public string GetValue(string aDefault = "")
			{
			try
				{
				switch (Type)
					{
					case 0:
						// The raw string is returned without JSON quoting. A null string comes
						// back as null rather than aDefault, because casting null to string does
						// not throw.
						return (string) Value;

					case 1:
						// Int and bool use ToString, so a bool gives "True" or "False";
						// GetArrayString gives "1" or "0" for the same value.
						return Value.ToString();

					case 3:
						return Value.ToString();

					case 2:
						// Invariant formatting, so 1.5 gives "1.5" whatever the current culture.
						return Float2Str((double) Value);

					// The array kinds return the values alone as compact JSON text, the same as
					// ValueAsText.
					case 4:
						return ValueAsText;

					case 5:
						return ValueAsText;

					case 7:
						return ValueAsText;

					case 6:
						return ValueAsText;

					default:
						return aDefault;
					}
				}
			catch (Exception)
				{
				}
			// Reached when a cast throws, for example when Value is null or does not match Type.
			return aDefault;
			}

		public int GetValue(int aDefault)
			{
			try
				{
				switch (Type)
					{
					case 0:
						// int.TryParse accepts surrounding whitespace but not decimals, so " 12 "
						// gives 12 and "1.5" gives aDefault.
						return int.TryParse((string) Value, out int result) ? result : aDefault;

					case 1:
						return (int) Value;

					case 3:
						return (bool) Value ? 1 : 0;

					case 2:
						// Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
						return (int) (double) Value;

					default:
						// Array kinds 4 to 7 have no single value here and return aDefault.
						return aDefault;
					}
				}
			catch (Exception)
				{
				}
			return aDefault;
			}

		/// <summary>
		/// Gets the value as an boolean parameter (aDefault as default value )
		/// </summary>
		public bool GetValue(bool aDefault)
			{
			try
				{
				switch (Type)
					{
					case 0:
						// Str2Bool treats only "", "false", "0" and "-" as false, so "no" gives
						// true.
						return Str2Bool((string) Value);

					case 1:
						return (int) Value != 0;

					case 3:
						return (bool) Value;

					case 2:
						// NaN is not equal to 0, so a NaN float value reads as true.
						return (double) Value != 0;

					default:
						return aDefault;
					}
				}
			catch (Exception)
				{
				}
			return aDefault;
			}

		public double GetValue(double aDefault)
			{
			try
				{
				switch (Type)
					{
					case 0:
						// Parses in the invariant culture without thousands separators, so "2.5"
						// gives 2.5 and "2,5" gives aDefault.
						return Str2Float((string) Value, aDefault);

					case 1:
						return (int) Value;

					case 3:
						return (bool) Value ? 1 : 0;

					case 2:
						return (double) Value;

					default:
						return aDefault;
					}
				}
			catch (Exception)
				{
				}
			return aDefault;
			}

		public float GetValue(float aDefault)
			{
			try
				{
				switch (Type)
					{
					case 0:
						// Because aDefault is float, overload resolution picks Str2Float(string,
						// float), which parses directly to float.
						return Str2Float((string) Value, aDefault);

					case 1:
						return (int) Value;

					case 3:
						return (bool) Value ? 1 : 0;

					case 2:
						// Narrows the stored double to float, so precision beyond float range is
						// lost.
						return (float) (double) Value;

					default:
						return aDefault;
					}
				}
			catch (Exception)
				{
				}
			return aDefault;
			}

		public string[] GetArrayString()
			{
			List<string> lResult = new();
			try
				{
				switch (Type)
					{
					case 0:
						// string parameter as string array:
						// If the string starts with [ and ends with ], the string is interpreted as JSON
						// Otherwise split by ',' or ';'
						var lStr = (string) Value;
						// A value such as ["a",1] is parsed as JSON, and each element is rendered
						// as compact JSON. String elements therefore keep their quotes, giving
						// "\"a\"" and "1", which is why the numeric array readers trim '"'.
						if (lStr.StartsWith('[') && lStr.EndsWith(']'))
							{
							try 
								{
								var lParams = JArray.Parse(lStr);
								if (lParams != null)
									foreach (var param in lParams)
										{
										lResult.Add(param.ToString(Newtonsoft.Json.Formatting.None));
										}
								else
									{
									var lParts = SplitStr(lStr);
									lResult.AddRange(lParts);
									}
								}
							catch (Exception ex)
								{
								// On invalid JSON inside the brackets, a warning is logged and the
								// code falls back to SplitStr, which strips the outer bracket pair
								// before splitting.
								Log.WriteLine($"decoding string parameter {Name} as string array parameter: detected [] but json deocding failed with {ex.Message}: fall back to normal decoding", LogLevel.llWarning);
								var lParts = SplitStr(lStr);
								lResult.AddRange(lParts);
								}
							
							}
						else
							{
							// For plain text, SplitStr splits on ';' if one is present and
							// otherwise on ','. So "a;b,c" gives "a" and "b,c".
							var lParts = SplitStr(lStr);
							lResult.AddRange(lParts);
							}
						
						break;

					case 1:
						lResult.Add(((int) Value).ToString());
						break;

					case 3:
						// Bools become "1" and "0" here, unlike GetValue(string), which gives
						// "True" or "False".
						lResult.Add(((bool) Value) ? "1" : "0");
						break;

					case 2:
						lResult.Add(Float2Str((double) Value));
						break;

					case 4:
						lResult.AddRange((string[]) Value);
						break;

					case 5:
						foreach (int itm in (int[]) Value)
							lResult.Add(itm.ToString());
						break;

					case 7:
						foreach (bool itm in (bool[]) Value)
							lResult.Add(itm ? "1" : "0");
						break;

					case 6:
						foreach (double itm in (double[]) Value)
							lResult.Add(Float2Str(itm));
						break;
					}
				}
			catch (Exception)
				{
				}
			// If a cast throws part way through, the entries collected so far are returned; a null
			// string value gives an empty array.
			return lResult.ToArray();
			}

		public int[] GetArrayInt()
			{
			List<int> lResult = new();
			try
				{
				switch (Type)
					{
					case 0:
						// Entries that do not parse are dropped, so "1, x, 3" gives [1, 3] and the
						// result can be shorter than the list.
						foreach (var itm in SplitStr((string) Value))
							if (int.TryParse(itm.Trim(), out int val))
								lResult.Add(val);
						break;

					case 1:
						lResult.Add((int) Value);
						break;

					case 3:
						lResult.Add(((bool) Value) ? 1 : 0);
						break;

					case 2:
						lResult.Add((int) (double) Value);
						break;

					case 4:
						// Quotes are trimmed so that elements produced by GetArrayString from a
						// JSON array, such as "\"7\"", still parse.
						foreach (string itm in (string[]) Value)
							if (int.TryParse(itm.Trim().Trim('"'), out int val))
								lResult.Add(val);
						break;

					case 5:
						lResult.AddRange((int[]) Value);
						break;

					case 7:
						foreach (bool itm in (bool[]) Value)
							lResult.Add(itm ? 1 : 0);
						break;

					case 6:
						// Each double is truncated toward zero, so 2.9 gives 2.
						foreach (double itm in (double[]) Value)
							lResult.Add((int) itm);
						break;
					}
				}
			catch (Exception)
				{
				}
			return lResult.ToArray();
			}

		public bool[] GetArrayBool()
			{
			List<bool> lResult = new();
			try
				{
				switch (Type)
					{
					case 0:
						foreach (var itm in SplitStr((string) Value))
							lResult.Add(Str2Bool(itm));
						break;

					case 1:
						lResult.Add((int) Value != 0);
						break;

					case 3:
						lResult.Add((bool) Value);
						break;

					case 2:
						lResult.Add((double) Value != 0);
						break;

					case 4:
						foreach (string itm in (string[]) Value)
							lResult.Add(Str2Bool(itm));
						break;

					case 5:
						foreach (int itm in (int[]) Value)
							lResult.Add(itm != 0);
						break;

					case 7:
						lResult.AddRange((bool[]) Value);
						break;

					case 6:
						foreach (double itm in (double[]) Value)
							lResult.Add(itm != 0);
						break;
					}
				}
			catch (Exception)
				{
				}
			return lResult.ToArray();
			}

		public double[] GetArrayDouble()
			{
			List<double> lResult = new();
			try
				{
				switch (Type)
					{
					case 0:
						foreach (var itm in SplitStr((string) Value))
							lResult.Add(Str2Float(itm.Trim().Trim('"').Trim(), double.NaN));
						break;

					case 1:
						lResult.Add((int) Value);
						break;

					case 3:
						lResult.Add((bool) Value ? 1.0 : 0.0);
						break;

					case 2:
						lResult.Add((double) Value);
						break;

					case 4:
						foreach (string itm in (string[]) Value)
							lResult.Add(Str2Float(itm.Trim().Trim('"').Trim(), double.NaN));
						break;

					case 5:
						foreach (int itm in (int[]) Value)
							lResult.Add(itm);
						break;

					case 7:
						foreach (bool itm in (bool[]) Value)
							lResult.Add(itm ? 1.0 : 0.0);
						break;

					case 6:
						foreach (double itm in (double[]) Value)
							lResult.Add(itm);
						break;
					}
				}
			catch (Exception)
				{
				}
			return lResult.ToArray();
			}

		public float[] GetArraySingle()
			{
			List<float> lResult = new();
			try
				{
				switch (Type)
					{
					case 0:
						foreach (var itm in SplitStr((string) Value))
							lResult.Add(Str2Float(itm.Trim().Trim('"').Trim(), float.NaN));
						break;

					case 1:
						lResult.Add((int) Value);
						break;

					case 3:
						lResult.Add((bool) Value ? 1.0f : 0.0f);
						break;

					case 2:
						lResult.Add((float) (double) Value);
						break;

					case 4:
						foreach (string itm in (string[]) Value)
							lResult.Add(Str2Float(itm.Trim().Trim('"').Trim(), float.NaN));
						break;

					case 5:
						foreach (int itm in (int[]) Value)
							lResult.Add(itm);
						break;

					case 7:
						foreach (bool itm in (bool[]) Value)
							lResult.Add(itm ? 1.0f : 0.0f);
						break;

					case 6:
						foreach (double itm in (double[]) Value)
							lResult.Add((float) itm);
						break;
					}
				}
			catch (Exception)
				{
				}
			return lResult.ToArray();
			}

		public static string JSON2String(string aName, JToken aJValue, bool aLog)
			{
			// A JSON null gives an empty string.
			string lResult = "";
			if (aJValue.Type != JTokenType.Null)
				{
				switch (aJValue.Type)
					{
					case JTokenType.String:
						lResult = (string) aJValue;
						if (aLog)
							Log.WriteLn(aName + ": (string) " + lResult, LogLevel.llNormal);
						break;

					case JTokenType.Integer:
						int i = (int) aJValue;
						lResult = i.ToString();
						if (aLog)
							Log.WriteLn($"{aName}: (string, converted from int) {i} -> {lResult}", LogLevel.llNormal);
						break;

					case JTokenType.Float:
						double d = (double) aJValue;
						// The number text uses the invariant culture, so 0.5 gives "0.5". The log
						// line is built with string.Create in the invariant culture so that the
						// logged number also uses '.'.
						lResult = Float2Str(d);
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (string, converted from float) {d} -> {lResult}"), LogLevel.llNormal);
						break;

					case JTokenType.Boolean:
						bool b = (bool) aJValue;
						// Gives "True" or "False" in that capitalisation.
						lResult = b.ToString();
						if (aLog)
							Log.WriteLn($"{aName}: (string, converted from bool) {b} -> {lResult}", LogLevel.llNormal);
						break;

					default:
						lResult = (string) aJValue;
						// This warning is written even when aLog is false.
						Log.WriteLn($"{aName}: (string, converted from other ({aJValue.Type})) {lResult}", LogLevel.llWarning);
						break;
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn(aName + ": (string) null -> '" + lResult + "'", LogLevel.llNormal);
				}
			return lResult;
			}

		public static int JSON2Int(string aName, JToken aJValue, bool aLog)
			{
			// Stays 0 for a JSON null, and int.TryParse also sets it to 0 on failure, so a bad
			// string yields 0.
			int lResult = 0;
			if (aJValue.Type != JTokenType.Null)
				{
				switch (aJValue.Type)
					{
					case JTokenType.String:
						string s = (string) aJValue;
						if (int.TryParse(s, out lResult))
							{
							if (aLog)
								Log.WriteLn($"{aName}: (int, converted from string) {s} -> {lResult}", LogLevel.llNormal);
							}
						else
							{
							// Failed parses always log a warning, whatever aLog is.
							Log.WriteLn($"could not convert {aName}: (int, converted from string) {s} -> default {lResult}", LogLevel.llWarning);
							}
						break;

					case JTokenType.Integer:
						lResult = (int) aJValue;
						if (aLog)
							Log.WriteLn($"{aName}: (int) {lResult}", LogLevel.llNormal);
						break;

					case JTokenType.Float:
						double d = (double) aJValue;
						// Truncates toward zero, so 3.7 gives 3.
						lResult = (int) d;
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (int, converted from float) {d} -> {lResult}"), LogLevel.llNormal);
						break;

					case JTokenType.Boolean:
						bool b = (bool) aJValue;
						lResult = b ? 1 : 0;
						if (aLog)
							Log.WriteLn($"{aName}: (int, converted from bool) {b} -> {lResult}", LogLevel.llNormal);
						break;

					default:
						// Other token types are cast to their string form and parsed as an int.
						s = (string) aJValue; //try convert to string
						if (int.TryParse(s, out lResult))
							{
							if (aLog)
								Log.WriteLn($"{aName}: (int, converted from string ({aJValue.Type})) {s} -> {lResult}", LogLevel.llNormal);
							}
						else
							{
							Log.WriteLn($"could not convert {aName} from other ({aJValue.Type}): {s} to int, default {lResult}", LogLevel.llWarning);
							}
						break;
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn($"{aName}: (int) null -> {lResult}", LogLevel.llNormal);
				}
			return lResult;
			}

		public static bool JSON2Bool(string aName, JToken aJValue, bool aLog)
			{
			var lResult = false;
			if (aJValue.Type != JTokenType.Null)
				{
				switch (aJValue.Type)
					{
					case JTokenType.String:
						string s = (string) aJValue;
						// Str2Bool makes "yes" true and "0" false.
						lResult = Str2Bool(s);
						if (aLog)
							Log.WriteLn($"{aName}: (bool, converted from string) {s} -> {lResult}", LogLevel.llNormal);
						break;

					case JTokenType.Integer:
						int i = (int) aJValue;
						lResult = i != 0;
						if (aLog)
							Log.WriteLn($"{aName}: (bool, converted from int) {i} -> {lResult}", LogLevel.llNormal);
						break;

					case JTokenType.Float:
						double d = (double) aJValue;
						lResult = d != 0;
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (bool, converted from float) {d} -> {lResult}"), LogLevel.llNormal);
						break;

					case JTokenType.Boolean:
						lResult = (bool) aJValue;
						if (aLog)
							Log.WriteLn($"{aName}: (bool) {lResult}", LogLevel.llNormal);
						break;

					default:
						s = (string) aJValue; //try convert to string
						lResult = Str2Bool(s);
						if (aLog)
							Log.WriteLn($"{aName}: (bool, converted from other ({aJValue.Type})) {s} -> {lResult}", LogLevel.llNormal);
						break;
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn($"{aName}: (bool) null -> {lResult}", LogLevel.llNormal);
				}
			return lResult;
			}

		public static double JSON2Float(string aName, JToken aJValue, bool aLog)
			{
			// A missing or null Value for kind 2 is stored as NaN, while the int converter gives 0
			// and the bool converter gives false.
			double lResult = double.NaN;
			if (aJValue.Type != JTokenType.Null)
				{
				switch (aJValue.Type)
					{
					case JTokenType.String:
						string s = (string) aJValue;
						// Text that does not parse also gives NaN.
						lResult = Str2Float(s, double.NaN);
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float, converted from string) {s} -> {lResult}"), LogLevel.llNormal);
						break;

					case JTokenType.Integer:
						int i = (int) aJValue;
						lResult = i;
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float, converted from int) {i} -> {lResult}"), LogLevel.llNormal);
						break;

					case JTokenType.Float:
						lResult = (double) aJValue;
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float) {lResult}"), LogLevel.llNormal);
						break;

					case JTokenType.Boolean:
						bool b = (bool) aJValue;
						lResult = b ? 1 : 0;
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float, converted from bool) {b} -> {lResult}"), LogLevel.llNormal);
						break;

					default:
						s = (string) aJValue; //try convert to string
						lResult = Str2Float(s, double.NaN);
						if (aLog)
							Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float, converted from other ({aJValue.Type})) {s} -> {lResult}"), LogLevel.llNormal);
						break;
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float) null -> {lResult}"), LogLevel.llNormal);
				}
			return lResult;
			}

		public static string[] JSON2StringArray(string aName, JToken aJValue, bool aLog)
			{
			List<string> lResult = new();
			if (aJValue.Type != JTokenType.Null)
				{
				// Each element of a JSON array is cast to string one by one.
				if (aJValue is JArray JArray)
					{
					foreach (var item in JArray)
						lResult.Add((string) item);
					if (aLog)
						Log.WriteLn(aName + ": (string array) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else if (aJValue.Type == JTokenType.String)
					{
					// Logging is off for this inner call so that only the array summary below is
					// logged.
					var lStr = JSON2String(aName, aJValue, false);
					// if the string starts with [ and ends with ], it is a json array
					if (lStr.StartsWith('[') && lStr.EndsWith(']'))
						{
						try
							{
							// Same bracket handling as the kind-0 branch of GetArrayString:
							// elements come back as compact JSON text, and a parse failure falls
							// back to SplitStr.
							var lParams = JArray.Parse(lStr);
							if (lParams != null)
								foreach (var param in lParams)
									{
									lResult.Add(param.ToString(Newtonsoft.Json.Formatting.None));
									}
							else
								{
								var lParts = SplitStr(lStr);
								lResult.AddRange(lParts);
								}
							}
						catch (Exception ex)
							{
							Log.WriteLine($"decoding string parameter {aName} as string array parameter: detected [] but json deocding failed with {ex.Message}: fall back to normal decoding", LogLevel.llWarning);
							var lParts = SplitStr(lStr);
							lResult.AddRange(lParts);
							}	
						}
					else
						{
						var lParts = SplitStr(lStr);
						lResult.AddRange(lParts);
						}
					
					if (aLog)
						Log.WriteLn(aName + ": (string array converted from single string) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else
					{
					// Any other scalar becomes a one-element array through JSON2String, so 2.5
					// gives ["2.5"] and true gives ["True"].
					var lStr = JSON2String(aName, aJValue, false);
					lResult.Add(lStr);
					if (aLog)
						Log.WriteLn($"{aName}: (string array converted from single value ({aJValue.Type})) [{string.Join(',', lResult)}]", LogLevel.llNormal);
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn(aName + ": (string array) null -> []", LogLevel.llNormal);
				}
			return lResult.ToArray();
			}

		public static int[] JSON2IntArray(string aName, JToken aJValue, bool aLog)
			{
			List<int> lResult = new();
			if (aJValue.Type != JTokenType.Null)
				{
				if (aJValue is JArray JArray)
					{
					// Each element is cast directly. An element that cannot be cast to int throws
					// out of this method, since nothing here catches the exception.
					foreach (var item in JArray)
						lResult.Add((int) item);
					if (aLog)
						Log.WriteLn(aName + ": (int array) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else if (aJValue.Type == JTokenType.String)
					{
					// Entries from a string that do not parse are dropped, so "1;2;x" gives [1,
					// 2].
					foreach (var item in SplitStr(JSON2String(aName, aJValue, false)))
						if (int.TryParse(item, out int val))
							lResult.Add(val);
					if (aLog)
						Log.WriteLn(aName + ": (int array converted from single string) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else
					{
					// A scalar becomes one element through JSON2Int, so true gives [1] and 3.7
					// gives [3].
					int i = JSON2Int(aName, aJValue, false);
					lResult.Add(i);
					if (aLog)
						Log.WriteLn($"{aName}: (int array, converted single value ({aJValue.Type})) [{i}]", LogLevel.llNormal);
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn(aName + ": (int array) null -> []", LogLevel.llNormal);
				}
			return lResult.ToArray();
			}

		public static bool[] JSON2BoolArray(string aName, JToken aJValue, bool aLog)
			{
			List<bool> lResult = new();
			if (aJValue.Type != JTokenType.Null)
				{
				if (aJValue is JArray JArray)
					{
					foreach (var item in JArray)
						lResult.Add((bool) item);
					if (aLog)
						Log.WriteLn(aName + ": (bool array) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else if (aJValue.Type == JTokenType.String)
					{
					// Each split entry goes through Str2Bool, so "1,0,false" gives [true, false,
					// false].
					foreach (var item in SplitStr(JSON2String(aName, aJValue, false)))
						lResult.Add(Str2Bool(item));
					if (aLog)
						Log.WriteLn(aName + ": (bool array converted from single string) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else
					{
					// A scalar becomes one element through JSON2Bool, so 0 gives [false].
					bool i = JSON2Bool(aName, aJValue, false);
					lResult.Add(i);
					if (aLog)
						Log.WriteLn($"{aName}: (bool array, converted single value ({aJValue.Type})) [{i}]", LogLevel.llNormal);
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn(aName + ": (bool array) null -> []", LogLevel.llNormal);
				}
			return lResult.ToArray();
			}

		public static double[] JSON2FloatArray(string aName, JToken aJValue, bool aLog)
			{
			List<double> lResult = new();
			if (aJValue.Type != JTokenType.Null)
				{
				if (aJValue is JArray JArray)
					{
					foreach (var item in JArray)
						lResult.Add((double) item);
					if (aLog)
						Log.WriteLn(aName + ": (float array) ["
										+ string.Join(',', lResult.Select(d => Float2Str(d)))
										+ "]", LogLevel.llNormal);
					}
				else if (aJValue.Type == JTokenType.String)
					{
					// Entries that do not parse are kept as NaN, so positions match the split
					// text.
					foreach (var item in SplitStr(JSON2String(aName, aJValue, false)))
						lResult.Add(Str2Float(item, double.NaN));
					if (aLog)
						Log.WriteLn(aName + ": (float array converted from single string) ["
										+ string.Join(',', lResult)
										+ "]", LogLevel.llNormal);
					}
				else
					{
					// A scalar becomes one element through JSON2Float; for example, the string "x"
					// gives [NaN].
					var d = JSON2Float(aName, aJValue, false);
					lResult.Add(d);
					if (aLog)
						Log.WriteLn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{aName}: (float, converted single value ({aJValue.Type})) [{d}]"), LogLevel.llNormal);
					}
				}
			else
				{
				if (aLog)
					Log.WriteLn(aName + ": (float array) null -> []", LogLevel.llNormal);
				}
			return lResult.ToArray();
			}

		//Helpers

		public static string Float2Str(double d)
			{
			// Always uses '.' as the decimal separator whatever the current culture, so 1.5 gives
			// "1.5".
			return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}

		public static double Str2Float(string s, double aDefault)
			{
			// NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
			// exponent but no thousands separators. So "1e3" gives 1000, "1,5" gives aDefault, and
			// a null string gives aDefault.
			return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val) ? val : aDefault;
			}

		public static float Str2Float(string s, float aDefault)
			{
			// Chosen when aDefault is float, so GetValue(float) and GetArraySingle parse straight
			// to float.
			return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float val) ? val : aDefault;
			}

		public static bool Str2Bool(string s)
			{
			// Whitespace and double quotes are stripped first, so "\"FALSE\"" is false. After
			// that, any non-empty text other than "false" (any case), "0" or "-" is true,
			// including "no" and "0.0".
			s = s.Trim().Trim('"');
			return s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase) && s != "0" && s != "-";
			}

		public static string[] SplitStr(string s)
			{

			// Strips one outer bracket pair, so "[1,2]" is split as "1,2". Inner quotes stay, so
			// "[\"x\"]" gives "\"x\"".
			if(s.StartsWith('[') && s.EndsWith(']'))
				s = s[1..^1];

			// Any semicolon makes ';' the only separator, so "1,5;2" gives "1,5" and "2", which
			// keeps commas inside entries.
			char lSeparator = s.Contains(';') ? ';' : ',';
			// Entries are trimmed and empty ones removed, so "a, ,b" gives "a" and "b", and an
			// empty string gives an empty array.
			var lParts = s.Split(lSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			return lParts;
			}
		}
	}
