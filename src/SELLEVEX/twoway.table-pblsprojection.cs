/*
 * Binds the single int32 SOURCE_EPSG field of a PBLSPROJECT record to a collection and stores its
 * key.
 */
namespace SELLEVEX {
public class TWDPBLSPROJECT {

  public int SOURCE_EPSG = 0;

  public static uint KeySOURCE_EPSG = 0;

  public static TWDCollection<TWDPBLSPROJECT> Register(TWDBin aBin, string aCollectionName = "PBLSPROJECT") {
    var lCollection = aBin.GetCollection<TWDPBLSPROJECT>(aCollectionName);
    KeySOURCE_EPSG = lCollection.Register_field_int32("SOURCE_EPSG", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.SOURCE_EPSG = aValue; });
    return lCollection;
  }
}
}
