/*
 * Fixed, side-effect-free checks for hash strings, HTTPS endpoints and four-part versions, which
 * reject bad input by returning false or throwing Rejected, plus a lowercase hex encoder.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UpdateTransportSpike
{
    /// <summary>Deterministic security rules. Timer and UI are deliberately absent.</summary>
    internal static class Rules
    {
        public static bool IsHash(string text)
        {
            if (text == null || text.Length != 64) return false;
            // Uppercase hex digits are refused, which matches the output of Hex.
            foreach (char c in text) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        public static Uri Endpoint(string text)
        {
            Uri u;
            if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out u) ||
                u.Scheme != "https" || u.Port != 443 || !string.IsNullOrEmpty(u.UserInfo) ||
                !string.IsNullOrEmpty(u.Fragment) || !string.IsNullOrEmpty(u.Query) ||
                u.AbsoluteUri != text || u.HostNameType != UriHostNameType.Dns) throw new Rejected("invalid_endpoint");
            return u;
        }

        public static Version Version(string text)
        {
            if (text == null) throw new Rejected("invalid_version");
            string[] parts = text.Split('.');
            if (parts.Length != 4) throw new Rejected("invalid_version");
            int[] values = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (parts[i].Length == 0 || (parts[i].Length > 1 && parts[i][0] == '0')) throw new Rejected("invalid_version");
                foreach (char c in parts[i]) if (c < '0' || c > '9') throw new Rejected("invalid_version");
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]) || values[i] > 65535) throw new Rejected("invalid_version");
            }
            return new Version(values[0], values[1], values[2], values[3]);
        }

        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
