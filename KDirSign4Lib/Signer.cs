using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Math;
using Pkcs = System.Security.Cryptography.Pkcs;
using Xca = System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using System.Net;
using System.IO;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Tsp;


namespace KDirSign4Lib
{
    public static partial class Signer
    {
        #region File iterators

        /// <summary>
        /// Wraps an enumerator as a sequence.
        /// </summary>
        public static IEnumerable<T> iterate<T>(IEnumerator<T> @enum)
        {
            // Each call advances the same enumerator, so the sequence can be walked only once; a
            // second pass yields nothing new.
            while (@enum.MoveNext())
                yield return @enum.Current;
        }

        /// <summary>
        /// Same as iterate, but elements are casted. Useful to convert System.Collections.IEnumerable -> System.Collections.Generic.IEnumerable,
        /// otherwise not possible without Reflection.
        /// </summary>
        public static IEnumerable<T> iterateCast<T>(IEnumerator @enum)
        {
            // Every element is cast to T, so an element of another type throws
            // InvalidCastException only when that element is reached.
            while (@enum.MoveNext())
                yield return (T)@enum.Current;
        }
        #endregion

        #region C# specific code

        /// <summary>
        /// The settings files where <see cref="CoreLib.Signer"/> puts them.
        /// </summary>
        public static String tsaConfigName => CoreLib.Signer.TsaSettingsFile;

        public static String userConfigName => CoreLib.Signer.UserSettingsFile;

        /// <summary>
        /// The file of that name beside the application.
        /// </summary>
        public static String appDirFile(String name) => Path.Combine(AppContext.BaseDirectory, name);

        public static X509Certificate convert(Xca.X509Certificate2 cert) => Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);

        /// <summary>
        /// The certificate with that thumbprint in the current user's personal store, or null.
        /// </summary>
        public static Xca.X509Certificate2 getCertByThumbprint(String thumbprint)
        {
            if (String.IsNullOrEmpty(thumbprint)) return null;
            using var store = new Xca.X509Store(Xca.StoreName.My, Xca.StoreLocation.CurrentUser);
            store.Open(Xca.OpenFlags.ReadOnly);
            var found = store.Certificates.Find(Xca.X509FindType.FindByThumbprint, thumbprint, false);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// Lets the user pick a certificate with a private key from the current user's personal
        /// store; null when cancelled. Without the Windows dialog, the only such certificate.
        /// </summary>
        public static Xca.X509Certificate2 pickCert()
        {
            using var store = new Xca.X509Store(Xca.StoreName.My, Xca.StoreLocation.CurrentUser);
            store.Open(Xca.OpenFlags.ReadOnly);
            var withKey = new Xca.X509Certificate2Collection(store.Certificates.Where(c => c.HasPrivateKey).ToArray());
#if WINDOWS
            var picked = Xca.X509Certificate2UI.SelectFromCollection(withKey, "Výběr certifikátu", "Vyberte podepisovací certifikát", Xca.X509SelectionFlag.SingleSelection);
#else
            var picked = withKey;
#endif
            return picked.Count == 1 ? picked[0] : null;
        }

        public static List<X509Certificate> getBcChain(Xca.X509Certificate2 cert)
        {
            // Build's result is ignored, so the list is returned even when the chain does not
            // validate.
            Xca.X509Chain chain = Xca.X509Chain.Create();
            chain.Build(cert);
            // Chain elements come in order from the given certificate toward the root.
            return (from element in iterateCast<Xca.X509ChainElement>(chain.ChainElements.GetEnumerator()) select convert(element.Certificate)).ToList();
        }

        #endregion



        /// <summary>
        /// Writes a detached signature next to the file as path + ".p7s", overwriting any existing
        /// one; the whole file is read into memory.
        /// </summary>
        public static void signFile(String path, Xca.X509Certificate2 cert)
        {
            Pkcs.ContentInfo cinfo = new Pkcs.ContentInfo(System.IO.File.ReadAllBytes(path));
            // The true argument makes the signature detached, so the .p7s holds no copy of the
            // file content.
            Pkcs.SignedCms cms = new Pkcs.SignedCms(cinfo, true);
            Pkcs.CmsSigner signer = new Pkcs.CmsSigner(Pkcs.SubjectIdentifierType.IssuerAndSerialNumber, cert);
            signer.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID("SHA256"));
            // Embeds every certificate up to the root so a verifier needs no separate copies.
            signer.IncludeOption = Xca.X509IncludeOption.WholeChain;
            // The false argument allows a prompt for the private key, e.g. a PIN on a smart card.
            cms.ComputeSignature(signer, false);
            System.IO.File.WriteAllBytes(path + ".p7s", cms.Encode());
        }

