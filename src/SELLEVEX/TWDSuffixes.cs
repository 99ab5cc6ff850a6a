/*
 * Maps suffix strings to integer offsets with start and end values, stored in the "SUFFIXES"
 * collection. Create registers the four fields, inquires the collection and returns it; GetOffset
 * then searches it for a suffix.
 */
using App;
using System;
namespace SELLEVEX
{
	public class TWDSUFFIXES
	{
		public int OFFSET;
		public string SUFFIX;
		public double START;
		public double END;

		public static uint KeyOFFSET;
		public static uint KeySUFFIX;
		public static uint KeySTART;
		public static uint KeyEND;

		public const string CollectionName = "SUFFIXES";

		public static TWDCollection<TWDSUFFIXES> Create(TWDBin aBin)
		{
			TWDCollection<TWDSUFFIXES> collection = aBin.GetCollection<TWDSUFFIXES>(CollectionName);
			KeyOFFSET = collection.Register_field_int32("OFFSET", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.OFFSET = aValue);
			KeySUFFIX = collection.Register_field_string("SUFFIX", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.SUFFIX = aValue);
			KeySTART = collection.Register_field_double("START", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.START = aValue);
			KeyEND = collection.Register_field_double("END", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.END = aValue);

			collection.Inquire("", double.NaN, double.NaN, 0);
			return collection;
		}
		public static int GetOffset(TWDCollection<TWDSUFFIXES> aSuffixesCollection, string aSuffix)
		{
			// Returns the first entry whose SUFFIX matches ignoring case; with no match it returns
			// 0, the same as an entry whose offset is 0. Each entry needs a non-null SUFFIX.
			lock(aSuffixesCollection.Objects)
				foreach (KeyValuePair<Guid, TWDSUFFIXES> kvp in aSuffixesCollection.Objects)
					if (kvp.Value.SUFFIX.Equals(aSuffix, StringComparison.OrdinalIgnoreCase))
						return kvp.Value.OFFSET;

			return 0;
		}
	}
}
