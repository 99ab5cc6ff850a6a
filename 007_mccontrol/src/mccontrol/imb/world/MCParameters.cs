/*
 * Holds a model's named parameters, read from a JSON array in which each object element becomes an
 * MCParameter keyed by its Name. The array can arrive already parsed, as text, or as the value
 * stored under a model name in a bin's "parameters" key-value set, whose keys GetModelNames lists.
 * Typed getters look a name up and hand the caller's default to the parameter. Unknown names yield
 * that default, or an empty array from the array getters.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace mccontrol.imb.world
{
    public class MCParameters
    {
        /// <summary>
        /// Lists the keys of the same "parameters" set that the bin constructor reads, so each
        /// result is a valid aModelName for it.
        /// </summary>
        public static string[] GetModelNames(SELLEVEX.TWDBin aBin)
        {
            return aBin.GetKeyValueSet("parameters").InquireKeys();
        }

        /// <summary>
        /// Keyed by parameter name; Add throws ArgumentException when two array elements share a
        /// name, so a duplicate aborts construction.
        /// </summary>
        readonly Dictionary<string, MCParameter> fParameters =
            new Dictionary<string, MCParameter>();

        public MCParameters(JArray aParameters, bool aLog = true)
        {
            foreach (var value in aParameters)
            {
                // Elements that are not JSON objects, such as numbers or nested arrays, are
                // skipped without error.
                if (value is JObject parObject)
                {
                    MCParameter parameter = new MCParameter(parObject, aLog);
                    fParameters.Add(parameter.Name, parameter);
                }
            }
        }

        public MCParameters(string aParameters, bool aLog = true)
            : this(JArray.Parse(aParameters), aLog)
        {
        }

        public MCParameters(SELLEVEX.TWDBin aBin, string aModelName, bool aLog = true)
        {
            // A model with no entry gets the empty default, which leaves the set without
            // parameters instead of failing in JArray.Parse.
            string parameters = aBin.GetKeyValueSet("parameters").GetValue(aModelName, "");
            if (!string.IsNullOrEmpty(parameters))
            {
                foreach (var value in JArray.Parse(parameters))
                {
                    if (value is JObject parObject)
                    {
                        MCParameter parameter = new MCParameter(parObject, aLog);
                        fParameters.Add(parameter.Name, parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it alter what the
        /// getters see.
        /// </summary>
        public Dictionary<string, MCParameter> Parameters => fParameters;

        public bool ValueExists(string aName)
        {
            return fParameters.ContainsKey(aName);
        }

        public string GetValue(string aName, string aDefault = "")
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return aDefault;
            }

            // Only found names reach MCParameter, which also receives the caller's default.
            return parameter.GetValue(aDefault);
        }

        public int GetValue(string aName, int aDefault)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return aDefault;
            }

            return parameter.GetValue(aDefault);
        }

        public bool GetValue(string aName, bool aDefault)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return aDefault;
            }

            return parameter.GetValue(aDefault);
        }

        public double GetValue(string aName, double aDefault)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return aDefault;
            }

            return parameter.GetValue(aDefault);
        }

        /// <summary>
        /// The overload is chosen by the default's type: GetValue("x", 1.5f) lands here, while
        /// GetValue("x", 1.5) picks the double version.
        /// </summary>
        public float GetValue(string aName, float aDefault)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return aDefault;
            }

            return parameter.GetValue(aDefault);
        }

        /// <summary>
        /// A missing name gives a new empty array, so callers can iterate over the result without a
        /// null check.
        /// </summary>
        public string[] GetArrayString(string aName)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return new string[0];
            }

            return parameter.GetArrayString();
        }

        public int[] GetArrayInt(string aName)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return new int[0];
            }

            return parameter.GetArrayInt();
        }

        public bool[] GetArrayBool(string aName)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return new bool[0];
            }

            return parameter.GetArrayBool();
        }

        public double[] GetArrayDouble(string aName)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return new double[0];
            }

            return parameter.GetArrayDouble();
        }

        public float[] GetArraySingle(string aName)
        {
            if (!fParameters.TryGetValue(aName, out var parameter))
            {
                return new float[0];
            }

            return parameter.GetArraySingle();
        }
    }
}
