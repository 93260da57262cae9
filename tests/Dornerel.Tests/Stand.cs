/*
 * Shared fixtures for the TradeAPI tests. A lazily built ServerHost is created once and reused by
 * every test class that reads Stand.Host. A disposable self-signed user certificate lives in the
 * current user's My store for the duration of a using block. A recorder collects every TradeAPI
 * event so a test can block, for at most five seconds, until a matching event has arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Dornerel.API.Client.Stock.TradeAPI;
using Dornerel.API.Client.Stock.TradeAPI.RetunClass;
using Dornerel.Stubs.Servers;
using Xunit;

namespace Dornerel.Tests
{
    /// <summary>
    /// The stand-in servers, started once for the whole test run.
    /// </summary>
    static class Stand
    {
        /// <summary>
        /// Lazy builds the host only on first access. Its default thread-safe mode makes concurrent
        /// first reads share one instance.
        /// </summary>
        static readonly Lazy<ServerHost> host = new Lazy<ServerHost>(() => new ServerHost());

        public static ServerHost Host => host.Value;
    }

    /// <summary>
    /// A test user's own certificate (CN=id, OU=DORNERELS, with its private key) in the current user's
    /// My store, removed again on Dispose.
    /// </summary>
    sealed class TestCertificate : IDisposable
    {
        readonly X509Certificate2 cert;

        public TestCertificate(string id, DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest($"CN={id}, OU=DORNERELS", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The self-signed certificate is exported to PKCS#12 and reloaded as exportable,
                // so the copy added to the store carries its private key. The temporary
                // certificate is then disposed.
                using (var created = request.CreateSelfSigned(notBefore, notAfter))
                    cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
            }
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }

        /// <summary>
        /// The certificate is valid from one day ago until one year ahead, so it is current
        /// whenever the test runs.
        /// </summary>
        public static TestCertificate Valid(string id) => new TestCertificate(id, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
            cert.Dispose();
        }
    }

    /// <summary>
    /// Every event a TradeAPI raises, with bounded waits for the one a test expects.
    /// </summary>
    sealed class Recorder
    {
        readonly List<object> events = new List<object>();

        public Recorder(TradeAPI api)
        {
            // Socket status is stored as a "way:message" string so Wait(string) can match on its
            // text. Order reports keep only the result object.
            api.SocketStatusEvent += (way, msg) => Add($"{way}:{msg}");
            api.GeneralEvent += Add;
            api.BulletinEvent += Add;
            api.OrderReportEvent += (result, msg) => Add(result);
        }

        void Add(object e)
        {
            lock (events)
            {
                events.Add(e);
                // PulseAll wakes every blocked Wait call so it rescans the list.
                Monitor.PulseAll(events);
            }
        }

        /// <summary>
        /// Scans all events recorded so far, including those raised before the call, for the first
        /// one of type T that matches. Otherwise it waits out the remaining time. Five seconds
        /// after the call, the test fails with a list of every event seen.
        /// </summary>
        public T Wait<T>(Func<T, bool> match)
        {
            var until = DateTime.Now.AddSeconds(5);
            lock (events)
            {
                while (true)
                {
                    var found = events.OfType<T>().FirstOrDefault(match);
                    if (found != null) return found;
                    var left = until - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero, $"no such event; seen: {string.Join(" / ", events)}");
                    // Monitor.Wait releases the lock while it waits, which lets Add run on the
                    // event threads.
                    Monitor.Wait(events, left);
                }
            }
        }

        public string Wait(string text) => Wait<string>(e => e.Contains(text));

        public OrderResult Report(Func<ExecutionReport, bool> match) => Wait<OrderResult>(r => r.ExcReport != null && match(r.ExcReport));
    }
}
