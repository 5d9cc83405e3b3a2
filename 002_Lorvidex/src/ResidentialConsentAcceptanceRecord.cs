/*
 * Holds one household's accepted consent as read-only fields that only the constructor sets: a
 * version, a text hash, a public key, the acceptance time both as text and as a DateTimeOffset,
 * and a sub-tick remainder.
 */
using System;

namespace Lorvidex {

  // A household's agreement to residential exit sharing.
  internal sealed class ResidentialConsentAcceptanceRecord {
    internal readonly string Version;
    internal readonly string TextSha256;
    internal readonly string PublicKey;
    internal readonly string AcceptedAtText;
    internal readonly DateTimeOffset AcceptedAtUtc;
    internal readonly int SubTickNanoseconds;

    internal ResidentialConsentAcceptanceRecord(string version, string hash, string key, string text,
      DateTimeOffset at, int remainder) {
      Version = version;
      TextSha256 = hash;
      PublicKey = key;
      AcceptedAtText = text;
      AcceptedAtUtc = at;
      SubTickNanoseconds = remainder;
    }
  }
}
