using System;

namespace SELLEVEX
{
   /// <summary>
   /// A hub found by a TLocator: the name, URI and info it answered, and when it last answered.
   /// </summary>
   public class TLocatorEntry
   {
      public string Name { get; set; } = "";
      public string Uri { get; set; } = "";
      public string Info { get; set; } = "";
      public DateTime LastSeen { get; set; }
   }
}
