/*
 * Plain data record pairing a numeric key with type, options and name.
 */
namespace SELLEVEX
{
    public class TWDSchemaEntry
    {
		public uint key;
		public string type;
		public string options;
		public string name;
    }
}
