// Part of the stand-in hub (stubs/imbhub): one field value of an object in a collection of the
// stand-in world store.
namespace imbhub
{
   /// <summary>
   /// A field value as it came: its key and encoded value (Bytes), the timestamp (NaN: untimed)
   /// and class name ("" for none) that came before it.
   /// </summary>
   public record TStoreValue(uint Key, double TimeStamp, string ClassName, byte[] Bytes);
}
