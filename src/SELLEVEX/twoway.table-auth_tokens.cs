/*
 * Holds one AUTH_TOKENS record; Register binds the expiry time, creation time, token text and user
 * id to a collection from a bin. The static keys are 0 until Register runs, and a later call
 * overwrites them.
 */
using System;

namespace SELLEVEX {
public class TWDAUTH_TOKENS {

  public double EXPIRES = 0.0;
  public double CREATED = 0.0;
  public string TOKEN;
  public Guid USER = Guid.Empty;

  public static uint KeyEXPIRES = 0;
  public static uint KeyCREATED = 0;
  public static uint KeyTOKEN = 0;
  public static uint KeyUSER = 0;

  public static TWDCollection<TWDAUTH_TOKENS> Register(TWDBin aBin, string aCollectionName = "AUTH_TOKENS") {
    var lCollection = aBin.GetCollection<TWDAUTH_TOKENS>(aCollectionName);
    KeyEXPIRES = lCollection.Register_field_double("EXPIRES", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.EXPIRES = aValue; });
    KeyCREATED = lCollection.Register_field_double("CREATED", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.CREATED = aValue; });
    KeyTOKEN = lCollection.Register_field_string("TOKEN", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.TOKEN = aValue; });
    KeyUSER = lCollection.Register_field_guid("USER", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.USER = aValue; });
    return lCollection;
  }
}
}
