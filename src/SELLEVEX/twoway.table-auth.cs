/*
 * Holds one AUTH_USERS record as public fields, and Register binds each field to a TWDCollection
 * taken from a bin. Each field is registered by name with its wire type and a lambda that writes
 * the received value into the record object. The returned uint keys are kept in static fields. The
 * keys are 0 until Register has run and are shared by all AUTH_USERS collections, so a later
 * Register call replaces them. String fields stay null and numeric fields stay 0 until a value
 * arrives.
 */
namespace SELLEVEX {
public class TWDAUTH_USERS {

  public string EMAIL;
  public double PWD_MODIFIED = 0.0;
  public string PWD_FORGOT_CODE;
  public string NAME;
  public int STATE = 0;
  public string ORGANIZATION;
  public double PWD_FORGOT_SEND = 0.0;
  public double CREATED = 0.0;
  public string PWD;
  public string EMAIL_CONFIRMATION_CODE;

  /// <summary>
  /// Keys returned by the Register_field calls, to be used when writing these fields back.
  /// </summary>
  public static uint KeyEMAIL = 0;
  public static uint KeyPWD_MODIFIED = 0;
  public static uint KeyPWD_FORGOT_CODE = 0;
  public static uint KeyNAME = 0;
  public static uint KeySTATE = 0;
  public static uint KeyORGANIZATION = 0;
  public static uint KeyPWD_FORGOT_SEND = 0;
  public static uint KeyCREATED = 0;
  public static uint KeyPWD = 0;
  public static uint KeyEMAIL_CONFIRMATION_CODE = 0;

  /// <summary>
  /// Unlike the archive record, registration is done inline, so fields cannot be registered on a
  /// collection obtained some other way.
  /// </summary>
  public static TWDCollection<TWDAUTH_USERS> Register(TWDBin aBin, string aCollectionName = "AUTH_USERS") {
    var lCollection = aBin.GetCollection<TWDAUTH_USERS>(aCollectionName);
    // Each lambda ignores the id, key and timestamp, and copies only aValue into the field.
    KeyEMAIL = lCollection.Register_field_string("EMAIL", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.EMAIL = aValue; });
    KeyPWD_MODIFIED = lCollection.Register_field_double("PWD_MODIFIED", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.PWD_MODIFIED = aValue; });
    KeyPWD_FORGOT_CODE = lCollection.Register_field_string("PWD_FORGOT_CODE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.PWD_FORGOT_CODE = aValue; });
    KeyNAME = lCollection.Register_field_string("NAME", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.NAME = aValue; });
    KeySTATE = lCollection.Register_field_int32("STATE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.STATE = aValue; });
    KeyORGANIZATION = lCollection.Register_field_string("ORGANIZATION", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.ORGANIZATION = aValue; });
    KeyPWD_FORGOT_SEND = lCollection.Register_field_double("PWD_FORGOT_SEND", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.PWD_FORGOT_SEND = aValue; });
    KeyCREATED = lCollection.Register_field_double("CREATED", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.CREATED = aValue; });
    KeyPWD = lCollection.Register_field_string("PWD", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.PWD = aValue; });
    KeyEMAIL_CONFIRMATION_CODE = lCollection.Register_field_string("EMAIL_CONFIRMATION_CODE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.EMAIL_CONFIRMATION_CODE = aValue; });
    return lCollection;
  }
}
}
