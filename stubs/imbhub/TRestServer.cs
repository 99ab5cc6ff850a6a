// Part of the stand-in hub (stubs/imbhub): stands in for the REST API of the world store
// (TRestApiV1, http://127.0.0.1:<port>/api/v1/), served with HttpListener over the same in-memory
// store that THub serves to native clients: the REST calls become the store's own requests and
// events (prefix "world"), so what one side writes the other reads, and native subscribers see the
// events of REST writes. The login is a plain sign-in stand-in: it accepts any e-mail and password
// and hands out a token; a basic authentication header (TRest.SetBasicAuthentication) is accepted
// and not checked. Every other call needs a token that login gave and logout did not end, else
// it is refused with 401. Errors answer a 4xx status with {"error": "..."}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// The REST API of the stand-in store: login and logout, bins, schemas, collections, key/value
   /// sets and matrices of domain data, and the models of domain mc (bin control).
   /// </summary>
   public class TRestServer : IDisposable
   {
      public const string ApiPath = "/api/v1/";
      public const string Prefix = "world";

      private const string DataDomain = "data";
      private const string MCDomain = "mc";
      private const string MCBin = "control";
      private const int LOG_TIMEOUT_MS = 15000;
      private const int STATE_POLL_MS = 100;

      // the fields of an instance record and their types, as MCInstance registers them
      private static readonly Dictionary<string, string> fInstanceFieldTypes = new Dictionary<string, string>
      {
         ["DesiredState"] = "int32", ["State"] = "int32", ["NodeID"] = "guid", ["Bin"] = "string", ["SetupID"] = "guid",
         ["Created"] = "double", ["CreatedBy"] = "string", ["StopAt"] = "double", ["MaxIdleTime"] = "double",
         [MCInstance.PARAMETER_STATEMGR_STATE_GROUP] = "int32", ["StateRequested"] = "int32", ["StateGroupState"] = "int32",
         ["AllowSchemaUpdates"] = "bool", ["ToolParameters"] = "string", ["Suffix"] = "string", ["CudaDevices"] = "string"
      };

      // per item kind in the URL: the key that names it on a bin event, and the keys of the bin
      // requests that remove and unload it (0: none)
      private static readonly Dictionary<string, (uint Kind, uint Remove, uint Unload)> fKinds = new Dictionary<string, (uint, uint, uint)>
      {
         ["collection"] = (IMB5ProtocolWorld.keyCollection, IMB5ProtocolWorld.keyCollectionRemoved, (uint)IMB5ProtocolWorld.EventKeys.CloseCollection),
         ["keyvalueset"] = (IMB5ProtocolWorld.keyKeyValueSet, IMB5ProtocolWorld.keyKeyValueSetRemoved, 0),
         ["matrix"] = (IMB5ProtocolWorld.keyMatrix, IMB5ProtocolWorld.keyMatrixRemoved, (uint)IMB5ProtocolWorld.EventKeys.CloseMatrix)
      };

      /// <summary>
      /// An answer: its HTTP status, body and content type.
      /// </summary>
      private record TAnswer(int Status, string Body, string ContentType = "application/json", byte[]? Data = null);

      /// <summary>
      /// Ends a call with an HTTP error status and its message.
      /// </summary>
      private class TRestException : Exception
      {
         public TRestException(int aStatus, string aMessage) : base(aMessage)
         {
            Status = aStatus;
         }

         public int Status { get; }
      }

      private readonly THub fHub;
      private readonly int fRequestedPort;
      private readonly ConcurrentDictionary<string, string> fTokens = new ConcurrentDictionary<string, string>();
      private readonly object fModelsLock = new object();
      private HttpListener fListener = new HttpListener();
      private volatile bool fStopped = false;

      /// <summary>
      /// The REST API over aHub's store on 127.0.0.1 at aPort; port 0 takes a free port, which
      /// Port then tells.
      /// </summary>
      public TRestServer(THub aHub, int aPort)
      {
         fHub = aHub;
         fRequestedPort = aPort;
      }

      public int Port { get; private set; }

      public void Start()
      {
         for (int lTry = 1; ; lTry++)
         {
            int lPort = fRequestedPort != 0 ? fRequestedPort : FreePort();
            HttpListener lListener = new HttpListener();
            // both on 127.0.0.1: "localhost" is the host that TRestApiV1's default names
            lListener.Prefixes.Add($"http://127.0.0.1:{lPort}/");
            lListener.Prefixes.Add($"http://localhost:{lPort}/");
            try
            {
               lListener.Start();
               fListener = lListener;
               Port = lPort;
               break;
            }
            catch (HttpListenerException) when (fRequestedPort == 0 && lTry < 10)
            {
               // another process took the free port in between: try another
               lListener.Close();
            }
         }
         new Thread(Listen) { IsBackground = true, Name = "rest listener" }.Start();
      }

      public void Dispose()
      {
         fStopped = true;
         fListener.Close();
      }

      private static int FreePort()
      {
         TcpListener lListener = new TcpListener(IPAddress.Loopback, 0);
         lListener.Start();
         int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
         lListener.Stop();
         return lPort;
      }

      private void Listen()
      {
         while (!fStopped)
         {
            HttpListenerContext lContext;
            try
            {
               lContext = fListener.GetContext();
            }
            catch (Exception) when (fStopped)
            {
               break;
            }
            ThreadPool.QueueUserWorkItem(Handle, lContext, false);
         }
      }

      #region calls

      private void Handle(HttpListenerContext aContext)
      {
         TAnswer lAnswer;
         try
         {
            lAnswer = Route(aContext.Request);
         }
         catch (TRestException e)
         {
            lAnswer = Error(e.Status, e.Message);
         }
         catch (Exception e) when (e is FormatException || e is OverflowException || e is JsonException || e is InvalidCastException || e is ArgumentException)
         {
            lAnswer = Error(400, e.Message);
         }
         catch (Exception e)
         {
            Console.Error.WriteLine($"rest: {aContext.Request.HttpMethod} {aContext.Request.RawUrl}: {e}");
            lAnswer = Error(500, e.Message);
         }
         try
         {
            byte[] lBody = lAnswer.Data ?? Encoding.UTF8.GetBytes(lAnswer.Body);
            aContext.Response.StatusCode = lAnswer.Status;
            aContext.Response.ContentType = lAnswer.Data != null ? lAnswer.ContentType : lAnswer.ContentType + "; charset=utf-8";
            aContext.Response.ContentLength64 = lBody.Length;
            aContext.Response.OutputStream.Write(lBody);
            aContext.Response.Close();
         }
         catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
         {
            // the caller left
         }
      }

      private static TAnswer Json(JToken aBody, int aStatus = 200)
      {
         return new TAnswer(aStatus, aBody.ToString(Formatting.None));
      }

      private static TAnswer OK()
      {
         return Json(new JObject());
      }

      private static TAnswer Error(int aStatus, string aMessage)
      {
         return Json(new JObject { ["error"] = aMessage }, aStatus);
      }

      private static TRestException NotFound(string aWhat)
      {
         return new TRestException(404, aWhat + " not found");
      }

      /// <summary>
      /// The call's path under ApiPath, in unescaped parts, then the call by its parts.
      /// </summary>
      private TAnswer Route(HttpListenerRequest aRequest)
      {
         string lPath = (aRequest.RawUrl ?? "").Split('?')[0];
         if (!lPath.StartsWith(ApiPath))
            throw NotFound("path " + lPath);
         string[] lParts = lPath.Substring(ApiPath.Length).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
         if (lParts.Length == 1 && lParts[0] == "login")
            return Login(aRequest);
         string? lToken = aRequest.Headers["USAPIToken"];
         if (lToken == null || !fTokens.TryGetValue(lToken, out string? lEmail))
            return Error(401, "not logged in: log in for a token and send it as USAPIToken");
         if (lParts.Length == 1 && lParts[0] == "logout")
         {
            fTokens.TryRemove(lToken, out _);
            return OK();
         }
         if (lParts.Length < 2 || lParts[0] != "data")
            throw NotFound("path " + lPath);
         string lOperation = lParts.Length > 3 ? lParts[3] : "";
         // only the sets and the state wait take a body
         if (lOperation != "set" && lOperation != "state")
            Expect(aRequest, "GET");
         switch (lParts[1])
         {
            case "help" when lParts.Length == 2:
               return new TAnswer(200, Help(), "text/plain");
            case "bins" when lParts.Length == 2:
               return Json(new JObject { ["bins"] = new JArray(Bins(DataDomain).ToArray()) });
            case "bins" when lParts.Length == 4 && lParts[2] == "*" && lOperation == "statistics":
               return Json(new JObject { ["statistics"] = Statistics("") });
            case "bins" when lParts.Length == 4 && lParts[2] == "*" && lOperation == "commit":
               // the store is in memory: there is nothing to write
               return OK();
            case "bin" when lParts.Length == 4 || (lParts.Length == 5 && (lOperation == "copy" || lOperation == "rename")):
               return Bin(lParts[2], lOperation, lParts.Length == 5 ? lParts[4] : "");
            case "schema" when lParts.Length == 4 && lOperation == "get":
               return Json(new JObject { ["schema"] = new JObject(Schema(lParts[2]).Values.Select((f) => new JProperty(f.name, f.type))) });
            case "schema" when lParts.Length == 4 && lOperation == "set":
               Expect(aRequest, "POST");
               return SchemaSet(lParts[2], RequestPart(aRequest, "data"));
            case "collection" when lParts.Length == 5:
               return Collection(aRequest, lParts[2], lOperation, lParts[4]);
            case "keyvalueset" when lParts.Length == 5:
               return KeyValueSet(aRequest, lParts[2], lOperation, lParts[4]);
            case "matrix" when lParts.Length == 5:
               return Matrix(aRequest, lParts[2], lOperation, lParts[4]);
            case "models" when lParts.Length == 3 && lParts[2] == "get":
               return Json(new JObject { ["models"] = new JObject { ["setups"] = Setups(), ["instances"] = Instances(null) } });
            case "models" when lParts.Length == 5 && lOperation == "start":
               return ModelsStart(lParts[2], lParts[4], aRequest.QueryString["version"], aRequest.QueryString["node"], aRequest.QueryString["suffix"], lEmail);
            case "models" when (lParts.Length == 4 || (lParts.Length == 5 && lParts[4] == "force")) && lOperation == "stop":
               return ModelsStop(Guid.Parse(lParts[2]), lParts.Length == 5);
            case "models" when lParts.Length == 4 && lParts[2] == "*" && lOperation == "state":
               Expect(aRequest, "POST");
               return ModelsState(RequestPart(aRequest, null));
            case "instances" when lParts.Length == 4 && lOperation == "log":
               return InstanceLog(Guid.Parse(lParts[2]));
         }
         throw NotFound("path " + lPath);
      }

      /// <summary>
      /// Any e-mail and password sign in: the answer is [token].
      /// </summary>
      private TAnswer Login(HttpListenerRequest aRequest)
      {
         string? lEmail = aRequest.Headers["USAPIEmail"];
         if (lEmail == null || aRequest.Headers["USAPIPassword"] == null)
            return Error(401, "login needs the headers USAPIEmail and USAPIPassword");
         string lToken = Guid.NewGuid().ToString("N");
         fTokens[lToken] = lEmail;
         return Json(new JArray(lToken));
      }

      private static string Help()
      {
         return "REST API of the stand-in world store, under /api/v1/ (GET unless said)\n" +
                "login (headers USAPIEmail, USAPIPassword) -> [token]; later calls send USAPIToken; logout\n" +
                "data/bins, data/bins/*/statistics, data/bins/*/commit\n" +
                "data/bin/{bin}/get|remove|unload|statistics, data/bin/{bin}/copy|rename/{newbin}\n" +
                "data/schema/{schema}/get, POST data/schema/{schema}/set {request:{data:{name:type}}}\n" +
                "data/collection/{bin}/get/{collection}[?format=json|ndjson|gpkg][&geometry=n][&id=id][&count=n]\n" +
                "POST data/collection/{bin}/set/{collection}[?timestamp=t] {request:{data:[rows]}}, PUT: tab-separated rows with a header line\n" +
                "data/collection/{bin}/remove|truncate|unload|fingerprint/{collection}\n" +
                "data/collection/{bin}/copy/{collection}?newbinname=bin[&newcollectionname=name]\n" +
                "data/keyvalueset/{bin}/get/{set}[?values=json], POST .../set/{set} {request:{data:{key:value}}}, .../remove|truncate|fingerprint/{set}\n" +
                "data/matrix/{bin}/get/{matrix}[?values=json], POST .../set/{matrix} {request:{data:{columns,rows,fields}}}, PUT: tab-separated matrix\n" +
                "data/matrix/{bin}/remove|truncate|unload|fingerprint/{matrix}\n" +
                "data/models/get, data/models/{bin}/start/{setup}[?version=v][&node=n][&suffix=s], data/models/{instance}/stop[/force]\n" +
                "POST data/models/*/state {request:{instances:[ids],targetstate:n,timeoutsec:s}}, data/instances/{instance}/log\n";
      }

      private static void Expect(HttpListenerRequest aRequest, params string[] aMethods)
      {
         if (!aMethods.Contains(aRequest.HttpMethod))
            throw new TRestException(405, $"{aRequest.HttpMethod} is not served here: use {string.Join(" or ", aMethods)}");
      }

      private static JToken ReadJSON(HttpListenerRequest aRequest)
      {
         using StreamReader lReader = new StreamReader(aRequest.InputStream, Encoding.UTF8);
         using JsonTextReader lJSON = new JsonTextReader(lReader) { DateParseHandling = DateParseHandling.None };
         return JToken.ReadFrom(lJSON);
      }

      /// <summary>
      /// The part aName (the whole when null) of the "request" object of a JSON body.
      /// </summary>
      private static JToken RequestPart(HttpListenerRequest aRequest, string? aName)
      {
         JToken? lPart = ReadJSON(aRequest)["request"];
         if (lPart != null && aName != null)
            lPart = lPart[aName];
         return lPart ?? throw new TRestException(400, "the body has no request" + (aName != null ? "." + aName : ""));
      }

      #endregion

      #region store

      private static string DomainEvent(string aDomain) => Prefix + "." + aDomain;

      private static string BinEvent(string aDomain, string aBin) => DomainEvent(aDomain) + ".bins." + aBin;

      private static string ItemEvent(string aDomain, string aBin, uint aKind, string aName)
      {
         string lBinEvent = BinEvent(aDomain, aBin);
         switch (aKind)
         {
            case IMB5ProtocolWorld.keyKeyValueSet: return IMB5ProtocolWorld.EventNameKeyValueSets(lBinEvent, aName);
            case IMB5ProtocolWorld.keyMatrix: return IMB5ProtocolWorld.EventNameMatrix(lBinEvent, aName);
            default: return IMB5ProtocolWorld.EventNameCollection(lBinEvent, aName);
         }
      }

      private List<byte[]> StoreRequest(string aEventName, byte[] aRequest)
      {
         return fHub.Store.HandleRequest(aEventName, aRequest) ?? new List<byte[]>();
      }

      /// <summary>
      /// The first value of field aKey in the answers, null when none has it.
      /// </summary>
      private static TByteBuffer? FindKey(List<byte[]> aAnswers, uint aKey)
      {
         foreach (byte[] lAnswer in aAnswers)
         {
            if (TWorldStore.FindKey(lAnswer, aKey, out TByteBuffer lValue))
               return lValue;
         }
         return null;
      }

      /// <summary>
      /// The string values of field aKey in the answers.
      /// </summary>
      private static List<string> Strings(List<byte[]> aAnswers, uint aKey)
      {
         List<string> lValues = new List<string>();
         foreach (byte[] lAnswer in aAnswers)
         {
            TByteBuffer lBuffer = new TByteBuffer(lAnswer);
            while (lBuffer.Remaining > 0)
            {
               uint lKey = lBuffer.BB_read_uint32();
               if (lKey == aKey)
                  lValues.Add(lBuffer.BB_read_string());
               else
                  lBuffer.BB_read_skip(lKey);
            }
         }
         return lValues;
      }

      private List<string> Bins(string aDomain)
      {
         List<string> lBins = Strings(StoreRequest(DomainEvent(aDomain), IMB5ProtocolWorld.Inquire()), IMB5ProtocolWorld.IMB5_BIN);
         lBins.Sort(StringComparer.OrdinalIgnoreCase);
         return lBins;
      }

      /// <summary>
      /// The names of the items of kind aKind in a bin.
      /// </summary>
      private List<string> Items(string aDomain, string aBin, uint aKind)
      {
         return Strings(StoreRequest(BinEvent(aDomain, aBin), IMB5ProtocolWorld.Inquire()), aKind);
      }

      private void CheckBin(string aBin)
      {
         if (!Bins(DataDomain).Contains(aBin, StringComparer.OrdinalIgnoreCase))
            throw NotFound("bin " + aBin);
      }

      private void CheckItem(string aBin, uint aKind, string aName)
      {
         if (!Items(DataDomain, aBin, aKind).Contains(aName, StringComparer.OrdinalIgnoreCase))
            throw NotFound($"{aName} in bin {aBin}");
      }

      /// <summary>
      /// Creates or loads an item (and its bin) as a native open does.
      /// </summary>
      private void OpenItem(string aDomain, string aBin, uint aKind, string aName)
      {
         StoreRequest(BinEvent(aDomain, aBin), TByteBuffer.BB_key_string(aKind, aName));
      }

      /// <summary>
      /// The statistics of the data bins named aFilter ("" for all) as TWDData decodes the
      /// store's report: store id, then bins with their collections, key/value sets and matrices.
      /// </summary>
      private JObject Statistics(string aFilter)
      {
         JObject lStatistics = new JObject();
         TByteBuffers lReport = new TByteBuffers();
         foreach (byte[] lAnswer in StoreRequest(DomainEvent(DataDomain), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyReport, aFilter)))
            lReport.Add(lAnswer);
         TWDData.DecodeStatistics(lReport, lStatistics, null, new TStreamCache());
         return lStatistics;
      }

      /// <summary>
      /// The fields of the schema of an item (or of the schema named), by name.
      /// </summary>
      private Dictionary<string, TWDSchemaEntry> Schema(string aItemName)
      {
         Dictionary<string, TWDSchemaEntry> lSchema = new Dictionary<string, TWDSchemaEntry>();
         foreach (byte[] lAnswer in StoreRequest(SchemaEvent(aItemName), IMB5ProtocolWorld.Inquire()))
            IMB5ProtocolWorld.SchemaHandleUpdate(new TByteBuffer(lAnswer), lSchema);
         return lSchema;
      }

      private static string SchemaEvent(string aItemName)
      {
         return Prefix + "." + IMB5ProtocolWorld.EventNameSchema(IMB5ProtocolWorld.SchemaDomain, aItemName);
      }

      /// <summary>
      /// The schema field of an item named aName, made with aType when new.
      /// </summary>
      private TWDSchemaEntry SchemaField(string aItemName, string aName, string aType)
      {
         Dictionary<string, TWDSchemaEntry> lField = new Dictionary<string, TWDSchemaEntry>();
         foreach (byte[] lAnswer in StoreRequest(SchemaEvent(aItemName), TByteBuffer.BB_join(
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Name, aName),
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Type, aType),
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Options, ""),
            TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keySchemaWireType, IMB5ProtocolWorld.WorldTypeToWireType(aType)))))
            IMB5ProtocolWorld.SchemaHandleUpdate(new TByteBuffer(lAnswer), lField);
         return lField.TryGetValue(aName, out TWDSchemaEntry? lEntry) ? lEntry : throw new TRestException(500, $"no schema field {aName} for {aItemName}");
      }

      /// <summary>
      /// The schema fields of an item by name, made when new with the type that aNewType gives for
      /// the name and its first value.
      /// </summary>
      private Func<string, JToken, TWDSchemaEntry> Fields(string aItemName, Func<string, JToken, string> aNewType)
      {
         Dictionary<string, TWDSchemaEntry> lSchema = Schema(aItemName);
         return (aName, aValue) =>
         {
            if (!lSchema.TryGetValue(aName, out TWDSchemaEntry? lField))
            {
               lField = SchemaField(aItemName, aName, aNewType(aName, aValue));
               lSchema[aName] = lField;
            }
            return lField;
         };
      }

      /// <summary>
      /// A collection's objects as rows, by id.
      /// </summary>
      private Dictionary<Guid, JObject> Objects(string aDomain, string aBin, string aCollection, GeometryFormat aGeometryFormat = GeometryFormat.Invariant)
      {
         Dictionary<uint, TWDSchemaEntry> lFields = new Dictionary<uint, TWDSchemaEntry>();
         foreach (TWDSchemaEntry lField in Schema(aCollection).Values)
            lFields[lField.key] = lField;
         return TRestRows.Objects(StoreRequest(ItemEvent(aDomain, aBin, IMB5ProtocolWorld.keyCollection, aCollection), IMB5ProtocolWorld.Inquire()), lFields, aGeometryFormat);
      }

      /// <summary>
      /// Sets rows in a collection, made when new, and tells its subscribers.
      /// </summary>
      private void SetObjects(string aDomain, string aBin, string aCollection, List<JObject> aRows, double aTimeStamp, Func<string, JToken, string> aNewType)
      {
         byte[] lPayload = TRestRows.RowsToPayload(aRows, aTimeStamp, Fields(aCollection, aNewType));
         OpenItem(aDomain, aBin, IMB5ProtocolWorld.keyCollection, aCollection);
         if (lPayload.Length > 0)
            fHub.Publish(ItemEvent(aDomain, aBin, IMB5ProtocolWorld.keyCollection, aCollection), lPayload);
      }

      #endregion

      #region bins and schemas

      private TAnswer Bin(string aBin, string aOperation, string aTarget)
      {
         if (aOperation == "get")
         {
            return Json(new JObject
            {
               ["bin"] = new JObject
               {
                  ["collections"] = new JArray(Items(DataDomain, aBin, IMB5ProtocolWorld.keyCollection).ToArray()),
                  ["keyvaluesets"] = new JArray(Items(DataDomain, aBin, IMB5ProtocolWorld.keyKeyValueSet).ToArray()),
                  ["matrices"] = new JArray(Items(DataDomain, aBin, IMB5ProtocolWorld.keyMatrix).ToArray())
               }
            });
         }
         CheckBin(aBin);
         switch (aOperation)
         {
            case "statistics":
               return Json(new JObject { ["statistics"] = Statistics(aBin) });
            case "copy":
               StoreRequest(BinEvent(DataDomain, aBin), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyCopyBin, aTarget));
               return OK();
            case "rename":
               StoreRequest(DomainEvent(DataDomain), TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyRenameBinOld, aBin),
                                                                         TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyRenameBinNew, aTarget)));
               return OK();
            case "remove":
               StoreRequest(DomainEvent(DataDomain), TByteBuffer.BB_key_string(IMB5ProtocolWorld.IMB5_REMOVEBIN, aBin));
               return OK();
            case "unload":
               StoreRequest(DomainEvent(DataDomain), TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.DeleteBin, aBin));
               return OK();
         }
         throw NotFound("bin operation " + aOperation);
      }

      /// <summary>
      /// Adds the fields {name: type} that the schema lacks ("id" is the object id, no field).
      /// </summary>
      private TAnswer SchemaSet(string aSchema, JToken aFields)
      {
         Dictionary<string, TWDSchemaEntry> lSchema = Schema(aSchema);
         foreach (JProperty lField in ((JObject)aFields).Properties())
         {
            if (lField.Name != TRestRows.ID && !lSchema.ContainsKey(lField.Name))
               SchemaField(aSchema, lField.Name, (string)lField.Value!);
         }
         return OK();
      }

      #endregion

      #region items

      /// <summary>
      /// The calls that all kinds share: remove, truncate, unload and fingerprint; null for others.
      /// </summary>
      private TAnswer? ItemCall(string aKindName, string aBin, string aOperation, string aName)
      {
         (uint lKind, uint lRemove, uint lUnload) = fKinds[aKindName];
         if (aOperation != "remove" && aOperation != "truncate" && aOperation != "fingerprint" && (aOperation != "unload" || lUnload == 0))
            return null;
         CheckItem(aBin, lKind, aName);
         switch (aOperation)
         {
            case "remove":
               StoreRequest(BinEvent(DataDomain, aBin), TByteBuffer.BB_key_string(lRemove, aName));
               break;
            case "truncate":
               // the truncate key of collections, key/value sets and matrices is one
               fHub.Publish(ItemEvent(DataDomain, aBin, lKind, aName), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyTruncate, ""));
               break;
            case "unload":
               StoreRequest(BinEvent(DataDomain, aBin), TByteBuffer.BB_key_string(lUnload, aName));
               break;
            case "fingerprint":
               TByteBuffer? lValue = FindKey(StoreRequest(ItemEvent(DataDomain, aBin, lKind, aName), TByteBuffer.BB_key_uint64(IMB5ProtocolWorld.keyFingerprint, 0)), IMB5ProtocolWorld.keyFingerprint);
               return Json(new JObject { [aKindName] = new JObject { ["fingerprint"] = (lValue?.BB_read_uint64() ?? 0).ToString("X16") } });
         }
         return OK();
      }

      private static double TimeStamp(HttpListenerRequest aRequest)
      {
         string? lTimeStamp = aRequest.QueryString["timestamp"];
         return lTimeStamp != null ? double.Parse(lTimeStamp, CultureInfo.InvariantCulture) : double.NaN;
      }

      /// <summary>
      /// get: the objects as a JSON array of rows, or one row a line (ndjson); set: POST JSON rows,
      /// PUT tab-separated rows after a header line of names; copy to newbinname (and
      /// newcollectionname).
      /// </summary>
      private TAnswer Collection(HttpListenerRequest aRequest, string aBin, string aOperation, string aName)
      {
         TAnswer? lAnswer = ItemCall("collection", aBin, aOperation, aName);
         if (lAnswer != null)
            return lAnswer;
         switch (aOperation)
         {
            case "get":
               string lFormat = aRequest.QueryString["format"] ?? "json";
               if (lFormat != "json" && lFormat != "ndjson" && lFormat != "gpkg")
                  throw new TRestException(400, $"format {lFormat} is not served by the stand-in store: use json, ndjson or gpkg");
               if (aRequest.QueryString["filter"] != null)
                  throw new TRestException(400, "filter is not served by the stand-in store");
               string? lGeometry = aRequest.QueryString["geometry"];
               IEnumerable<JObject> lRows = Objects(DataDomain, aBin, aName, lGeometry != null ? (GeometryFormat)int.Parse(lGeometry) : GeometryFormat.JSONArray).Values;
               string? lID = aRequest.QueryString["id"];
               if (lID != null)
                  lRows = lRows.Where((r) => Guid.Parse((string)r[TRestRows.ID]!) == Guid.Parse(lID));
               int lTotalCount = lRows.Count();
               string? lCount = aRequest.QueryString["count"];
               if (lCount != null)
                  lRows = lRows.Take(int.Parse(lCount));
               if (lFormat == "gpkg")
                  return new TAnswer(200, "", "application/geopackage+sqlite3", TRestGeoPackage.Write(aBin, aName, Schema(aName), lRows.ToList(), lTotalCount));
               if (lFormat == "ndjson")
                  return new TAnswer(200, string.Concat(lRows.Select((r) => r.ToString(Formatting.None) + "\n")), "application/x-ndjson");
               return Json(new JArray(lRows));
            case "set":
               Expect(aRequest, "POST", "PUT");
               if (aRequest.HttpMethod == "POST")
               {
                  JArray lData = RequestPart(aRequest, "data") as JArray ?? throw new TRestException(400, "request.data is no array of rows");
                  SetObjects(DataDomain, aBin, aName, lData.Select((r) => r as JObject ?? throw new TRestException(400, "a row is no object")).ToList(),
                             TimeStamp(aRequest), (n, v) => TRestRows.TypeOfJSON(v));
               }
               else
               {
                  using StreamReader lReader = new StreamReader(aRequest.InputStream, Encoding.UTF8);
                  List<JObject> lTextRows = TRestRows.RowsFromTSV(lReader);
                  SetObjects(DataDomain, aBin, aName, lTextRows, TimeStamp(aRequest), (n, v) => TRestRows.TypeOfTexts(lTextRows.Select((r) => (string?)r[n])));
               }
               return OK();
            case "copy":
               CheckItem(aBin, IMB5ProtocolWorld.keyCollection, aName);
               string lTargetBin = aRequest.QueryString["newbinname"] ?? throw new TRestException(400, "copy needs newbinname");
               string lTargetName = aRequest.QueryString["newcollectionname"] is string lNewName && lNewName.Length > 0 ? lNewName : aName;
               StoreRequest(ItemEvent(DataDomain, aBin, IMB5ProtocolWorld.keyCollection, aName), TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, lTargetBin + "/" + lTargetName));
               return OK();
         }
         throw NotFound("collection operation " + aOperation);
      }

      /// <summary>
      /// get: {key: value}, with values=json the values that are JSON objects or arrays as JSON;
      /// set: POST {key: value} (JSON values kept as their text, null removes the key).
      /// </summary>
      private TAnswer KeyValueSet(HttpListenerRequest aRequest, string aBin, string aOperation, string aName)
      {
         TAnswer? lAnswer = ItemCall("keyvalueset", aBin, aOperation, aName);
         if (lAnswer != null)
            return lAnswer;
         string lEvent = ItemEvent(DataDomain, aBin, IMB5ProtocolWorld.keyKeyValueSet, aName);
         switch (aOperation)
         {
            case "get":
               bool lAsJSON = aRequest.QueryString["values"] == "json";
               JObject lValues = new JObject();
               foreach (byte[] lAnswerPayload in StoreRequest(lEvent, IMB5ProtocolWorld.Inquire()))
               {
                  TByteBuffer lBuffer = new TByteBuffer(lAnswerPayload);
                  string lKey = "";
                  while (lBuffer.Remaining > 0)
                  {
                     uint lFieldKey = lBuffer.BB_read_uint32();
                     if (lFieldKey == IMB5ProtocolWorld.keyKey)
                        lKey = lBuffer.BB_read_string();
                     else if (lFieldKey == IMB5ProtocolWorld.keyValue)
                        lValues[lKey] = KeyValue(lBuffer.BB_read_string(), lAsJSON);
                     else
                        lBuffer.BB_read_skip(lFieldKey);
                  }
               }
               return Json(lValues);
            case "set":
               Expect(aRequest, "POST");
               TByteBuffers lPayload = new TByteBuffers();
               foreach (JProperty lPair in (RequestPart(aRequest, "data") as JObject ?? throw new TRestException(400, "request.data is no object")).Properties())
               {
                  if (lPair.Value.Type == JTokenType.Null)
                     lPayload.Add(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKeyRemoved, lPair.Name));
                  else
                     lPayload.Add(TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, lPair.Name),
                                                      TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, lPair.Value.Type == JTokenType.String ? (string)lPair.Value! : lPair.Value.ToString(Formatting.None))));
               }
               OpenItem(DataDomain, aBin, IMB5ProtocolWorld.keyKeyValueSet, aName);
               if (lPayload.TotalRemaining > 0)
                  fHub.Publish(lEvent, lPayload.Join());
               return OK();
         }
         throw NotFound("key/value set operation " + aOperation);
      }

      /// <summary>
      /// A stored value as JSON: as text, or with aAsJSON a value that starts as a JSON object or
      /// array and parses as one, as that JSON (as CopyKeyValueSetREST sends values).
      /// </summary>
      private static JToken KeyValue(string aValue, bool aAsJSON)
      {
         if (aAsJSON && (aValue.StartsWith('{') || aValue.StartsWith('[')))
         {
            try
            {
               return JToken.Parse(aValue);
            }
            catch (JsonException)
            {
            }
         }
         return aValue;
      }

      /// <summary>
      /// get: {"matrix": {columns, rows, fields: {name: values}}}, the values of a field row by row,
      /// with values=json as arrays of rows (NaN as null), else as base64 of the raw cells (single
      /// or double as the field's type); set: POST the same object, PUT the tab-separated matrix
      /// that ODMatrix4.MatrixToCSVStream writes.
      /// </summary>
      private TAnswer Matrix(HttpListenerRequest aRequest, string aBin, string aOperation, string aName)
      {
         TAnswer? lAnswer = ItemCall("matrix", aBin, aOperation, aName);
         if (lAnswer != null)
            return lAnswer;
         string lEvent = ItemEvent(DataDomain, aBin, IMB5ProtocolWorld.keyMatrix, aName);
         switch (aOperation)
         {
            case "get":
               bool lAsJSON = aRequest.QueryString["values"] == "json";
               List<byte[]> lIndex = StoreRequest(lEvent, IMB5ProtocolWorld.Inquire());
               int[] lColumns = FindKey(lIndex, IMB5ProtocolWorld.keyMatrixIndexX)?.BB_read_vector_data<int>() ?? Array.Empty<int>();
               int[] lRows = FindKey(lIndex, IMB5ProtocolWorld.keyMatrixIndexY)?.BB_read_vector_data<int>() ?? Array.Empty<int>();
               uint[] lKeys = FindKey(lIndex, IMB5ProtocolWorld.keyMatrixFields)?.BB_read_vector_data<uint>() ?? Array.Empty<uint>();
               Dictionary<uint, string> lNames = Schema(aName).Values.ToDictionary((f) => f.key, (f) => f.name);
               JObject lFields = new JObject();
               foreach (uint lKey in lKeys)
               {
                  byte[] lData = FindKey(StoreRequest(lEvent, TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, lKey)), IMB5ProtocolWorld.keyFieldData)?.BB_read_bytes() ?? Array.Empty<byte>();
                  lFields[lNames.TryGetValue(lKey, out string? lName) ? lName : lKey.ToString()] = lAsJSON ? CellsToJSON(lData, lKey, lColumns.Length) : Convert.ToBase64String(lData);
               }
               return Json(new JObject { ["matrix"] = new JObject { ["columns"] = new JArray(lColumns), ["rows"] = new JArray(lRows), ["fields"] = lFields } });
            case "set":
               Expect(aRequest, "POST", "PUT");
               int[] lSetColumns;
               int[] lSetRows;
               Dictionary<string, double[]> lValues;
               if (aRequest.HttpMethod == "POST")
                  MatrixFromJSON(RequestPart(aRequest, "data"), out lSetColumns, out lSetRows, out lValues);
               else
               {
                  using StreamReader lReader = new StreamReader(aRequest.InputStream, Encoding.UTF8);
                  MatrixFromTSV(lReader, out lSetColumns, out lSetRows, out lValues);
               }
               Func<string, JToken, TWDSchemaEntry> lField = Fields(aName, (n, v) => "double");
               TByteBuffers lPayload = new TByteBuffers(TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexX, lSetColumns));
               lPayload.Add(TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexY, lSetRows));
               List<uint> lSetKeys = lValues.Keys.Select((n) => lField(n, JValue.CreateNull()).key).ToList();
               lPayload.Add(TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixFields, lSetKeys.ToArray()));
               foreach ((uint lKey, double[] lCells) in lSetKeys.Zip(lValues.Values))
               {
                  byte[] lData = TByteBuffer.KeyToWireType(lKey) == TByteBuffer.wt32Bit ? lCells.SelectMany((c) => BitConverter.GetBytes((float)c)).ToArray() : lCells.SelectMany(BitConverter.GetBytes).ToArray();
                  lPayload.Add(TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, lKey));
                  lPayload.Add(TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldStart, 0));
                  lPayload.Add(TByteBuffer.BB_key_bytes(IMB5ProtocolWorld.keyFieldData, lData));
               }
               OpenItem(DataDomain, aBin, IMB5ProtocolWorld.keyMatrix, aName);
               fHub.Publish(lEvent, lPayload.Join());
               return OK();
         }
         throw NotFound("matrix operation " + aOperation);
      }

      private static JArray CellsToJSON(byte[] aData, uint aKey, int aColumns)
      {
         double[] lCells = TByteBuffer.KeyToWireType(aKey) == TByteBuffer.wt32Bit
            ? Enumerable.Range(0, aData.Length / 4).Select((i) => (double)BitConverter.ToSingle(aData, i * 4)).ToArray()
            : Enumerable.Range(0, aData.Length / 8).Select((i) => BitConverter.ToDouble(aData, i * 8)).ToArray();
         JArray lRows = new JArray();
         for (int lStart = 0; aColumns > 0 && lStart < lCells.Length; lStart += aColumns)
            lRows.Add(new JArray(lCells.Skip(lStart).Take(aColumns).Select((c) => double.IsFinite(c) ? new JValue(c) : JValue.CreateNull())));
         return lRows;
      }

      private static void MatrixFromJSON(JToken aData, out int[] aColumns, out int[] aRows, out Dictionary<string, double[]> aValues)
      {
         aColumns = aData["columns"]?.ToObject<int[]>() ?? throw new TRestException(400, "the matrix has no columns");
         aRows = aData["rows"]?.ToObject<int[]>() ?? throw new TRestException(400, "the matrix has no rows");
         aValues = new Dictionary<string, double[]>();
         foreach (JProperty lField in (aData["fields"] as JObject ?? new JObject()).Properties())
         {
            double[] lCells;
            if (lField.Value.Type == JTokenType.String)
            {
               byte[] lData = Convert.FromBase64String((string)lField.Value!);
               lCells = lData.Length == aColumns.Length * aRows.Length * 4
                  ? Enumerable.Range(0, lData.Length / 4).Select((i) => (double)BitConverter.ToSingle(lData, i * 4)).ToArray()
                  : Enumerable.Range(0, lData.Length / 8).Select((i) => BitConverter.ToDouble(lData, i * 8)).ToArray();
            }
            else
               lCells = lField.Value.SelectMany((r) => r).Select((c) => c.Type == JTokenType.Null ? double.NaN : (double)c).ToArray();
            if (lCells.Length != aColumns.Length * aRows.Length)
               throw new TRestException(400, $"field {lField.Name} has {lCells.Length} cells, not {aColumns.Length * aRows.Length}");
            aValues[lField.Name] = lCells;
         }
      }

      /// <summary>
      /// Reads "\tcolumn ids", then per field its name alone on a line and its rows as "row
      /// id\tvalues"; cells not given are NaN.
      /// </summary>
      private static void MatrixFromTSV(TextReader aReader, out int[] aColumns, out int[] aRows, out Dictionary<string, double[]> aValues)
      {
         List<int>? lColumns = null;
         List<int> lRows = new List<int>();
         Dictionary<string, Dictionary<int, double[]>> lFields = new Dictionary<string, Dictionary<int, double[]>>();
         Dictionary<int, double[]>? lField = null;
         foreach (List<string?> lLine in TRestRows.ReadTSV(aReader))
         {
            if (lColumns == null)
               lColumns = lLine.Where((c) => c != null).Select((c) => int.Parse(c!, CultureInfo.InvariantCulture)).ToList();
            else if (lLine.Count == 1)
            {
               lField = new Dictionary<int, double[]>();
               lFields[lLine[0]!] = lField;
            }
            else if (lField != null)
            {
               int lRow = int.Parse(lLine[0]!, CultureInfo.InvariantCulture);
               if (!lRows.Contains(lRow))
                  lRows.Add(lRow);
               lField[lRow] = lLine.Skip(1).Take(lColumns.Count).Select((c) => c != null ? double.Parse(c, CultureInfo.InvariantCulture) : double.NaN).ToArray();
            }
         }
         aColumns = (lColumns ?? new List<int>()).ToArray();
         aRows = lRows.ToArray();
         aValues = new Dictionary<string, double[]>();
         foreach (KeyValuePair<string, Dictionary<int, double[]>> lPair in lFields)
         {
            double[] lCells = Enumerable.Repeat(double.NaN, aColumns.Length * aRows.Length).ToArray();
            for (int i = 0; i < aRows.Length; i++)
            {
               if (lPair.Value.TryGetValue(aRows[i], out double[]? lRowCells))
                  lRowCells.CopyTo(lCells, i * aColumns.Length);
            }
            aValues[lPair.Key] = lCells;
         }
      }

      #endregion

      #region models

      private static string Text(JObject aRecord, string aName, string aDefault = "")
      {
         return aRecord[aName] is JValue { Value: not null } lValue ? Convert.ToString(lValue.Value, CultureInfo.InvariantCulture)! : aDefault;
      }

      private static double Number(JObject aRecord, string aName, double aDefault)
      {
         return double.TryParse(Text(aRecord, aName, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double lValue) ? lValue : aDefault;
      }

      private static Guid ID(JObject aRecord, string aName)
      {
         return Guid.TryParse(Text(aRecord, aName), out Guid lID) ? lID : Guid.Empty;
      }

      private Dictionary<Guid, JObject> MCObjects(string aCollection)
      {
         return Objects(MCDomain, MCBin, aCollection);
      }

      /// <summary>
      /// {setup id: {name, version, flags, tags, config, parametersName, node {id, name, tags}}}
      /// </summary>
      private JObject Setups()
      {
         Dictionary<Guid, JObject> lNodes = MCObjects("MCNodes");
         JObject lSetups = new JObject();
         foreach (KeyValuePair<Guid, JObject> lSetup in MCObjects("MCSetups"))
         {
            Guid lNodeID = ID(lSetup.Value, "NodeID");
            lNodes.TryGetValue(lNodeID, out JObject? lNode);
            JObject lJSON = new JObject
            {
               ["name"] = Text(lSetup.Value, "Name"),
               ["version"] = Text(lSetup.Value, "Version"),
               ["flags"] = (int)Number(lSetup.Value, "Flags", 0),
               ["tags"] = Text(lSetup.Value, "Tags"),
               ["config"] = Text(lSetup.Value, "Config"),
               ["node"] = new JObject { ["id"] = lNodeID.ToString(), ["name"] = lNode != null ? Text(lNode, "Name") : "", ["tags"] = lNode != null ? Text(lNode, "Tags") : "" }
            };
            if (lSetup.Value.ContainsKey("ParametersName"))
               lJSON["parametersName"] = Text(lSetup.Value, "ParametersName");
            lSetups[lSetup.Key.ToString()] = lJSON;
         }
         return lSetups;
      }

      /// <summary>
      /// {instance id: {bin, state, desiredState, suffix, created, createdBy, stopAt, maxIdleTime,
      /// stateGroup, stateRequested, connected, setup {id, name, version, tags}, node {id, name}}}
      /// of all instances, or of those in aIDs; stopAt and maxIdleTime only when set.
      /// </summary>
      private JObject Instances(IEnumerable<Guid>? aIDs)
      {
         Dictionary<Guid, JObject> lNodes = MCObjects("MCNodes");
         Dictionary<Guid, JObject> lSetups = MCObjects("MCSetups");
         JObject lInstances = new JObject();
         foreach (KeyValuePair<Guid, JObject> lInstance in MCObjects("MCInstances"))
         {
            if (aIDs != null && !aIDs.Contains(lInstance.Key))
               continue;
            JObject lRecord = lInstance.Value;
            Guid lSetupID = ID(lRecord, "SetupID");
            Guid lNodeID = ID(lRecord, "NodeID");
            lSetups.TryGetValue(lSetupID, out JObject? lSetup);
            lNodes.TryGetValue(lNodeID, out JObject? lNode);
            JObject lJSON = new JObject
            {
               ["bin"] = Text(lRecord, "Bin"),
               ["state"] = (int)Number(lRecord, "State", MCInstance.msInitializing),
               ["desiredState"] = (int)Number(lRecord, "DesiredState", 0),
               ["suffix"] = Text(lRecord, "Suffix"),
               ["created"] = double.IsFinite(Number(lRecord, "Created", 0)) ? Number(lRecord, "Created", 0) : 0,
               ["createdBy"] = Text(lRecord, "CreatedBy"),
               ["stateGroup"] = (int)Number(lRecord, MCInstance.PARAMETER_STATEMGR_STATE_GROUP, -1),
               ["stateRequested"] = (int)Number(lRecord, "StateRequested", 0),
               ["connected"] = fHub.FindClient(lInstance.Key) != null,
               ["setup"] = new JObject
               {
                  ["id"] = lSetupID.ToString(),
                  ["name"] = lSetup != null ? Text(lSetup, "Name") : "",
                  ["version"] = lSetup != null ? Text(lSetup, "Version") : "",
                  ["tags"] = lSetup != null ? Text(lSetup, "Tags") : ""
               },
               ["node"] = new JObject { ["id"] = lNodeID.ToString(), ["name"] = lNode != null ? Text(lNode, "Name") : "" }
            };
            foreach ((string lName, string lField) in new[] { ("stopAt", "StopAt"), ("maxIdleTime", "MaxIdleTime") })
            {
               if (double.IsFinite(Number(lRecord, lField, double.NaN)))
                  lJSON[lName] = Number(lRecord, lField, double.NaN);
            }
            lInstances[lInstance.Key.ToString()] = lJSON;
         }
         return lInstances;
      }

      /// <summary>
      /// Writes fields of an instance record, with their MCInstance types.
      /// </summary>
      private void SetInstance(Guid aID, JObject aFields)
      {
         aFields[TRestRows.ID] = aID.ToString();
         SetObjects(MCDomain, MCBin, "MCInstances", new List<JObject> { aFields }, double.NaN,
                    (n, v) => fInstanceFieldTypes.TryGetValue(n, out string? lType) ? lType : TRestRows.TypeOfJSON(v));
      }

      /// <summary>
      /// As MCControl.StartInstance: the last setup of that name (version a prefix, on the node of
      /// that name when given); an instance of it on the bin with the same suffix is used again,
      /// else a new instance record is added with state and desired state -1 (initializing), the
      /// setup's node, and the caller as creator.
      /// </summary>
      private TAnswer ModelsStart(string aBin, string aSetup, string? aVersion, string? aNode, string? aSuffix, string aEmail)
      {
         lock (fModelsLock)
         {
            Guid lNodeID = Guid.Empty;
            if (!string.IsNullOrEmpty(aNode))
            {
               foreach (KeyValuePair<Guid, JObject> lNode in MCObjects("MCNodes"))
               {
                  if (Text(lNode.Value, "Name").Equals(aNode, StringComparison.OrdinalIgnoreCase))
                     lNodeID = lNode.Key;
               }
               if (lNodeID == Guid.Empty)
                  throw NotFound("node " + aNode);
            }
            Guid lSetupID = Guid.Empty;
            JObject? lSetup = null;
            foreach (KeyValuePair<Guid, JObject> lPair in MCObjects("MCSetups"))
            {
               if ((lNodeID == Guid.Empty || ID(lPair.Value, "NodeID") == lNodeID) && Text(lPair.Value, "Name").Equals(aSetup, StringComparison.OrdinalIgnoreCase) &&
                   (string.IsNullOrEmpty(aVersion) || Text(lPair.Value, "Version").StartsWith(aVersion, StringComparison.OrdinalIgnoreCase)))
               {
                  lSetupID = lPair.Key;
                  lSetup = lPair.Value;
               }
            }
            if (lSetup == null)
               throw NotFound("setup " + aSetup);
            string lSuffix = aSuffix ?? "";
            Guid lInstanceID = MCObjects("MCInstances").FirstOrDefault((i) => ID(i.Value, "SetupID") == lSetupID && Text(i.Value, "Bin").Equals(aBin, StringComparison.OrdinalIgnoreCase) &&
                                                                             Text(i.Value, "Suffix") == lSuffix).Key;
            if (lInstanceID == Guid.Empty)
            {
               lInstanceID = Guid.NewGuid();
               SetInstance(lInstanceID, new JObject
               {
                  ["NodeID"] = ID(lSetup, "NodeID").ToString(), ["SetupID"] = lSetupID.ToString(), ["State"] = MCInstance.msInitializing, ["Bin"] = aBin,
                  ["DesiredState"] = MCInstance.msInitializing, ["Created"] = DateTime.UtcNow.ToOADate(), ["CreatedBy"] = aEmail, ["StopAt"] = 0.0,
                  ["MaxIdleTime"] = 0.0, [MCInstance.PARAMETER_STATEMGR_STATE_GROUP] = -1, ["StateRequested"] = 0, ["StateGroupState"] = -1,
                  ["AllowSchemaUpdates"] = false, ["ToolParameters"] = "", ["Suffix"] = lSuffix, ["CudaDevices"] = ""
               });
            }
            return Json(new JObject { ["models"] = new JObject { ["instances"] = Instances(new[] { lInstanceID }) } });
         }
      }

      /// <summary>
      /// As MCControl.StopInstance: the desired state becomes -2 (stopping), or -3 (terminated)
      /// when it already was -2 or less or the state is -3; force writes it also for an instance
      /// that has no record.
      /// </summary>
      private TAnswer ModelsStop(Guid aID, bool aForce)
      {
         lock (fModelsLock)
         {
            if (!MCObjects("MCInstances").TryGetValue(aID, out JObject? lRecord))
            {
               if (!aForce)
                  throw NotFound("instance " + aID);
               lRecord = new JObject();
            }
            int lDesiredState = (int)Number(lRecord, "DesiredState", 0);
            int lState = (int)Number(lRecord, "State", MCInstance.msInitializing);
            SetInstance(aID, new JObject { ["DesiredState"] = lDesiredState > MCInstance.msStopping && lState != MCInstance.msTerminated ? MCInstance.msStopping : MCInstance.msTerminated });
            return Json(new JObject { ["models"] = new JObject { ["instances"] = Instances(new[] { aID }) } });
         }
      }

      /// <summary>
      /// Waits until all instances are in targetstate, at most timeoutsec: {"models": {"instances":
      /// {id: state}}}, with "timeout" (the seconds waited) when they were not.
      /// </summary>
      private TAnswer ModelsState(JToken aRequest)
      {
         List<Guid> lIDs = (aRequest["instances"] as JArray ?? throw new TRestException(400, "request.instances is no array")).Select((i) => Guid.Parse((string)i!)).ToList();
         int lTargetState = (int?)aRequest["targetstate"] ?? 0;
         int lTimeOut = (int?)aRequest["timeoutsec"] ?? 60;
         DateTime lEnd = DateTime.UtcNow.AddSeconds(lTimeOut);
         while (true)
         {
            Dictionary<Guid, JObject> lInstances = MCObjects("MCInstances");
            JObject lStates = new JObject();
            bool lReached = true;
            foreach (Guid lID in lIDs)
            {
               int? lState = lInstances.TryGetValue(lID, out JObject? lRecord) ? (int)Number(lRecord, "State", MCInstance.msInitializing) : null;
               lStates[lID.ToString()] = lState;
               lReached &= lState == lTargetState;
            }
            JObject lAnswer = new JObject { ["models"] = new JObject { ["instances"] = lStates } };
            if (lReached)
               return Json(lAnswer);
            if (DateTime.UtcNow >= lEnd || fStopped)
            {
               lAnswer["timeout"] = lTimeOut;
               return Json(lAnswer);
            }
            Thread.Sleep(STATE_POLL_MS);
         }
      }

      /// <summary>
      /// {"instances": log text}: what the instance's model answers on its private event, as
      /// mccontrol asks it natively.
      /// </summary>
      private TAnswer InstanceLog(Guid aID)
      {
         string lPrefix = fHub.FindClient(aID)?.Prefix ?? Prefix;
         string lEvent = (lPrefix.Length > 0 ? lPrefix + "." : "") + "Clients." + aID.ToString("N").ToUpper() + ".Private";
         List<byte[]>? lAnswers = fHub.Request(lEvent, TByteBuffer.BB_key_string(TEventEntry.keyStringRequest, ""), LOG_TIMEOUT_MS);
         if (lAnswers == null)
            throw NotFound("log of instance " + aID);
         return Json(new JObject { ["instances"] = string.Join("\n", Strings(lAnswers, TEventEntry.keyStringResponse)) });
      }

      #endregion
   }
}
