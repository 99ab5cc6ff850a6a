/*
 * Checks StdIni's command-line parsing: plain words become Arguments in order, while switches led
 * by "-" or "/", with a value after ":" or "=" or none, become settings looked up without regard
 * to case. Typed getters fall back to their default when the setting is missing or its text
 * doesn't convert, and each CommandlineInitialize replaces the settings before it.
 */
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   // StdIni is static: tests that initialise it run one after another.
   [Collection("StdIni")]
   public class StdIniTests
   {
      [Fact]
      public void SwitchFormsCaseAndPositionalArguments()
      {
         StdIni.CommandlineInitialize(new[] { "tcp://h:1/b/x", "-d", "-wr:bin1", "-RemoteURI=tcp://127.0.0.1:4005", "/dst=http://h:8080/api/v1/", "second" });
         Assert.Equal(new[] { "tcp://h:1/b/x", "second" }, StdIni.Arguments);
         Assert.True(StdIni.SettingExists("D"));
         // A switch without a value exists with the empty text, so the default "x" is not
         // returned.
         Assert.Equal("", StdIni.GetSetting("d", "x"));
         Assert.Equal("bin1", StdIni.GetSetting("WR", ""));
         Assert.Equal("tcp://127.0.0.1:4005", StdIni.GetSetting("remoteuri", ""));
         Assert.Equal("http://h:8080/api/v1/", StdIni.GetSetting("dst", ""));
         Assert.False(StdIni.SettingExists("src"));
      }

      [Fact]
      public void TypedValuesAndDefaults()
      {
         StdIni.CommandlineInitialize(new[] { "-wt:1500", "-MaxDiffLog=abc", "-StrictCertificateCheck", "-Docker=false" });
         Assert.Equal(1500, StdIni.GetSetting("wt", 300000));
         // "abc" is no number, so the default 25 comes back.
         Assert.Equal(25, StdIni.GetSetting("MaxDiffLog", 25));
         Assert.Equal(4005, StdIni.GetSetting("RemotePort", 4005));
         // A bare switch reads as true.
         Assert.True(StdIni.GetSetting("StrictCertificateCheck", false));
         Assert.False(StdIni.GetSetting("Docker", true));
         StdIni.CommandlineInitialize(new string[0]);
         Assert.False(StdIni.SettingExists("wt"));
      }
   }
}
