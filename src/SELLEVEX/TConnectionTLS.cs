/*
 * Builds a TLS stream over a socket from TConnectionTCP.OpenSocket and, when the pfx file exists,
 * presents a client certificate. The hub's certificate is judged in a callback that SslStream
 * calls during the handshake.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace SELLEVEX
{
   /// <summary>
   /// A hub connection over TLS, URI scheme tls. The client certificate comes from a pfx file with
   /// its passphrase. The hub's certificate passes the system's checks or, without the strict
   /// check, chains to the root certificate file.
   /// </summary>
   public class TConnectionTLS : TConnection
   {
      public const string Scheme = "tls";

      private readonly string fCertFile;
      private readonly string fCertPassword;
      private readonly string fRootCertFile;
      private readonly bool fStrictCertificateCheck;

      public TConnectionTLS(string aCertFile, string aCertPassword, string aRootCertFile, bool aStrictCertificateCheck,
                            string aModelName, string aModelVersion, string aPrefix, string aEventNameFilter, string aRemoteHost, int aRemotePort, bool aIsEventCounter = false)
         : base(aModelName, aModelVersion, aPrefix, aEventNameFilter, aRemoteHost, aRemotePort, aIsEventCounter)
      {
         fCertFile = aCertFile;
         fCertPassword = aCertPassword;
         fRootCertFile = aRootCertFile;
         fStrictCertificateCheck = aStrictCertificateCheck;
      }

      protected override string URIScheme => Scheme;

      protected override Stream OpenStream()
      {
         // Disposing the SslStream also disposes the NetworkStream and, with it, the socket.
         SslStream lStream = new SslStream(new NetworkStream(TConnectionTCP.OpenSocket(fRemoteHost, fRemotePort), true), false, ValidateServerCertificate);
         X509CertificateCollection lCertificates = new X509CertificateCollection();
         // Without the pfx file, the handshake goes on with no client certificate.
         if (File.Exists(fCertFile))
            lCertificates.Add(X509CertificateLoader.LoadPkcs12FromFile(fCertFile, fCertPassword));
         // The remote host name is the target name used for validation, and revocation is not
         // checked.
         lStream.AuthenticateAsClient(fRemoteHost, lCertificates, false);
         return lStream;
      }

      private bool ValidateServerCertificate(object aSender, X509Certificate? aCertificate, X509Chain? aChain, SslPolicyErrors aErrors)
      {
         // A certificate with no policy errors is accepted at once.
         if (aErrors == SslPolicyErrors.None)
            return true;
         // When the strict check is on, the certificate is missing or the root file is absent, any
         // error rejects the certificate.
         if (fStrictCertificateCheck || aCertificate == null || !File.Exists(fRootCertFile))
            return false;
         using (X509Chain lChain = new X509Chain())
         {
            // The chain is built against the root from the file alone, without revocation checks,
            // and the result of Build alone decides.
            lChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            lChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            lChain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadCertificateFromFile(fRootCertFile));
            return lChain.Build(new X509Certificate2(aCertificate));
         }
      }
   }
}
