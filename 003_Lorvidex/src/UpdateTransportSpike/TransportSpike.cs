/*
 * Checks an update feed and downloads a package through an injected IUpdateTransport, accepting
 * data only after layered checks. Check requests the policy's feed, validates the response
 * headers, reads a size-capped body, parses it with StrictFlatJson and returns metadata only when
 * its version is newer than the installed one. Download re-validates that metadata, streams the
 * package into a private staging directory while hashing it, and promotes the file to a candidate
 * only after length and SHA-256 both match. Both methods share ValidateResponse and ReadBody, and
 * each run is bounded by a linked token that also fires after the policy timeout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace UpdateTransportSpike {
public sealed class UpdateClient {
	private readonly IUpdateTransport transport;
	public UpdateClient(IUpdateTransport transport) {
		if (transport == null) throw new ArgumentNullException("transport");
		this.transport = transport;
	}
	/// <summary>Returns metadata when it can replace the installed product; null when no update exists.</summary>
	public UpdateMetadata Check(UpdatePolicy policy, string installedVersion, CancellationToken cancellation) {
		PolicySnapshot configuration = new PolicySnapshot(policy);
		Rules.Version(installedVersion); // The feed is never compared with an unproven installed value.
		// The linked source cancels when either the caller's token fires or the policy timeout
		// elapses; it is disposed in the finally below.
		CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		try {
			attempt.CancelAfter(configuration.TimeoutMilliseconds);
			CancellationToken stop = attempt.Token;
			stop.ThrowIfCancellationRequested();
			UpdateRequest request = new UpdateRequest(configuration.Feed, installedVersion, "application/json");
			using (UpdateResponse response = transport.Open(request, stop)) {
				ValidateResponse(response, request);
				// A declared length over the limit fails before any body is read; an undeclared
				// length of -1 passes here and is capped by ReadFeed instead.
				if (response.ContentLength > configuration.MaximumFeedBytes) throw new Rejected("feed_too_large");
				// Parameters after the media type are dropped, so "application/json;
				// charset=utf-8" becomes "application/json"; a missing header becomes an empty
				// string and is refused on the next line.
				string type = response.ContentType == null ? "" : response.ContentType.Split(';')[0].Trim();
				if (!string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase)) throw new Rejected("invalid_feed_type");
				byte[] bytes = ReadFeed(response.Body, configuration.MaximumFeedBytes, stop);
				// When the server declared a length, the bytes actually read must match it
				// exactly; -1 means undeclared and skips this check.
				if (response.ContentLength >= 0 && response.ContentLength != bytes.Length) throw new Rejected("feed_length_mismatch");
				Dictionary<string, object> fields = StrictFlatJson.Read(bytes);
				// The parser already refuses duplicate keys, so a count of five with all five
				// names present means no extra key exists.
				if (fields.Count != 5 || !fields.ContainsKey("schema") || !fields.ContainsKey("version") || !fields.ContainsKey("packageUrl") || !fields.ContainsKey("size") || !fields.ContainsKey("sha256")) throw new Rejected("invalid_feed_fields");
				// The parser yields only long or string values, so these checks pin each field's
				// JSON kind, and schema must be the number 1.
				if (!(fields["schema"] is long) || (long)fields["schema"] != 1 || !(fields["size"] is long) || !(fields["version"] is string) || !(fields["sha256"] is string) || !(fields["packageUrl"] is string)) throw new Rejected("invalid_feed_types");
				UpdateMetadata metadata = new UpdateMetadata((string)fields["version"], (long)fields["size"], (string)fields["sha256"], (string)fields["packageUrl"]);
				ValidateMetadata(configuration, metadata);
				stop.ThrowIfCancellationRequested();
				return Rules.Version(metadata.Version) <= Rules.Version(installedVersion) ? null : metadata;
			}
		} finally { attempt.Dispose(); }
	}
	/// <summary>Downloads and verifies exact bytes before making them an independent candidate entity.</summary>
	public DownloadedCandidate Download(UpdatePolicy policy, string installedVersion, UpdateMetadata metadata, string stagingRoot, CancellationToken cancellation) {
		PolicySnapshot configuration = new PolicySnapshot(policy);
		ValidateMetadata(configuration, metadata);
		// Unlike Check, a version that is not newer throws here instead of producing null.
		if (Rules.Version(metadata.Version) <= Rules.Version(installedVersion)) throw new Rejected("version_not_newer");
		CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		try {
		attempt.CancelAfter(configuration.TimeoutMilliseconds);
		CancellationToken stop = attempt.Token;
		stop.ThrowIfCancellationRequested();
		string root = StageFiles.ValidateRoot(stagingRoot);
		// Stays null until the staging directory exists, which tells the catch block whether there
		// is anything to clean up.
		string directory = null;
		try {
			UpdateRequest request = new UpdateRequest(new Uri(metadata.PackageUrl), installedVersion, "application/octet-stream");
			using (UpdateResponse response = transport.Open(request, stop)) {
				ValidateResponse(response, request);
				// An undeclared length of -1 never equals metadata.Length, which ValidateMetadata
				// keeps at 1 or more, so the package must announce its exact size.
				if (response.ContentLength != metadata.Length) throw new Rejected("package_length_mismatch");
				// After this transition content remains in an unpredictable private child; stable names come only from final staging.
				stop.ThrowIfCancellationRequested();
				directory = StageFiles.Create(root);
				string partial = Path.Combine(directory, "payload.partial");
				string candidate = Path.Combine(directory, "payload.candidate");
				using (SHA256 digest = SHA256.Create())
				using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.SequentialScan)) {
					byte[] buffer = new byte[65536];
					long total = 0;
					while (true) {
						int count = ReadBody(response.Body, buffer, stop);
						if (count == 0) break;
						// Written as a subtraction to avoid overflow: with Length 100, total 90
						// and count 20, 90 > 80 refuses before those 20 bytes are written or
						// hashed.
						if (total > metadata.Length - count) throw new Rejected("package_oversize");
						output.Write(buffer, 0, count);
						digest.TransformBlock(buffer, 0, count, buffer, 0);
						total += count;
					}
					if (total != metadata.Length) throw new Rejected("package_truncated");
					digest.TransformFinalBlock(new byte[0], 0, 0);
					// Compared as strings with ==, so metadata.Sha256 must match the exact text
					// form Rules.Hex produces.
					if (Rules.Hex(digest.Hash) != metadata.Sha256) throw new Rejected("package_hash_mismatch");
					stop.ThrowIfCancellationRequested();
					// Flushes operating system buffers to disk while the stream is still open,
					// before the file is moved to its candidate name.
					output.Flush(true);
				}
				stop.ThrowIfCancellationRequested();
				StageFiles.Complete(partial, candidate);
				stop.ThrowIfCancellationRequested();
				return new DownloadedCandidate(directory, candidate, metadata);
			}
		} catch {
			// The private directory has not been exposed through stable staging names.
			if (directory != null) StageFiles.Cleanup(directory);
			// Bare throw rethrows the original exception with its stack trace, including an
			// OperationCanceledException from the token.
			throw;
		}
		} finally { attempt.Dispose(); }
	}
	/// <summary>
	/// Shared by Check and Download, so metadata from the feed or from a caller passes the same
	/// version, allowed-package, size and hash checks.
	/// </summary>
	private static void ValidateMetadata(PolicySnapshot configuration, UpdateMetadata metadata) {
		if (metadata == null) throw new Rejected("missing_metadata");
		Rules.Version(metadata.Version);
		Uri package = Rules.Endpoint(metadata.PackageUrl);
		if (!configuration.Packages.Contains(package.AbsoluteUri)) throw new Rejected("package_not_allowed");
		// The size must lie between 1 and the policy maximum, inclusive.
		if (metadata.Length < 1 || metadata.Length > configuration.MaximumPackageBytes) throw new Rejected("invalid_package_size");
		if (!Rules.IsHash(metadata.Sha256)) throw new Rejected("invalid_hash");
	}
	private static void ValidateResponse(UpdateResponse response, UpdateRequest request) {
		if (response == null || response.Body == null || !response.Body.CanRead) throw new Rejected("invalid_response");
		if (response.Status != 200) throw new Rejected("unexpected_http_status");
		// The effective URI must equal the requested one exactly, so a response that ended
		// somewhere else, such as after a redirect, is refused.
		if (response.EffectiveUri == null || response.EffectiveUri.AbsoluteUri != request.Endpoint.AbsoluteUri) throw new Rejected("unexpected_response_origin");
		if (!string.IsNullOrEmpty(response.ContentEncoding)) throw new Rejected("encoded_response_rejected");
		// -1 is the only negative value allowed and marks an undeclared length.
		if (response.ContentLength < -1) throw new Rejected("invalid_content_length");
	}
	private static byte[] ReadFeed(Stream stream, int maximum, CancellationToken token) {
		using (MemoryStream values = new MemoryStream()) {
			byte[] chunk = new byte[4096];
			while (true) {
				int count = ReadBody(stream, chunk, token);
				if (count == 0) break;
				// Overflow-free cap: with maximum 10000, 9000 bytes held and 2000 just read, 9000
				// > 8000 refuses the chunk.
				if (values.Length > maximum - count) throw new Rejected("feed_too_large");
				values.Write(chunk, 0, count);
			}
			return values.ToArray();
		}
	}
	/// <summary>
	/// Checks the token before and after every read; when a read throws an I/O, web or
	/// disposed-object error after cancellation, OperationCanceledException surfaces instead,
	/// otherwise the original error propagates.
	/// </summary>
	private static int ReadBody(Stream stream, byte[] buffer, CancellationToken token) {
		token.ThrowIfCancellationRequested();
		int count;
		try { count = stream.Read(buffer, 0, buffer.Length); }
		catch (IOException) { token.ThrowIfCancellationRequested(); throw; }
		catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
		catch (ObjectDisposedException) { token.ThrowIfCancellationRequested(); throw; }
		token.ThrowIfCancellationRequested();
		return count;
	}
}

/// <summary>
/// Parses exactly one flat JSON object whose values are strings or non-negative integers; nesting,
/// arrays, booleans, null, signs, fractions and exponents all fail.
/// </summary>
internal static class StrictFlatJson {
	public static Dictionary<string, object> Read(byte[] bytes) { return new Parser(bytes).Object(); }
	private sealed class Parser {
		private readonly string text;
		private int at;
		public Parser(byte[] bytes) {
			// The throwing decoder refuses invalid UTF-8; a leading byte order mark stays in the
			// text as a character and then fails the opening-brace check.
			try { text = new UTF8Encoding(false, true).GetString(bytes); }
			catch (DecoderFallbackException) { throw new Rejected("invalid_json_utf8"); }
		}
		private void Space() { while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++; }
		private char Take() { if (at >= text.Length) throw new Rejected("invalid_json"); return text[at++]; }
		private void Expect(char wanted) { Space(); if (Take() != wanted) throw new Rejected("invalid_json"); }
		private string String() {
			Expect('"');
			StringBuilder b = new StringBuilder();
			while (true) {
				char c = Take();
				if (c == '"') break;
				if (c < 0x20) throw new Rejected("invalid_json");
				if (c == '\\') {
					c = Take();
					switch (c) {
						case '"': case '\\': case '/': b.Append(c); break;
						case 'b': b.Append('\b'); break;
						case 'f': b.Append('\f'); break;
						case 'n': b.Append('\n'); break;
						case 'r': b.Append('\r'); break;
						case 't': b.Append('\t'); break;
						case 'u':
							int value = 0;
							for (int i = 0; i < 4; i++) {
								char d = Take(); int n;
								if (d >= '0' && d <= '9') n = d - '0';
								else if (d >= 'a' && d <= 'f') n = d - 'a' + 10;
								else if (d >= 'A' && d <= 'F') n = d - 'A' + 10;
								else throw new Rejected("invalid_json");
								value = value * 16 + n;
							}
							b.Append((char)value);
							break;
						default: throw new Rejected("invalid_json");
					}
				} else b.Append(c);
			}
			string result = b.ToString();
			for (int i = 0; i < result.Length; i++) {
				if (char.IsSurrogate(result[i])) {
					// The ++i consumes the low half so it is not examined again as a lone
					// surrogate.
					if (char.IsHighSurrogate(result[i]) && i + 1 != result.Length && char.IsLowSurrogate(result[++i])) continue;
					throw new Rejected("invalid_json_surrogate");
				}
			}
			return result;
		}
		private object Value() {
			Space();
			if (at < text.Length && text[at] == '"') return String();
			int start = at;
			while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
			// A leading zero is allowed only as the single digit 0, so 01 is refused.
			if (at == start || (at - start > 1 && text[start] == '0')) throw new Rejected("invalid_json_number");
			long result;
			// NumberStyles.None refuses signs and whitespace, and values above long.MaxValue fail
			// TryParse, turning overflow into a refusal.
			if (!long.TryParse(text.Substring(start, at - start), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out result)) throw new Rejected("invalid_json_number");
			return result;
		}
		public Dictionary<string, object> Object() {
			Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
			Expect('{'); Space();
			if (at < text.Length && text[at] == '}') at++;
			else while (true) {
				string key = String(); Expect(':'); object value = Value();
				// Key comparison is ordinal, so Version and version are distinct keys.
				if (result.ContainsKey(key)) throw new Rejected("duplicate_json_key");
				result.Add(key, value); Space();
				char c = Take(); if (c == '}') break; if (c != ',') throw new Rejected("invalid_json");
			}
			// Only whitespace may follow the closing brace.
			Space(); if (at != text.Length) throw new Rejected("trailing_json"); return result;
		}
	}
}
}
