using System;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// autheditor's records in bin AUTH of the stand-in store, written with the twoway.table
   /// classes the way autheditor's MainWindow writes them and read back on another connection.
   /// </summary>
   public class AutheditorTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;

      public AutheditorTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      /// <summary>
      /// Bin AUTH of domain data on a new connection, as autheditor opens it.
      /// </summary>
      private TWDBin AuthBin()
      {
         return new TWDData(fHub.Connect("autheditor"), "data").GetBin("AUTH", true);
      }

      [Fact]
      public void AddedAccountIsReadBack()
      {
         TWDCollection<TWDAUTH_USERS> lWriter = TWDAUTH_USERS.Register(AuthBin(), "AUTH_USERS");
         Guid lUserID = Guid.NewGuid();
         double lCreated = DateTime.Now.ToOADate();
         TWDAUTH_USERS lUser = lWriter.SetObject(lUserID);
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyNAME, ref lUser.NAME, "Ann");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyORGANIZATION, ref lUser.ORGANIZATION, "Org");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyEMAIL, ref lUser.EMAIL, "ann@example.org");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyPWD, ref lUser.PWD, "hash");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeySTATE, ref lUser.STATE, 8);
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyCREATED, ref lUser.CREATED, lCreated);
         lWriter.Commit();
         // a request on the writer's own connection comes back after the commit reached the store
         lWriter.Inquire();

         TWDCollection<TWDAUTH_USERS> lReader = TWDAUTH_USERS.Register(AuthBin(), "AUTH_USERS");
         Assert.True(lReader.Inquire());
         TWDAUTH_USERS lRead = lReader.Objects[lUserID];
         Assert.Equal(("Ann", "Org", "ann@example.org", "hash"), (lRead.NAME, lRead.ORGANIZATION, lRead.EMAIL, lRead.PWD));
         Assert.Equal((8, lCreated), (lRead.STATE, lRead.CREATED));
      }
   }
}
