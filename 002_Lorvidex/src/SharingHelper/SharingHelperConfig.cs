/*
 * Loads the component's small text files under a byte cap, decodes them as strict UTF-8 with no CR
 * or NUL characters, and validates each field, throwing InvalidDataException with a readable
 * message on the first problem. Consent parses the four-line record, checks the version, the hash
 * and key shapes, and an acceptance time that is not in the future, keeping the fraction down to
 * the nanosecond. Read adds the enable-flag and peer-identity checks on top of Consent. Enable
 * calls Consent alone, before the flag exists, while Retry calls the full Read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorvidex.SharingHelper {

  // Reads the component's configuration: the enable flag, the household's consent record and the peer
  // identity. Anything missing or out of form is an InvalidDataException whose message a person can read.
  //
  // The consent record is four lines, each "name=value", in this order:
  //   version=<consent version>  text_sha256=<hash of the consent text>  public_key=<base64, 32 bytes>
  //   accepted_at=<UTC time, yyyy-MM-ddTHH:mm:ss with up to nine fraction digits, then Z>
  // The peer identity is one line: the peer's public key, base64 of 32 bytes.
  internal static class SharingHelperConfig {
    /// <summary>
    /// Line one of the record must equal this string exactly. Any other value is refused as a
    /// different version of the terms.
    /// </summary>
    internal const string ConsentVersion = "lorvidex-us-sharing-2026-09-11-v1";
    /// <summary>
    /// Empty files and files over 2048 bytes are refused from their length alone, before any bytes
    /// are read.
    /// </summary>
    private const int MaxFileBytes = 2048;
    /// <summary>
    /// The array's order is the required order of the record's lines, and its length is the
    /// required line count.
    /// </summary>
    private static readonly string[] ConsentFields = { "version", "text_sha256", "public_key", "accepted_at" };

    /// <summary>
    /// The flag is checked first, so a missing flag is reported ahead of any consent or identity
    /// problem.
    /// </summary>
    internal static ResidentialConsentAcceptanceRecord Read(SharingHelperPaths paths) {
      byte[] flag = Load(paths.EnableFlag, "the enable flag");
      if (!SharingRetryPolicy.ValidFlag(flag, DateTimeOffset.UtcNow)) {
        throw new InvalidDataException("the enable flag is not in the expected form");
      }
      ResidentialConsentAcceptanceRecord consent = Consent(paths);
      // TrimEnd removes every trailing newline, so "KEY\n" passes. A newline inside the value
      // changes its length and fails Key.
      string identity = Text(Load(paths.IdentityFile, "the peer identity"), "the peer identity").TrimEnd('\n');
      if (!Key(identity)) {
        throw new InvalidDataException("the peer identity is not a public key");
      }
      return consent;
    }

    internal static ResidentialConsentAcceptanceRecord Consent(SharingHelperPaths paths) {
      // Trailing newlines are trimmed before splitting. A blank line in the middle still produces
      // an extra element, and the count check then rejects the record.
      string[] lines = Text(Load(paths.ConsentFile, "the consent record"), "the consent record").TrimEnd('\n').Split('\n');
      string[] values = new string[ConsentFields.Length];
      if (lines.Length != ConsentFields.Length) {
        throw new InvalidDataException("the consent record does not hold exactly its four fields");
      }
      for (int i = 0; i < lines.Length; i++) {
        // Only the first "name=" prefix is removed, so a value may itself contain '=', as base64
        // padding does.
        if (!lines[i].StartsWith(ConsentFields[i] + "=", StringComparison.Ordinal)) {
          throw new InvalidDataException("the consent record's line " + (i + 1) + " is not its " + ConsentFields[i]);
        }
        values[i] = lines[i].Substring(ConsentFields[i].Length + 1);
      }
      if (values[0] != ConsentVersion) {
        throw new InvalidDataException("the consent record is for another version of the sharing terms");
      }
      // \A and \z anchor the whole value, so uppercase hex, 63 or 65 digits, or trailing text all
      // fail.
      if (!Regex.IsMatch(values[1], "\\A[0-9a-f]{64}\\z")) {
        throw new InvalidDataException("the consent record's text hash is not a SHA-256 hash");
      }
      if (!Key(values[2])) {
        throw new InvalidDataException("the consent record's public key is not a public key");
      }
      // Group 1 is the time down to seconds, and the optional group 2 holds one to nine fraction
      // digits.
      Match time = Regex.Match(values[3], "\\A([0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2})(?:\\.([0-9]{1,9}))?Z\\z");
      DateTimeOffset seconds;
      // TryParseExact also rejects impossible dates, for example month 13. The two styles yield a
      // zero-offset UTC value.
      if (!time.Success || !DateTimeOffset.TryParseExact(time.Groups[1].Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
          DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out seconds)) {
        throw new InvalidDataException("the consent record's acceptance time is not a UTC time");
      }
      // Padding on the right turns the fraction into nanoseconds: ".5" becomes "500000000", which
      // is 500,000,000 ns.
      long nanoseconds = time.Groups[2].Success ? long.Parse(time.Groups[2].Value.PadRight(9, '0'), CultureInfo.InvariantCulture) : 0;
      // A tick is 100 ns. For ".123456789" this adds 1,234,567 ticks, and the remaining 89 ns go
      // to the record as its final argument.
      DateTimeOffset accepted = seconds.AddTicks(nanoseconds / 100);
      // The check compares against the current clock with no tolerance, so a time even slightly
      // ahead of this machine's clock is refused.
      if (accepted > DateTimeOffset.UtcNow) {
        throw new InvalidDataException("the consent record's acceptance time is in the future");
      }
      // The record keeps the raw acceptance text as well as the parsed time, so the original
      // string is not rebuilt from the DateTimeOffset.
      return new ResidentialConsentAcceptanceRecord(values[0], values[1], values[2], values[3], accepted, (int)(nanoseconds % 100));
    }

    /// <summary>
    /// Every failure to read, including access denial, surfaces as InvalidDataException, which
    /// callers catch as "not ready" or "not permitted".
    /// </summary>
    private static byte[] Load(string path, string name) {
      try {
        FileInfo file = new FileInfo(path);
        if (!file.Exists) {
          throw new InvalidDataException(name + " is missing");
        }
        if (file.Length < 1 || file.Length > MaxFileBytes) {
          throw new InvalidDataException(name + " is empty or too large");
        }
        return File.ReadAllBytes(path);
      } catch (IOException error) {
        throw new InvalidDataException(name + " could not be read (" + error.Message + ")");
      } catch (UnauthorizedAccessException) {
        throw new InvalidDataException(name + " could not be read");
      }
    }

    private static string Text(byte[] bytes, string name) {
      try {
        // throwOnInvalid is true, so malformed UTF-8 raises DecoderFallbackException. GetString
        // does not strip a byte-order mark, so a leading BOM stays in the text and later fails a
        // prefix or key check.
        string text = new UTF8Encoding(false, true).GetString(bytes);
        // Any CR is refused, so a file with CRLF line endings is rejected as not plain text.
        if (text.IndexOf('\r') >= 0 || text.IndexOf('\0') >= 0) {
          throw new InvalidDataException(name + " is not plain text");
        }
        return text;
      } catch (DecoderFallbackException) {
        throw new InvalidDataException(name + " is not plain text");
      }
    }

    /// <summary>
    /// 32 bytes encode to 44 base64 characters with one '=' of padding. The length test runs first,
    /// and decoding then rejects any 44 characters that do not give exactly 32 bytes.
    /// </summary>
    private static bool Key(string value) {
      if (value == null || value.Length != 44) {
        return false;
      }
      try {
        return Convert.FromBase64String(value).Length == 32;
      } catch (FormatException) {
        return false;
      }
    }
  }
}
