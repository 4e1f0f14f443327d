// Stand-in for the time-stamping authority (TSA) that the signing program asks for RFC 3161
// timestamps: a small server on this machine for tests and tries, not the real service. It signs
// with a self-made certificate, so its stamps prove nothing elsewhere.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Stubs
{
    public sealed class TsaServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string expectedAuthorization;
        readonly TimeStampResponseGenerator responses;
        long serial;

        public string Url { get; }

        /// <summary>
        /// Listens on 127.0.0.1:port, lets in only Basic authentication with user and password,
        /// and stamps with a certificate valid for the given number of years from now.
        /// </summary>
        public TsaServer(int port, string user, string password, int years)
        {
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));

            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keys = keyGenerator.GenerateKeyPair();
            var name = new X509Name("CN=TSA stand-in");
            var certGenerator = new X509V3CertificateGenerator();
            certGenerator.SetSerialNumber(BigInteger.One);
            certGenerator.SetIssuerDN(name);
            certGenerator.SetSubjectDN(name);
            certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(years));
            certGenerator.SetPublicKey(keys.Public);
            certGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            var cert = certGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            // The token carries the certificate only when the request asks for it.
            var tokens = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Stop() => listener.Close();

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }

        void Answer(HttpListenerContext context)
        {
            using var response = context.Response;
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            if (context.Request.Headers["Authorization"] != expectedAuthorization)
            {
                response.StatusCode = 401;
                // The client asks again with its credentials on a fresh connection.
                response.KeepAlive = false;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"TSA\"");
                return;
            }
            try
            {
                var request = new TimeStampRequest(body.ToArray());
                var answer = responses.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow);
                response.ContentType = "application/timestamp-reply";
                response.OutputStream.Write(answer.GetEncoded());
            }
            catch (Exception)
            {
                response.StatusCode = 400;
            }
        }

        /// <summary>
        /// TsaServer PORT USER PASSWORD [YEARS]; runs until stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Použití: TsaServer PORT UŽIVATEL HESLO [ROKY_PLATNOSTI]");
                return 1;
            }
            var server = new TsaServer(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 10);
            server.Start();
            Console.WriteLine($"TSA naslouchá na {server.Url}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
