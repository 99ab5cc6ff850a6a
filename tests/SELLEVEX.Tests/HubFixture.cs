using System;
using imbhub;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The stand-in hub on a free loopback port, with its REST side on another, and connections
   /// to it.
   /// </summary>
   public class HubFixture : IDisposable
   {
      public THub Hub { get; } = new THub(0, 0);

      public HubFixture()
      {
         Hub.Start();
      }

      public string URI => "tcp://127.0.0.1:" + Hub.Port;

      public string RestURI => $"http://127.0.0.1:{Hub.RestPort}/api/v1/";

      public TConnection Connect(string aModelName = "test")
      {
         TConnection lConnection = new TConnectionTCP(aModelName, "1", "world", "", "127.0.0.1", Hub.Port, false);
         Assert.True(lConnection.Connect(true, 5));
         return lConnection;
      }

      public void Dispose()
      {
         Hub.Dispose();
      }
   }
}
