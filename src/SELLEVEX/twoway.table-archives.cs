/*
 * Holds one ARCHIVES record as public fields and links each field to a named field of a
 * TWDCollection. Register gets the collection from a bin and calls RegisterFields. RegisterFields
 * registers every field by name with its wire type and a setter lambda that writes the incoming
 * value into the record object. The uint keys returned by the collection are stored in static
 * fields. These keys stay 0 until RegisterFields runs and are shared by every collection of this
 * type, so registering a second collection overwrites them. The setters ignore the id, key and
 * timestamp arguments.
 */
using System;

namespace SELLEVEX {
public class TWDARCHIVES {

  /// <summary>
  /// Fields keep these defaults, or null for strings, until a registered setter writes a received
  /// value.
  /// </summary>
  public bool SCHEMA = false;
  public int STATE = 0;
  public string NAME;
  public double CREATED = 0.0;
  public Guid OWNER = Guid.Empty;
  public string REQUEST_MACHINE;
  public string REQUEST_USER;
  public long SIZE = 0;
  public string BINS;
  public string ERROR;

  /// <summary>
  /// Keys returned by RegisterFields, to be used when writing a field back to the collection.
  /// </summary>
  public static uint KeySCHEMA = 0;
  public static uint KeySTATE = 0;
  public static uint KeyNAME = 0;
  public static uint KeyCREATED = 0;
  public static uint KeyOWNER = 0;
  public static uint KeyREQUEST_MACHINE = 0;
  public static uint KeyREQUEST_USER = 0;
  public static uint KeySIZE = 0;
  public static uint KeyBINS = 0;
  public static uint KeyERROR = 0;

  public const string CollectionName = "ARCHIVES";

  /// <summary>
  /// aCollectionName defaults to CollectionName; a different name is needed to bind the same record
  /// type to another collection.
  /// </summary>
  public static TWDCollection<TWDARCHIVES> Register(TWDBin aBin, string aCollectionName = CollectionName) {
    var lCollection = aBin.GetCollection<TWDARCHIVES>(aCollectionName);
    RegisterFields(lCollection);
    return lCollection;
  }
  /// <summary>
  /// Public on its own so that the fields can also be registered on a collection obtained without
  /// Register.
  /// </summary>
  public static void RegisterFields(TWDCollection<TWDARCHIVES> aCollection) {
    KeySCHEMA = aCollection.Register_field_bool("SCHEMA", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.SCHEMA = aValue; });
    KeySTATE = aCollection.Register_field_int32("STATE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.STATE = aValue; });
    KeyNAME = aCollection.Register_field_string("NAME", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.NAME = aValue; });
    KeyCREATED = aCollection.Register_field_double("CREATED", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.CREATED = aValue; });
    KeyOWNER = aCollection.Register_field_guid("OWNER", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.OWNER = aValue; });
    KeyREQUEST_MACHINE = aCollection.Register_field_string("REQUEST_MACHINE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.REQUEST_MACHINE = aValue; });
    KeyREQUEST_USER = aCollection.Register_field_string("REQUEST_USER", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.REQUEST_USER = aValue; });
    KeySIZE = aCollection.Register_field_int64("SIZE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.SIZE = aValue; });
    KeyBINS = aCollection.Register_field_string("BINS", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.BINS = aValue; });
    KeyERROR = aCollection.Register_field_string("ERROR", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.ERROR = aValue; });
  }
}
}
