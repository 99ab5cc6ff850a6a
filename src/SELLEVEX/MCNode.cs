/*
 * Holds a node's name, tags and available CUDA devices and binds them to a stored collection;
 * Register maps each named field to its member through a setter callback and keeps the returned
 * keys in static properties.
 */
using App;

namespace SELLEVEX
{
	public class MCNode
	{
		//-------------------------------------------------------------------------------------------------------------
		// Properties:
		public string Name;
		public string Tags;

		public string AvailableCudaDevices;

		//-------------------------------------------------------------------------------------------------------------
		// Keys

		public static uint KeyName {  get; private set; }
		public static uint KeyTags { get; private set; }
		
		public static uint KeyAvailableCudaDevices { get; private set; }

		//-------------------------------------------------------------------------------------------------------------
		// Register

		public static TWDCollection<MCNode> Register(TWDBin aBin, string aCollectionName = "MCNodes")
		{
			// The keys are static, so registering another collection replaces the keys kept from
			// an earlier call.
			TWDCollection<MCNode> nodes		= aBin.GetCollection<MCNode>(aCollectionName);

			KeyTags			= nodes.Register_field_string("Tags", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Tags = aValue);
			KeyName			= nodes.Register_field_string("Name", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Name = aValue);
			KeyAvailableCudaDevices	= nodes.Register_field_string("AvailableCudaDevices", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.AvailableCudaDevices = aValue);
		
			return nodes;
		}
	}
}
