using System;
using System.Security.Cryptography;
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

      /// <summary>
      /// The password as autheditor stores it: BCrypt over the lowercase hex SHA-256 of its UTF-8
      /// bytes.
      /// </summary>
      private static string Sha256Hex(string aPassword)
      {
         return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(aPassword))).ToLower();
      }

      [Fact]
      public void AddedAccountIsReadBackAndItsPasswordVerifiesOnlyThroughTheSha256()
      {
         TWDCollection<TWDAUTH_USERS> lWriter = TWDAUTH_USERS.Register(AuthBin(), "AUTH_USERS");
         Guid lUserID = Guid.NewGuid();
         double lCreated = DateTime.Now.ToOADate();
         TWDAUTH_USERS lUser = lWriter.SetObject(lUserID);
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyNAME, ref lUser.NAME, "Ann");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyORGANIZATION, ref lUser.ORGANIZATION, "Org");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyEMAIL, ref lUser.EMAIL, "ann@example.org");
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyPWD, ref lUser.PWD, BCrypt.Net.BCrypt.HashPassword(Sha256Hex("secret")));
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeySTATE, ref lUser.STATE, 8);
         lWriter.SetValue(lUserID, TWDAUTH_USERS.KeyCREATED, ref lUser.CREATED, lCreated);
         lWriter.Commit();
         // a request on the writer's own connection comes back after the commit reached the store
         lWriter.Inquire();

         TWDCollection<TWDAUTH_USERS> lReader = TWDAUTH_USERS.Register(AuthBin(), "AUTH_USERS");
         Assert.True(lReader.Inquire());
         TWDAUTH_USERS lRead = lReader.Objects[lUserID];
         Assert.Equal("Ann", lRead.NAME);
         Assert.Equal("Org", lRead.ORGANIZATION);
         Assert.Equal("ann@example.org", lRead.EMAIL);
         Assert.Equal(8, lRead.STATE);
         Assert.Equal(lCreated, lRead.CREATED);
         Assert.True(BCrypt.Net.BCrypt.Verify(Sha256Hex("secret"), lRead.PWD));
         Assert.False(BCrypt.Net.BCrypt.Verify(Sha256Hex("Secret"), lRead.PWD));
         Assert.False(BCrypt.Net.BCrypt.Verify("secret", lRead.PWD));
      }

      [Fact]
      public void GroupMembershipIsReadBack()
      {
         TWDCollection<TWDAUTH_GROUPS> lWriter = TWDAUTH_GROUPS.Register(AuthBin(), "AUTH_GROUPS");
         Guid lMembershipID = Guid.NewGuid();
         Guid lUserID = Guid.NewGuid();
         TWDAUTH_GROUPS lGroup = lWriter.SetObject(lMembershipID);
         lWriter.SetValue(lMembershipID, TWDAUTH_GROUPS.KeyGROUP, ref lGroup.GROUP, "admins");
         lWriter.SetValue(lMembershipID, TWDAUTH_GROUPS.KeyUSER, ref lGroup.USER, lUserID);
         lWriter.Commit();
         lWriter.Inquire();

         TWDCollection<TWDAUTH_GROUPS> lReader = TWDAUTH_GROUPS.Register(AuthBin(), "AUTH_GROUPS");
         Assert.True(lReader.Inquire());
         Assert.Equal("admins", lReader.Objects[lMembershipID].GROUP);
         Assert.Equal(lUserID, lReader.Objects[lMembershipID].USER);
      }

      [Fact]
      public void ExtendedTokenExpiryIsReadBackWithTheTokenKept()
      {
         TWDCollection<TWDAUTH_TOKENS> lWriter = TWDAUTH_TOKENS.Register(AuthBin(), "AUTH_TOKENS");
         Guid lTokenID = Guid.NewGuid();
         Guid lUserID = Guid.NewGuid();
         string lTokenValue = Guid.NewGuid().ToString();
         DateTime lExpires = DateTime.UtcNow.AddDays(7);
         TWDAUTH_TOKENS lToken = lWriter.SetObject(lTokenID);
         lWriter.SetValue(lTokenID, TWDAUTH_TOKENS.KeyEXPIRES, ref lToken.EXPIRES, lExpires.ToOADate());
         lWriter.SetValue(lTokenID, TWDAUTH_TOKENS.KeyCREATED, ref lToken.CREATED, DateTime.UtcNow.ToOADate());
         lWriter.SetValue(lTokenID, TWDAUTH_TOKENS.KeyTOKEN, ref lToken.TOKEN, lTokenValue);
         lWriter.SetValue(lTokenID, TWDAUTH_TOKENS.KeyUSER, ref lToken.USER, lUserID);
         lWriter.Commit();
         // extending sends the expiry alone
         double lExtended = lExpires.AddYears(1).ToOADate();
         lWriter.SetValue(lTokenID, TWDAUTH_TOKENS.KeyEXPIRES, ref lWriter.Objects[lTokenID].EXPIRES, lExtended);
         lWriter.Commit();
         lWriter.Inquire();

         TWDCollection<TWDAUTH_TOKENS> lReader = TWDAUTH_TOKENS.Register(AuthBin(), "AUTH_TOKENS");
         Assert.True(lReader.Inquire());
         TWDAUTH_TOKENS lRead = lReader.Objects[lTokenID];
         Assert.Equal(lExtended, lRead.EXPIRES);
         Assert.Equal(lTokenValue, lRead.TOKEN);
         Assert.Equal(lUserID, lRead.USER);
      }
   }
}
