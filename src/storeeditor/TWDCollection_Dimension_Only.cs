/*
 * Binds a bin collection whose objects hold one int32 field. Register gets the typed collection
 * using the same 81920 and 409600 sizes as RemoveObjects, then calls RegisterFields.
 */
namespace storeeditor;

public class TWDCollection_Dimension_Only
{
    public static SELLEVEX.TWDCollection<storeeditor.TWDCollection_Dimension_Only> Register(SELLEVEX.TWDBin aBin, string aCollectionName)
    {
        SELLEVEX.TWDCollection<storeeditor.TWDCollection_Dimension_Only> result = aBin.GetCollection<storeeditor.TWDCollection_Dimension_Only>(aCollectionName, "", true, 81920, 409600);
        RegisterFields(result);
        return result;
    }

    public static void RegisterFields(SELLEVEX.TWDCollection<storeeditor.TWDCollection_Dimension_Only> aCollection)
    {
        // The returned key is stored in a static field, so registering another collection
        // overwrites it.
        KeyDIMENSION_ID = aCollection.Register_field_int32("DIMENSION_ID", delegate (Guid aID, TWDCollection_Dimension_Only aObject, uint aKey, double aTimeStamp, int aValue)
        {
            // The callback copies each incoming value onto the object it is given.
            aObject.DIMENSION_ID = aValue;
        }, "", null);
    }
    public int DIMENSION_ID;
    public static uint KeyDIMENSION_ID;
}
