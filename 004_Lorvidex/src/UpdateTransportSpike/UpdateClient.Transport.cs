/*
 * Opens one HTTPS GET to an update endpoint and returns its status, headers and body stream as an
 * UpdateResponse. Open checks the runtime TLS setup, revalidates the endpoint and installed
 * version, and builds an HttpWebRequest with redirects, proxy, credentials, cookies, caching,
 * keep-alive and decompression turned off. A cancellation registration aborts the request, and
 * error responses carried by WebException are still returned. Closing the response and removing
 * the registration go through ReleaseResponse, either when the returned UpdateResponse is disposed
 * or at once if Open throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Principal;
using System.Threading;

namespace UpdateTransportSpike
{
    public sealed class UpdateResponse : IDisposable
    {
        public readonly int Status;

        public readonly Uri EffectiveUri;

        public readonly long ContentLength;

        public readonly string ContentEncoding;

        public readonly string ContentType;

        public readonly Stream Body;

        /// <summary>
        /// This action runs after the body is disposed, even if disposing the body throws.
        /// </summary>
        private readonly Action dispose;

        public UpdateResponse(int status, Uri uri, long length, string encoding, string type, Stream body, Action finish = null)
        {
            Status = status; EffectiveUri = uri; ContentLength = length;
            ContentEncoding = encoding; ContentType = type; Body = body; dispose = finish;
        }

        public void Dispose()
        {
            try { if (Body != null) Body.Dispose(); }
            finally { if (dispose != null) dispose(); }
        }
    }

    public sealed class UpdateRequest
    {
        public readonly Uri Endpoint;

        public readonly string InstalledVersion;

        public readonly string Accept;

        public UpdateRequest(Uri endpoint, string installedVersion, string accept)
        {
            Endpoint = endpoint; InstalledVersion = installedVersion; Accept = accept;
        }
    }

    public interface IUpdateTransport
    {
        UpdateResponse Open(UpdateRequest request, CancellationToken cancellation);
    }

    /// <summary>HTTPS/1.1, no redirects, proxy, cookies, cache, authentication, or incoming decompression.</summary>
    public sealed class HttpsTransport : IUpdateTransport
    {
        /// <summary>
        /// Counts every call to Open, incremented atomically.
        /// </summary>
        internal static int OpenCallCount;

        public static void EnsureModernRuntime()
        {
            bool strongCrypto, systemTls;
            bool strongSet = AppContext.TryGetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", out strongCrypto);
            bool tlsSet = AppContext.TryGetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", out systemTls);
            // A switch counts as enabled only when it is explicitly set to false; if a switch is
            // absent, TryGetSwitch returns false and the check fails.
            ValidateRuntimePolicy(AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName, strongSet && !strongCrypto, tlsSet && !systemTls, ServicePointManager.SecurityProtocol, ServicePointManager.ServerCertificateValidationCallback != null);
        }

        internal static void ValidateRuntimePolicy(string target, bool strongCrypto, bool systemDefaultTls, SecurityProtocolType protocols, bool certificateOverride)
        {
            // The exact target framework string is required, so a process targeting any other
            // framework version is refused.
            if (target != ".NETFramework,Version=v4.8" || !strongCrypto || !systemDefaultTls) throw new Rejected("modern_tls_runtime_not_configured");
            // This is an equality test against SystemDefault, so setting any explicit protocol
            // flag refuses the request.
            if (protocols != SecurityProtocolType.SystemDefault) throw new Rejected("tls_protocol_override_rejected");
            // Any installed callback refuses the request, whatever that callback does.
            if (certificateOverride) throw new Rejected("certificate_validation_override_rejected");
        }

        public static HttpWebRequest CreateRequestForInspection(UpdateRequest input)
        {
            EnsureModernRuntime();
            // The return values are discarded; these calls are made only so that invalid input
            // throws before a request is built.
            Rules.Endpoint(input.Endpoint.AbsoluteUri); Rules.Version(input.InstalledVersion);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(input.Endpoint);
            req.Method = "GET"; req.Accept = input.Accept; req.Headers["X-Lorvidex-Version"] = input.InstalledVersion;
            req.AllowAutoRedirect = false; req.AutomaticDecompression = DecompressionMethods.None;
            req.CookieContainer = null; req.Credentials = null; req.UseDefaultCredentials = false; req.PreAuthenticate = false; req.Proxy = null;
            req.KeepAlive = false; req.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
            req.ImpersonationLevel = TokenImpersonationLevel.Anonymous;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // Fixed 15-second limits apply to getting the response and to each read or write on
            // the stream.
            req.Timeout = 15000; req.ReadWriteTimeout = 15000;
            return req;
        }

        public UpdateResponse Open(UpdateRequest request, CancellationToken cancellation)
        {
            Interlocked.Increment(ref OpenCallCount);
            RequestState state = new RequestState { request = CreateRequestForInspection(request) };
            // Registering before the blocking GetResponse lets cancellation abort it; if the token
            // is already cancelled, Register runs Abort at once and the next line throws.
            state.registration = cancellation.Register(state.Abort);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                try { state.response = (HttpWebResponse)state.request.GetResponse(); }
                catch (WebException error)
                {
                    // A status other than success still arrives as a response; the client refuses it.
                    state.response = error.Response as HttpWebResponse;
                    // An abort caused by cancellation surfaces here as a WebException, and
                    // checking the token first reports it as OperationCanceledException.
                    cancellation.ThrowIfCancellationRequested();
                    // With no response object, as with connection or TLS failures, the original
                    // WebException is rethrown.
                    if (state.response == null) throw;
                }
                HttpWebResponse response = state.response;
                // HttpWebResponse reports ContentLength as -1 when the header is absent, and that
                // value is passed through unchanged.
                return new UpdateResponse((int)response.StatusCode, response.ResponseUri, response.ContentLength,
                    response.ContentEncoding, response.ContentType, response.GetResponseStream(),
                    delegate { ReleaseResponse(state.CloseResponse, state.registration.Dispose); });
            }
            catch
            {
                // This cleanup also runs if GetResponseStream or the UpdateResponse constructor
                // throws, closing any response that was received.
                ReleaseResponse(state.CloseResponse, state.registration.Dispose);
                throw;
            }
        }

        private sealed class RequestState
        {
            public HttpWebRequest request;
            public CancellationTokenRegistration registration;
            public HttpWebResponse response;

            /// <summary>
            /// request is assigned before the registration is made, so Abort never sees null.
            /// </summary>
            public void Abort() { request.Abort(); }

            /// <summary>
            /// response stays null when GetResponse failed without a response.
            /// </summary>
            public void CloseResponse() { if (response != null) response.Close(); }
        }

        /// <summary>Stream close performs network I/O, while the token unregistration waits for native callbacks.
        /// Keep those steps independent regardless of which one faults.</summary>
        internal static void ReleaseResponse(Action close, Action unregister)
        {
            try { close(); }
            finally { unregister(); }
        }
    }
}
