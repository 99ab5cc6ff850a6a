using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;

using Newtonsoft.Json.Linq;

namespace SELLEVEX
{   public class TRestApiV1 : TRest
    {
        //----- current API version 1.0
        public static string ApiUri(string aHost = "localhost", int aPort = 0, string aProtocol = null, int aApiVersion = 1)
        {   if (aHost.Equals("localhost", System.StringComparison.CurrentCultureIgnoreCase))
            {   if (aPort == 0) aPort = 8080;
                if (string.IsNullOrEmpty(aProtocol)) aProtocol = "http";
            }
            else
            {   if (aPort == 0) aPort = 443;
                if (string.IsNullOrEmpty(aProtocol)) aProtocol = "https";
            }
            return $"{aProtocol}://{aHost}:{aPort}/api/v{aApiVersion}"; //this does NOT end with '/'
        }
        
        public static string ApiUriPostFix(string aURI, int aApiVersion = 1)
        {   if (!aURI.EndsWith('/')) aURI = aURI + '/';
            return $"{aURI}api/v{aApiVersion}/";
        }

        /// <summary>
        /// The default base ends with '/'. Every relative URL in this class depends on that for Uri
        /// resolution to keep the "api/v1/" path.
        /// </summary>
        public TRestApiV1(string aApiUri = "http://localhost:8080/api/v1/"): base(aApiUri) { }

        /// <summary>
        /// The finalizer hands Logout to the thread pool, so no HTTP call blocks the finalizer
        /// thread. It only runs while a token is held.
        /// </summary>
        ~TRestApiV1()
        {   if (Token is not null) System.Threading.Tasks.Task.Run(() => Logout());
        }

        public string Token { get; set; }

        public bool IsValidToken => !string.IsNullOrEmpty(Token);

        //GET login
        //returns access token
        public HttpStatusCode Login(string aRestEmail, string aRestPassword)
        {   AddUSHeadersLogin(aRestEmail, aRestPassword);
            JToken lResult = Get(@"login", out HttpStatusCode lStatusCode);
            // Only the first element of a non-empty JSON array counts as a token. Any other reply
            // leaves Token null, and then the password headers stay in place.
            Token = (lResult is JArray lTokenArray) && (lTokenArray.Count > 0) ? lTokenArray[0].ToString() : null;
            // Replacing the headers drops the password header, so later requests carry only the
            // e-mail and the token.
            if (Token is not null) AddUSHeadersToken(aRestEmail, Token);
            return lStatusCode;
        }
        //GET logout
        public bool Logout()
        {   if (Get(@"logout", true) is not null)
            {   Token = null;
                // The headers are cleared only when the logout call returned content. On failure
                // the old token headers remain and Token stays set.
                RemoveUSHeaders();
                return true;
            }
            return false;
        }

        public void AddUSHeadersToken(string aRestEmail, string aToken)
        {   RemoveUSHeaders();
            fClient.DefaultRequestHeaders.Add(@"USAPIEmail", aRestEmail);
            fClient.DefaultRequestHeaders.Add(@"USAPIToken", aToken);
        }

        public void AddUSHeadersLogin(string aRestEmail, string aRestPassword)
        {   RemoveUSHeaders();
            fClient.DefaultRequestHeaders.Add(@"USAPIEmail", aRestEmail);
            fClient.DefaultRequestHeaders.Add(@"USAPIPassword", aRestPassword);
        }

        public void RemoveUSHeaders()
        {   fClient.DefaultRequestHeaders.Remove(@"USAPIEmail");
            fClient.DefaultRequestHeaders.Remove(@"USAPIToken");
            fClient.DefaultRequestHeaders.Remove(@"USAPIPassword");
        }

        //GET data/help
        //returns TText
        public string Help()
        {   return GetAsString(@"data/help");
        }

        //GET data/bins
        //returns array of TIString
        public string[] BinsGet()
        {   var lBins = new List<string>();
            if (Get(@"data/bins") is JObject lObject)
            {   if (lObject.GetValue(@"bins") is JArray lBinsObject)
                {   foreach (JToken lToken in lBinsObject)
                    {   if (lToken is JValue lValue)
                        {   lBins.Add(lValue.ToString());
                        }
                    }
                }
            }
            // Sorting gives callers a stable, ordinal-culture order regardless of the order the
            // server returns.
            lBins.Sort();
            return lBins.ToArray();
        }

        //GET data/bins/*/statistics
        //returns object
        public JObject BinsStatistics()
        {   if (Get(@"data/bins/*/statistics") is JObject lObject)
            {   if (lObject.ContainsKey(@"statistics")) return lObject[@"statistics"] as JObject;
                return lObject;
            }
            return null;
        }

        //GET data/bins/*/commit
        //returns text or error object
        public string BinsCommit()
        {   JToken lResult = Get(@"data/bins/*/commit");
            // A null result, meaning the request failed, also fails IsOK, and lResult.ToString()
            // then throws a NullReferenceException.
            if (IsOK(lResult)) return "OK"; else return lResult.ToString();
        }

        //GET data/bin/{bin}/get
        //returns the directories that contain collections/keyvalues/matrices
        //Tuple<collections array, keyvaluesets array, matrices array>
        public Tuple<string[], string[], string[]> BinGet(string aBin)
        {   JToken lResult = Get(@"data/bin/" + aBin + "/get");
            if (IsOK(lResult))
            {   JObject lObject = lResult.Value<JObject>(@"bin");
                var lColls = new List<string>();
                var lKVs = new List<string>();
                var lMats = new List<string>();
                if (lObject.GetValue(@"collections") is JArray lCollsObject)
                {   foreach (JToken lToken in lCollsObject)
                    {   if (lToken is JValue lValue) lColls.Add(lValue.ToString());
                    }
                }
                if (lObject.GetValue(@"keyvaluesets") is JArray lKVObject)
                {   foreach (JToken lToken in lKVObject)
                    {   if (lToken is JValue lValue) lKVs.Add(lValue.ToString());
                    }
                }
                if (lObject.GetValue(@"matrices") is JArray lMatObject)
                {   foreach (JToken lToken in lMatObject)
                    {   if (lToken is JValue lValue) lMats.Add(lValue.ToString());
                    }
                }
                // Missing or non-array sections give empty arrays, not null. Null is returned only
                // when the request itself failed.
                return new Tuple<string[], string[], string[]>(lColls.ToArray(), lKVs.ToArray(), lMats.ToArray());
            }
            return null;
        }

        //GET data/bin/{bin}/copy/{newbin}
        //copies the bin
        public bool BinCopy(string aSrcBin, string aDstBin)
        {   JToken lResult = Get(@"data/bin/" + aSrcBin + "/copy/" + aDstBin);
            return IsOK(lResult);
        }

        //GET data/bin/{bin}/rename/{newbin}
        //renames the bin
        public bool BinRename(string aSrcBin, string aDstBin)
        {   JToken lResult = Get(@"data/bin/" + aSrcBin + "/rename/" + aDstBin);
            return IsOK(lResult);
        }

        //GET data/bin/{bin}/remove
        //removes the bin and any containing content
        public bool BinRemove(string aBin)
        {   JToken lResult = Get(@"data/bin/" + aBin + "/remove");
            return IsOK(lResult);
        }

        //GET data/bin/{bin}/unload
        //forces a bin to unload from memory
        public bool BinUnload(string aBin)
        {   JToken lResult = Get(@"data/bin/" + aBin + "/unload");
            return IsOK(lResult);
        }

        //GET data/bin/{bin}/statistics
        //returns the bin statistics
        public JObject BinStatistics(string aBin)
        {   if (Get(@"data/bin/" + aBin + "/statistics") is JObject lObject)
            {   if (lObject.ContainsKey(@"statistics")) return lObject[@"statistics"] as JObject;
                return lObject;
            }
            return null;
        }

        //GET data/schema/{schema_name}/get
        //returns the schema details (name, type)
        public TWDSchemaEntry[] SchemaGet(string aSchemaName)
        {   JToken lResult = Get(@"data/schema/" + aSchemaName + "/get");
            if (IsOK(lResult))
            {   if (lResult is JObject lResultObject)
                {   if (lResultObject.GetValue("schema") is JObject lSchema)
                    {   var lEntries = new List<TWDSchemaEntry>();
                        foreach (KeyValuePair<string, JToken> lPair in lSchema)
                        {   string lName = lPair.Key;
                            if (lPair.Value is JValue lValue)
                            {   lEntries.Add(new TWDSchemaEntry { name = lName, type = lValue.ToString(), key = 0, options = null });
                            }
                        }
                        return lEntries.ToArray();
                    }
                }
            }
            return null;
        }

        //POST data/schema/{schema_name}/set
        public bool SchemaSet(string aSchemaName, Dictionary<string, string> aSchemaEntries)
        //always sets entries to key = 0 and options = null
        //also, the entry "id" will always be added
        //you can only create string, double, long an bool
        {   var lSchemaEntries = new JObject();
            foreach (KeyValuePair<string, string> lEntry in aSchemaEntries)
            {   lSchemaEntries[lEntry.Key] = lEntry.Value;
            }
            var lObject = new JObject { ["request"] = new JObject { ["data"] = lSchemaEntries } };
            // The POST helper returns null on a non-success status, which becomes a null token and
            // so false from IsOK.
            string lResult = PostAndGetAsString(@"data/schema/" + aSchemaName + @"/set", lObject);  //this returns {"error":null} if OK
            // JToken.Parse throws on a non-JSON body, and nothing here catches it.
            JToken lResultFromPost = string.IsNullOrEmpty(lResult) ? null : JToken.Parse(lResult);
            return IsOK(lResultFromPost);
        }

        //GET data/collection/{bin}/get/{collection}[?filter={filter}][?geometry=wkt|wkb|le|inv][?id={feature id}][?format=json|ndjson|dbf][?count=n]
        //has optional URL parameters: filter, geometry, id, count
        //returns a stream with data in json or ndjson format that can range up to large amount of data, up to gigabytes at a time
        //or when ?format=dbf is set: the content of the requested venture
        public Stream CollectionGet(string aBin, string aCollection, string aFilter =  null, string aFormat = "json", GeometryFormat aGeometryFormat = GeometryFormat.Invariant, string aID = null, int aCount = -1)
        {   //The returned stream must always be closed/disposed
            string lURLParameters = "";
            AddUrlParameter(ref lURLParameters, "filter", aFilter);
            AddUrlParameter(ref lURLParameters, "format", aFormat);
            // The JSONArray choice sends no geometry parameter at all. Every other format is sent
            // as its integer enum value.
            AddUrlParameter(ref lURLParameters, "geometry", aGeometryFormat == GeometryFormat.JSONArray ? null : ((int)aGeometryFormat).ToString());
            AddUrlParameter(ref lURLParameters, "id", aID);
            // A negative count, the default -1, means no count parameter is sent.
            if (aCount >= 0) AddUrlParameter(ref lURLParameters, "count", aCount.ToString());
            try
            {   return GetRawAsync($"data/collection/{aBin}/get/{aCollection}{lURLParameters}").Result;
            }
            catch (Exception lException)
            {   Log.WriteLn(lException);
                return null;
            }
        }

        //POST data/collection/{bin}/set/{collection}[?timestamp={time_stamp}]
        //has optional URL parameter: timestamp
        public bool CollectionSet(string aBin, string aCollection, JArray aData, double aTimeStamp = Double.NaN)
        {   var lObject = new JObject { ["request"] = new JObject { ["data"] = aData } };
            string lResult = PostAndGetAsString($"data/collection/{aBin}/set/{aCollection}{TimeStampToURL(aTimeStamp)}", lObject);
            return IsOK(string.IsNullOrEmpty(lResult) ? null : JToken.Parse(lResult));
        }

        //PUT data/collection/{bin}/set/{collection}[?timestamp={time_stamp}]
        //has optional URL parameter: timestamp
        public bool CollectionSetFromBytes(string aBin, string aCollection, byte[] aData, double aTimeStamp = Double.NaN, string aContentType = @"application/octet-stream")
        {   return PutFromBytes($"data/collection/{aBin}/set/{aCollection}{TimeStampToURL(aTimeStamp)}", aData, aContentType);
        }
        public bool CollectionSetFromStream(string aBin, string aCollection, Stream aStream, double aTimeStamp = Double.NaN, string aContentType = @"application/octet-stream")
        {   return PutFromStream($"data/collection/{aBin}/set/{aCollection}{TimeStampToURL(aTimeStamp)}", aStream, aContentType);
        }

        /// <summary>
        /// The timestamp is only added when TWDTimeStamp accepts the value, so the NaN default adds
        /// nothing. The invariant culture keeps '.' as the decimal separator, for example
        /// "?timestamp=12.5".
        /// </summary>
        public static string TimeStampToURL(double aTimeStamp = Double.NaN) => TWDTimeStamp.IsTimeStamp(aTimeStamp) ? @"?timestamp=" + aTimeStamp.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";

        //GET data/collection/{bin}/remove/{collection}
        public bool CollectionRemove(string aBin, string aCollection)
        {   JToken lResult = Get(@"data/collection/" + aBin + "/remove/" + aCollection);
            return IsOK(lResult);
        }

        //GET data/collection/{bin}/truncate/{collection}
        //forces a collection to reside on top of any temporal history
        public bool CollectionTruncate(string aBin, string aCollection)
        {   JToken lResult = Get(@"data/collection/" + aBin + "/truncate/" + aCollection);
            return IsOK(lResult);
        }

        //GET data/collection/{bin}/copy/{collection}?newbinname={collection}[&newcollectionname={collection}]
        public bool CollectionCopy(string aSrcBin, string aSrcCollection, string aDstBin, string aDstCollection)
        {   JToken lResult = Get($"data/collection/{aSrcBin}/copy/{aSrcCollection}?newbinname={aDstBin}&newcollectionname={aDstCollection}");
            return IsOK(lResult);
        }

        //GET data/collection/{bin}/unload/{collection}
        //forces a collection to unload from memory
        public bool CollectionUnload(string aBin, string aCollection)
        {   JToken lResult = Get(@"data/collection/" + aBin + "/unload/" + aCollection);
            if (IsOK(lResult)) return true;
            Log.WriteLn($"error in CollectionUnload: {lResult}", LogLevel.llError);
            return false;
        }

        //GET data/collection/{bin}/fingerprint/{collection}
        //returns the fingerprint value
        //returns an error string if a problem occurs
        public string CollectionFingerprint(string aBin, string aCollection)
        {   JToken lResult = Get(@"data/collection/" + aBin + "/fingerprint/" + aCollection);
            if (IsOK(lResult))
            {   try
                {   return (string)lResult["collection"]["fingerprint"];
                }
                catch (Exception lException)
                {   return $"## could not decode fingerprint for collection {aBin}/{aCollection}: {lException.Message}";
                }
            }
            return $"## error in CollectionFingerprint: {lResult}";
        }

        //GET data/keyvalueset/{bin}/get/{keyvalueset}[?values=json]
        //has optional URL parameter: values
        //returns JToken with the contents of the key/value set
        public JToken KeyValueSetGet(string aBin, string aKeyValueSet, bool aValuesAsJSON = false)
        {   string lURLParameters = "";
            AddUrlParameter(ref lURLParameters, "values", aValuesAsJSON ? "json" : null);
            return Get($"data/keyvalueset/{aBin}/get/{aKeyValueSet}{lURLParameters}");
        }

        //POST data/keyvalueset/{bin}/set/{keyvalueset}
        public bool KeyValueSetSet(string aBin, string aKeyValueSet, JObject aValues)
        {   var lObject = new JObject { ["request"] = new JObject { ["data"] = aValues } };
            // This only checks the HTTP status, not an "error" key in the body, unlike the
            // POST-based set methods that use IsOK.
            return Post(@"data/keyvalueset/" + aBin + "/set/" + aKeyValueSet, lObject);
        }

        //GET data/keyvalueset/{bin}/remove/{keyvalueset}
        public bool KeyValueSetRemove(string aBin, string aKeyValueSet)
        {   JToken lResult = Get(@"data/keyvalueset/" + aBin + "/remove/" + aKeyValueSet);
            return IsOK(lResult);
        }

        //GET data/keyvalueset/{bin}/truncate/{keyvalueset}
        //forces a key/value set to reside on top of any temporal history
        //has the same effect as: remove
        public bool KeyValueSetTruncate(string aBin, string aKeyValueSet)
        {   JToken lResult = Get(@"data/keyvalueset/" + aBin + "/truncate/" + aKeyValueSet);
            return IsOK(lResult);
        }

        //GET data/keyvalueset/{bin}/fingerprint/{keyvalueset}
        //returns the fingerprint value
        //returns an error string if a problem occurs
        public string KeyValueSetFingerprint(string aBin, string aKeyValueSet)
        {   JToken lResult = Get(@"data/keyvalueset/" + aBin + "/fingerprint/" + aKeyValueSet);
            if (IsOK(lResult))
            {   try
                {   return (string)lResult["keyvalueset"]["fingerprint"];
                }
                catch (Exception lException)
                {   return $"## could not decode fingerprint for key/value set {aBin}/{aKeyValueSet}: {lException.Message}";
                }
            }
            return $"## error in KeyValueSetFingerprint: {lResult}";
        }

        //GET data/matrix/{bin}/get/{matrix}[?values=json]
        //has optional URL parameter: values
        //returns JToken with the contents of the matrix
        public JToken MatrixGet(string aBin, string aMatrix, bool aValuesAsJSON = false)
        {   string lURLParameters = "";
            AddUrlParameter(ref lURLParameters, "values", aValuesAsJSON ? "json" : null);
            return Get($"data/matrix/{aBin}/get/{aMatrix}{lURLParameters}");
        }

        //POST data/matrix/{bin}/set/{matrix}
        public bool MatrixSet(string aBin, string aMatrix, JObject aValues)
        {   var lObject = new JObject { ["request"] = new JObject { ["data"] = aValues } };
            return Post(@"data/matrix/" + aBin + "/set/" + aMatrix, lObject);
        }

        //PUT data/matrix/{bin}/set/{matrix}
        public bool MatrixSetFromStream(string aBin, string aMatrix, Stream aStream, string aContentType = @"application/octet-stream")
        {   return PutFromStream(@"data/matrix/" + aBin + "/set/" + aMatrix, aStream, aContentType);
        }

        //GET data/matrix/{bin}/remove/{matrix}
        public bool MatrixRemove(string aBin, string aMatrix)
        {   JToken lResult = Get(@"data/matrix/" + aBin + "/remove/" + aMatrix);
            return IsOK(lResult);
        }

        //GET data/matrix/{bin}/truncate/{matrix}
        //forces a matrix to reside on top of any temporal history
        //has the same effect as: remove
        public bool MatrixTruncate(string aBin, string aMatrix)
        {   JToken lResult = Get(@"data/matrix/" + aBin + "/truncate/" + aMatrix);
            return IsOK(lResult);
        }

        //GET data/matrix/{bin}/unload/{matrix}
        //forces a matrix to unload from memory
        public bool MatrixUnload(string aBin, string aMatrix)
        {   JToken lResult = Get(@"data/matrix/" + aBin + "/unload/" + aMatrix);
            if (IsOK(lResult)) return true;
            Log.WriteLn($"error in MatrixUnload: {lResult}", LogLevel.llError);
            return false;
        }

        //GET data/matrix/{bin}/fingerprint/{matrix}
        //returns the fingerprint value
        //returns an error string if a problem occurs
        public string MatrixFingerprint(string aBin, string aMatrix)
        {   JToken lResult = Get(@"data/matrix/" + aBin + "/fingerprint/" + aMatrix);
            if (IsOK(lResult))
            {   try
                {   return (string)lResult["matrix"]["fingerprint"];
                }
                catch (Exception lException)
                {   return $"## could not decode fingerprint for matrix {aBin}/{aMatrix}: {lException.Message}";
                }
            }
            return $"## error in MatrixFingerprint: {lResult}";
        }

        //#####################

        //is data returned by the API error free?
        public static bool IsOK(JToken aResult)
        {   if (aResult is JObject lResultObject)
            {   if (lResultObject.TryGetValue(@"error", out JToken lError) && lError.Type != JTokenType.Null) return false;
                return true;
            }
            return false;
        }

        //return the error, if any
        public static string GetError(JToken aResult)
        {   if ((aResult is JObject lResultObject) && lResultObject.ContainsKey(@"error")) return lResultObject.Value<string>(@"error");
            return null;
        }

        //GET data/models/get
        //returns a json object
        public JToken ModelsGet()
        {   return Get(@"data/models/get");
        }

        //GET data/models/{bin}/start/{setup}[?version={version}][?node={node_specification}][?suffix={suffix}]
        //Has URL parameters: version, node and suffix
        //returns JToken with contents as returned from the API call
        public JToken ModelsStart(string aBin, string aSetup, string aVersion = null, string aNode = null, string aSuffix = null)
        {
            string lURLParameters = "";
            AddUrlParameter(ref lURLParameters, "version", aVersion);
            AddUrlParameter(ref lURLParameters, "node", aNode);
            AddUrlParameter(ref lURLParameters, "suffix", aSuffix);
            // Only the setup name is escaped. The bin and the query values are inserted as given.
            return Get($@"data/models/{aBin}/start/{Uri.EscapeDataString(aSetup)}{lURLParameters}");
        }

        //GET data/models/{instance_id}/stop[/force]
        public bool ModelsStop(Guid aInstanceID, bool aForce = false)
        {   var lResult = Get($@"data/models/{aInstanceID}/stop{(aForce ? "/force" : "")}");
            // Success here means the reply holds a "models" key. The "error" key is not checked.
            return (lResult is JObject lResultObject) && lResultObject.ContainsKey(@"models");
        }

        //POST data/models/*/state
        //returns the number of models that have reached the target state, -1 in case of an error
        public int ModelsState(Guid[] aInstanceIDs, int aTargetState = 0, int aTimeOutSec = 60)
        {   //request data ready status
            var lInstanceIDs = new JArray();
            // The "N" format sends the GUIDs as 32 hex digits without hyphens.
            foreach (Guid lID in aInstanceIDs) lInstanceIDs.Add(lID.ToString("N"));
            var lRequestObject = new JObject { ["request"] = new JObject { ["instances"] = lInstanceIDs, ["targetstate"] = aTargetState, ["timeoutsec"] = aTimeOutSec } };
            string lResponse = PostAndGetAsString("data/models/*/state", lRequestObject);
            JToken lResult = string.IsNullOrEmpty(lResponse) ? null : JToken.Parse(lResponse);
            if (IsOK(lResult))
            {   if (lResult is JObject lResultAsObject)
                {   if (!lResultAsObject.ContainsKey(@"timeout")) return aInstanceIDs.Length;
                    return 0;
            }   }
            return -1;
        }

        //In this context, a model is always referred to as its setup name plus version number, example: myriparianrestoration14b
        public JArray GetModelParameters(string aBin, string aModelName)
        {   var lKVSet = KeyValueSetGet(aBin, "parameters", true) as JObject;
            // The model parameters come from the "parameters" key/value set, fetched with values
            // as JSON. A missing set or key gives null.
            if ((lKVSet is null) || !lKVSet.ContainsKey(aModelName)) return null;
            return lKVSet.Value<JArray>(aModelName);
        }

        //In this context, a model is always referred to as its setup name plus version number, example: myriparianrestoration14b
        public bool SetModelParameters(string aBin, string aModelName, JArray aParameters)
        {   var lValues = new JObject();
            // Only this one key is sent. Whether other models' entries are kept depends on how the
            // server merges a set call.
            lValues[aModelName] = aParameters;
            return KeyValueSetSet(aBin, "parameters", lValues);
        }

        public static bool AddUrlParameter(ref string aURLParameters, string aName, string aValue)
        {   if (!string.IsNullOrEmpty(aValue))
            {   aURLParameters += aURLParameters.Length == 0 ? '?' : '&';
                aURLParameters += aName + '=' + aValue;
                return true;
            }
            return false;
        }

        //GET data/instances/{instance_id}/log
        public JToken GetInstancesLog(Guid aInstanceID) => Get($@"data/instances/{aInstanceID.ToString()}/log");
    }
}
