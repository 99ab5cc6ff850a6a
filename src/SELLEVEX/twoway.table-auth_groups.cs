/*
 * Holds one AUTH_GROUPS record and binds its three fields to a collection from a bin. The
 * registration order here fixes the order in which the static keys are assigned.
 */
using System;

namespace SELLEVEX {
public class TWDAUTH_GROUPS {

  /// <summary>
  /// Guid.Empty remains until a value is received.
  /// </summary>
  public Guid USER = Guid.Empty;
  public string GROUP;
  public double CREATED = 0.0;

  public static uint KeyUSER = 0;
  public static uint KeyGROUP = 0;
  public static uint KeyCREATED = 0;

  public static TWDCollection<TWDAUTH_GROUPS> Register(TWDBin aBin, string aCollectionName = "AUTH_GROUPS") {
    var lCollection = aBin.GetCollection<TWDAUTH_GROUPS>(aCollectionName);
    KeyUSER = lCollection.Register_field_guid("USER", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.USER = aValue; });
    KeyGROUP = lCollection.Register_field_string("GROUP", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.GROUP = aValue; });
    KeyCREATED = lCollection.Register_field_double("CREATED", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.CREATED = aValue; });
    return lCollection;
  }
}
}
