using System;

namespace SELLEVEX
{
   public static class Connections
   {
      /// <summary>
      /// A connection with prefix "world" to the hub at aURI (tcp:// or tls://), not yet connected.
      /// </summary>
      public static TConnection? ConnectToIMBOnURI(string aURI, string aModelName, string aModelVersion)
      {
         return MCService.ConnectToIMBOnURI(new Uri(aURI), aModelName, aModelVersion, "world");
      }
   }
}
