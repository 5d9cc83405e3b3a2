using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateTransportSpike
{
    /// <summary>Opaque client. Every operation uses the supplied opt-in policy snapshot and cancellation token.</summary>
    public sealed class UpdateClient
    {
        private readonly IUpdateTransport transport;

        public UpdateClient(IUpdateTransport transport)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            this.transport = transport;
        }

        public UpdateMetadata Check(UpdatePolicy policy, string installedVersion, CancellationToken cancellation)
        {
            PolicySnapshot config = new PolicySnapshot(policy); Rules.Version(installedVersion);
            using (var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                scope.CancelAfter(config.TimeoutMilliseconds);
                var operation = scope.Token; operation.ThrowIfCancellationRequested();
                var request = new UpdateRequest(config.Feed, installedVersion, "application/json");
                using (var response = transport.Open(request, operation))
                {
                    ValidateResponse(response, request);
                    if (response.ContentLength > config.MaximumFeedBytes) throw new Rejected("feed_too_large");
                    string type = response.ContentType == null ? "" : response.ContentType.Split(';')[0].Trim();
                    if (!string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase)) throw new Rejected("invalid_feed_type");
                    byte[] bytes = ReadFeed(response.Body, config.MaximumFeedBytes, operation);
                    if (response.ContentLength >= 0 && response.ContentLength != bytes.Length) throw new Rejected("feed_length_mismatch");
                    var fields = StrictFlatJson.Read(bytes);
                    if (fields.Count != 5 || !fields.ContainsKey("schema") || !fields.ContainsKey("version") ||
                        !fields.ContainsKey("packageUrl") || !fields.ContainsKey("size") || !fields.ContainsKey("sha256")) throw new Rejected("invalid_feed_fields");
                    if (!(fields["schema"] is long) || (long)fields["schema"] != 1 || !(fields["size"] is long) ||
                        !(fields["version"] is string) || !(fields["sha256"] is string) || !(fields["packageUrl"] is string)) throw new Rejected("invalid_feed_types");
                    var metadata = new UpdateMetadata((string)fields["version"], (long)fields["size"],
                        (string)fields["sha256"], (string)fields["packageUrl"]);
                    ValidateMetadata(config, metadata); operation.ThrowIfCancellationRequested();
                    return Rules.Version(metadata.Version) <= Rules.Version(installedVersion) ? null : metadata;
                }
            }
        }

        public DownloadedCandidate Download(UpdatePolicy policy, string installedVersion, UpdateMetadata metadata,
            string stagingRoot, CancellationToken cancellation)
        {
            PolicySnapshot config = new PolicySnapshot(policy);
            ValidateMetadata(config, metadata);
            if (Rules.Version(metadata.Version) <= Rules.Version(installedVersion)) throw new Rejected("version_not_newer");
            using (var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                scope.CancelAfter(config.TimeoutMilliseconds);
                var operation = scope.Token; operation.ThrowIfCancellationRequested();
                string root = StageFiles.ValidateRoot(stagingRoot); string directory = null;
                try
                {
                    var request = new UpdateRequest(new Uri(metadata.PackageUrl), installedVersion, "application/octet-stream");
                    using (var response = transport.Open(request, operation))
                    {
                        ValidateResponse(response, request);
                        if (response.ContentLength != metadata.Length) throw new Rejected("package_length_mismatch");
                        operation.ThrowIfCancellationRequested();
                        directory = StageFiles.Create(root);
                        string partial = Path.Combine(directory, "payload.partial");
                        string final = Path.Combine(directory, "payload.candidate");
                        using (var sha = SHA256.Create())
                        using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.SequentialScan))
                        {
                            byte[] buffer = new byte[65536]; long total = 0;
                            while (true)
                            {
                                int count = ReadBody(response.Body, buffer, operation);
                                if (count == 0) break;
                                if (total > metadata.Length - count) throw new Rejected("package_oversize");
                                output.Write(buffer, 0, count); sha.TransformBlock(buffer, 0, count, buffer, 0);
                                total += count;
                            }
                            if (total != metadata.Length) throw new Rejected("package_truncated");
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            if (Rules.Hex(sha.Hash) != metadata.Sha256) throw new Rejected("package_hash_mismatch");
                            operation.ThrowIfCancellationRequested(); output.Flush(true);
                        }
                        operation.ThrowIfCancellationRequested();
                        StageFiles.Complete(partial, final);
                        operation.ThrowIfCancellationRequested();
                        return new DownloadedCandidate(directory, final, metadata);
                    }
                }
                catch
                {
                    if (directory != null) StageFiles.Cleanup(directory);
                    throw;
                }
            }
        }

        private static void ValidateMetadata(PolicySnapshot configuration, UpdateMetadata metadata)
        {
            if (metadata == null) throw new Rejected("missing_metadata");
            Rules.Version(metadata.Version);
            Uri package = Rules.Endpoint(metadata.PackageUrl);
            if (!configuration.Packages.Contains(package.AbsoluteUri)) throw new Rejected("package_not_allowed");
            if (metadata.Length < 1 || metadata.Length > configuration.MaximumPackageBytes) throw new Rejected("invalid_package_size");
            if (!Rules.IsHash(metadata.Sha256)) throw new Rejected("invalid_hash");
        }

        private static void ValidateResponse(UpdateResponse response, UpdateRequest request)
        {
            if (response == null || response.Body == null || !response.Body.CanRead) throw new Rejected("invalid_response");
            if (response.Status != 200) throw new Rejected("unexpected_http_status");
            if (response.EffectiveUri == null || response.EffectiveUri.AbsoluteUri != request.Endpoint.AbsoluteUri) throw new Rejected("unexpected_response_origin");
            if (!string.IsNullOrEmpty(response.ContentEncoding)) throw new Rejected("encoded_response_rejected");
            if (response.ContentLength < -1) throw new Rejected("invalid_content_length");
        }

        private static byte[] ReadFeed(Stream stream, int maximum, CancellationToken token)
        {
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                while (true)
                {
                    int count = ReadBody(stream, buffer, token);
                    if (count == 0) break;
                    if (output.Length > maximum - count) throw new Rejected("feed_too_large");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }

        private static int ReadBody(Stream stream, byte[] buffer, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int count;
            try { count = stream.Read(buffer, 0, buffer.Length); }
            catch (System.IO.IOException) { token.ThrowIfCancellationRequested(); throw; }
            catch (System.Net.WebException) { token.ThrowIfCancellationRequested(); throw; }
            catch (System.ObjectDisposedException) { token.ThrowIfCancellationRequested(); throw; }
            token.ThrowIfCancellationRequested(); return count;
        }
    }

    internal static class StrictFlatJson
    {
        public static System.Collections.Generic.Dictionary<string, object> Read(byte[] bytes)
        {
            return new Parser(bytes).Object();
        }

        private sealed class Parser
        {
            private readonly string text;

            private int at;

            public Parser(byte[] bytes)
            {
                // A JavaScript/.NET string may contain a lone surrogate, which .NET UTF-8 encoders replace.
                // Feed metadata must decline such input instead of laundering it into a different version/URL/hash.
                try { text = new System.Text.UTF8Encoding(false, true).GetString(bytes); }
                catch (System.Text.DecoderFallbackException) { throw new Rejected("invalid_json_utf8"); }
            }

            private void Space()
            {
                while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++;
            }

            private char Take()
            {
                if (at >= text.Length) throw new Rejected("invalid_json");
                return text[at++];
            }

            private void Expect(char wanted)
            {
                Space();
                if (Take() != wanted) throw new Rejected("invalid_json");
            }

            private string String()
            {
                Expect('\"'); StringBuilder value = new StringBuilder();
                while (true)
                {
                    char c = Take();
                    if (c == '\"') break;
                    if (c < ' ') throw new Rejected("invalid_json");
                    if (c != '\\') { value.Append(c); continue; }
                    c = Take();
                    switch (c)
                    {
                        case '\"': case '/': case '\\': value.Append(c); break;
                        case 'b': value.Append('\u0008'); break;
                        case 'f': value.Append('\u000C'); break;
                        case 'n': value.Append('\n'); break;
                        case 'r': value.Append('\r'); break;
                        case 't': value.Append('\t'); break;
                        case 'u':
                            int code = 0;
                            for (int i = 0; i < 4; i++)
                            {
                                char x = Take(); int digit = x >= '0' && x <= '9' ? x - '0' : x >= 'a' && x <= 'f' ? x - 'a' + 10 : x >= 'A' && x <= 'F' ? x - 'A' + 10 : -1;
                                if (digit < 0) throw new Rejected("invalid_json"); code = code * 16 + digit;
                            }
                            value.Append((char)code); break;
                        default: throw new Rejected("invalid_json");
                    }
                }
                string result = value.ToString();
                for (int i = 0; i < result.Length; i++) if (char.IsSurrogate(result[i]))
                {
                    if (!char.IsHighSurrogate(result[i]) || i + 1 == result.Length || !char.IsLowSurrogate(result[++i])) throw new Rejected("invalid_json_surrogate");
                }
                return result;
            }

            private object Value()
            {
                Space();
                if (at < text.Length && text[at] == '\"') return String();
                int start = at; while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
                if (at == start || at - start > 1 && text[start] == '0') throw new Rejected("invalid_json_number");
                long number;
                if (!long.TryParse(text.Substring(start, at - start), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number)) throw new Rejected("invalid_json_number");
                return number;
            }

            public System.Collections.Generic.Dictionary<string, object> Object()
            {
                var result = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal);
                Expect('{'); Space();
                if (at < text.Length && text[at] == '}') { at++; }
                else while (true)
                {
                    string key = String(); Expect(':'); object value = Value();
                    if (result.ContainsKey(key)) throw new Rejected("duplicate_json_key");
                    result.Add(key, value); Space();
                    char next = Take(); if (next == '}') break; if (next != ',') throw new Rejected("invalid_json");
                }
                Space(); if (at != text.Length) throw new Rejected("trailing_json");
                return result;
            }
        }
    }
}
