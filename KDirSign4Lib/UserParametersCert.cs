/*
 * Looks up the certificate for the stored thumbprint in the current user's personal store; the
 * result is null when none matches.
 */
using IniParser;
using IniParser.Model;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace KDirSign4Lib
{
    public static partial class Signer
    {
        public sealed partial class UserParameters
        {
            public X509Certificate2 GetCert() => getCertByThumbprint(this.thumbprint);
        }
    }
}