        /// <summary>
        /// Returns Rfc 3161 timestamp
        /// </summary>
        public static Byte[] getTimestamp(byte[] content, long nonce, TsaParameters tsa)
        {
            SHA256Managed sha256 = new SHA256Managed();
            // The server receives only this SHA-256 digest, never the content itself.
            byte[] message = sha256.ComputeHash(content);

            TimeStampRequestGenerator tsqGenerator = new TimeStampRequestGenerator();
            // Asks the server to put its signing certificate in the token, so the token can be
            // checked without fetching it.
            tsqGenerator.SetCertReq(true);
            // The nonce is echoed back in the token, tying the response to this request.
            TimeStampRequest request = tsqGenerator.Generate(TspAlgorithms.Sha256, message, BigInteger.ValueOf(nonce));

            byte[] requestBytes = request.GetEncoded();

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(tsa.Url);
            // Credentials are sent even when both are empty strings, which Load returns when no
            // settings could be read.
            httpRequest.Credentials = new NetworkCredential(tsa.Username, tsa.Password);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/timestamp-query";
            httpRequest.ContentLength = requestBytes.Length;
            Stream requestStream = httpRequest.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            HttpWebResponse webResponse = (HttpWebResponse)httpRequest.GetResponse();
            var stream = new BufferedStream(webResponse.GetResponseStream());
            var response = new TimeStampResponse(stream);
            // PKIStatus 0 is granted and 1 is granted with modifications; anything higher means no
            // token was issued.
            if (response.Status > 1)
            {
                // The Czech message says the timestamp was not issued and lists status, status
                // text and failure info.
                var format = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>>(new Microsoft.FSharp.Core.PrintfFormat<
                    Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>, Microsoft.FSharp.Core.Unit, string, string, Tuple<int, string, string>>("Razítko nevydáno [status: %d]: message: %s / failInfo: %s"));
                // GetFailInfo may be null, so failInfo then prints as an empty string.
                throw new Exception(Microsoft.FSharp.Core.FSharpFunc<int, string>.InvokeFast(format, response.Status, response.GetStatusString(),
                response.GetFailInfo()?.GetString() ?? ""));
            }

            stream.Close();

            // Returns the encoded TimeStampResp, with status and token, not just the token.
            return response.GetEncoded();
        }

        [Serializable]
        public sealed partial class TsaParameters : IEquatable<TsaParameters>, System.Collections.IStructuralEquatable, IComparable<TsaParameters>, IComparable, System.Collections.IStructuralComparable
        {
            internal String username;

            internal String password;

            internal String url;
            
            /// <summary>
            /// True if the source of the parameters was a redirect
            /// </summary>
            internal bool redirected;

            public String Username => username;

            public String Password => password;

            public String Url => url;

            /// <summary>
            /// Set by Load when the file it read only pointed to another settings file.
            /// </summary>
            public bool WasRedirected => redirected;

            public TsaParameters(String username, String password, String url, bool wasRedirected)
            {
                this.username = username;
                this.password = password;
                this.url = url;
                this.redirected = wasRedirected;
            }

        }

        [Serializable]
        public sealed partial class UserParameters : IEquatable<UserParameters>, System.Collections.IStructuralEquatable, IComparable<UserParameters>, IComparable, System.Collections.IStructuralComparable
        {
            /// <summary>
            /// Thumbprint of the user's cert.
            /// </summary>
            internal String thumbprint;

            public String Thumbprint => thumbprint;

            public UserParameters(String thumbprint) { this.thumbprint = thumbprint; }
        }

        public static class Errors
        {
            public static String UnsupportedCertAlgo(String s)
            {
                return "Nepodporovaný algoritmus podpisu (" + s + ")";
            }
        }
    }
}
