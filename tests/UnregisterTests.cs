/*
 * Drives UnregisterWA.execute end to end against local GisServer.Server listeners that all use
 * port 16080, each bound to its own loopback address. Unregister writes a temporary config naming
 * the site URL, the nodes, the encrypted shared key and the id wa7, then sets a fresh session and
 * returns execute's result. Listen starts a server that accepts "right key" and holds the given
 * registered ids. Every test stops its servers in finally so the port is free for the next test.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using galviNix;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

// The parts keep their state in statics and environment variables: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UnregisterTests
    {
        /// <summary>
        /// One port serves all servers; they are told apart by loopback address, and each test uses
        /// its own range.
        /// </summary>
        private const int Port = 16080;

        // Runs the tool as Main does, against a config naming the site and the nodes.
        private static bool Unregister(string siteHost, string sharedKey, params string[] nodes)
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config, string.Format(
                "<Config><GISServer><SiteUrl>http://{0}:{1}</SiteUrl><HttpPort>{1}</HttpPort><Nodes><Node>{2}</Node></Nodes>" +
                "<SharedKey>{3}</SharedKey><Id>wa7</Id></GISServer></Config>",
                siteHost, Port, string.Join("</Node><Node>", nodes), AesEncryptor.Encrypt(sharedKey, "")));
            // The session is set before execute, with a new one for each run.
            UnregisterWA.setSession(new Session());
            return UnregisterWA.execute(config);
        }

        private static GisServer.Server Listen(string host, params string[] registered)
        {
            var server = new GisServer.Server(string.Format("http://{0}:{1}/", host, Port), "right key", registered);
            server.Start();
            return server;
        }

        [Fact]
        public void UnregistersOnTheSiteUrl()
        {
            var site = Listen("127.0.0.11", "wa7");
            try
            {
                // The site itself holds wa7, so unregistering succeeds there. Nothing listens on
                // the node address.
                Assert.True(Unregister("127.0.0.11", "right key", "127.0.0.19"));
            }
            finally
            {
                site.Stop();
            }
        }

        [Fact]
        public void GoesThroughTheNodesAfterAnErrorAnswer()
        {
            var site = Listen("127.0.0.21");
            var node = Listen("127.0.0.22", "wa7");
            var other = Listen("127.0.0.23", "wa7");
            try
            {
                Assert.True(Unregister("127.0.0.21", "right key", "127.0.0.29", "127.0.0.22"));
                // Nothing listens on the site's address: the nodes are still tried.
                Assert.True(Unregister("127.0.0.20", "right key", "127.0.0.23"));
                // The id is gone from the nodes now, so every server answers error.
                Assert.False(Unregister("127.0.0.21", "right key", "127.0.0.22"));
            }
            finally
            {
                site.Stop();
                node.Stop();
                other.Stop();
            }
        }

        [Fact]
        public void AWrongSharedKeyEndsFalse()
        {
            var site = Listen("127.0.0.31", "wa7");
            var node = Listen("127.0.0.32", "wa7");
            try
            {
                // Both servers hold wa7, so only the key mismatch can make this false.
                Assert.False(Unregister("127.0.0.31", "wrong key", "127.0.0.32"));
            }
            finally
            {
                site.Stop();
                node.Stop();
            }
        }

        [Fact]
        public void AesRoundTripsAndAWrongKeyFails()
        {
            string cipher = AesEncryptor.Encrypt("http://host:6080/x/unregister", "key one");
            Assert.Equal("http://host:6080/x/unregister", AesEncryptor.Decrypt(cipher, "key one"));
            // Encrypting the same text twice gives different ciphertext.
            Assert.NotEqual(cipher, AesEncryptor.Encrypt("http://host:6080/x/unregister", "key one"));
            string wrong;
            // A wrong key may either throw or yield other text; in both cases it must not give
            // back the plaintext.
            try
            {
                wrong = AesEncryptor.Decrypt(cipher, "key two");
            }
            catch (CryptographicException)
            {
                wrong = null;
            }
            Assert.NotEqual("http://host:6080/x/unregister", wrong);
        }
    }
}
