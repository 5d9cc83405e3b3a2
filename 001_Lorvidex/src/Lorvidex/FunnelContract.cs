/*
 * Defines one measurement funnel's fixed identity and the rules for building and checking its
 * records: outgoing event payloads, installer source and receipt records, and an in-app event
 * state dictionary. Payload serializes through JavaScriptSerializer, while ReadFlat parses stored
 * bytes back with a strict flat-object reader and ParseSource/ParseReceipt add key-count and field
 * checks on top. AdoptSetupId turns a matching receipt into a reusable journey id, and
 * QueueAppEvent and DropPendingAppEvents move per-event flags inside the app state. Checks fail
 * through Require, which throws InvalidDataException with one generic message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Lorvidex {
    internal static class FunnelContract {
        internal const string Funnel = "funnel-20261008";
        internal const string Release = "1.1.20";
        internal const string Policy = "basic-funnel-v3-20261008";
        internal const string Endpoint = "https://telemetry.example/funnel-v3-events";
        internal static readonly DateTimeOffset EndsAt = new DateTimeOffset(2026, 11, 7, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Allowed source_cohort values, checked by Payload, NewAppState, SetupFunnelLogic.Source
        /// and CommonCore.
        /// </summary>
        internal static readonly string[] Cohorts = new[] { "reddit_text", "reddit_ocr", "google_pmax", "google_search", "microsoft_text", "microsoft_ocr", "direct_unknown" };
        /// <summary>
        /// Order matters: QueueAppEvent uses Skip(3) to keep the first three names out of in-app
        /// queuing.
        /// </summary>
        internal static readonly string[] Events = new[] { "setup_started", "setup_completed", "app_first_open", "sharing_offer_shown", "sharing_terms_shown", "sharing_accepted", "sharing_declined", "sharing_enable_failed", "enrollment_observed", "peer_ready_observed" };
        internal static readonly string[] Failures = new[] { "not_permitted", "unavailable", "failed", "unknown" };
        /// <summary>
        /// No byte-order mark on output, and throwOnInvalidBytes makes GetString in ReadFlat throw
        /// on malformed UTF-8 instead of substituting characters.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal static void Require(bool ok) { if (!ok) throw new InvalidDataException("Optional diagnostics data is unavailable."); }
        internal static bool IsUuid(string text) {
            // Accepts only the lowercase, hyphenated version-4 form: the third group must start
            // with 4 and the fourth with 8, 9, a or b, and \A and \z reject any surrounding text,
            // including a trailing newline.
            return text != null && Regex.IsMatch(text, @"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z");
        }
        /// <summary>
        /// True only strictly before EndsAt and for the exact Release string; the shown callers
        /// pass Release itself, so only the time check varies for them.
        /// </summary>
        internal static bool Eligible(DateTimeOffset now, string release) { return now < EndsAt && release == Release; }
        internal static byte[] Payload(string cohort, string id, string name, string failure) {
            Require(Cohorts.Contains(cohort) && IsUuid(id) && Events.Contains(name));
            var data = new Dictionary<string, object> { { "schema_version", 3 }, { "funnel_id", Funnel }, { "source_cohort", cohort }, { "app_version", Release }, { "measurement_policy_version", Policy }, { "journey_id", id }, { "event", name } };
            // failure_code appears only on sharing_enable_failed and defaults to unknown when
            // null; any other event given a failure code is rejected.
            if (name == "sharing_enable_failed") { Require(failure == null || Failures.Contains(failure)); data.Add("failure_code", failure ?? "unknown"); } else Require(failure == null);
            var bytes = Utf8.GetBytes(new JavaScriptSerializer().Serialize(data));
            Require(bytes.Length <= 1024);
            return bytes;
        }
        internal static string ParseSource(byte[] bytes) {
            return ParseSourceCore(bytes, false);
        }
        static string ParseSourceCore(byte[] bytes, bool priorSetupStorage) {
            // A source record holds exactly the five common keys, so an extra or missing field
            // fails here before the field checks run.
            var data = ReadFlat(bytes, 1024); Require(data.Count == 5);
            CommonCore(data, priorSetupStorage); return (string)data["source_cohort"];
        }
        internal static void Common(Dictionary<string, object> data) {
            CommonCore(data, false);
        }
        static void CommonCore(Dictionary<string, object> data, bool priorSetupStorage) {
            // ReadFlat yields numbers as long, so schema_version is compared with 3L. With
            // priorSetupStorage, app_version may also be one of the earlier releases listed, so
            // stored setup records from them still validate; other callers need the exact Release.
            Require(data.ContainsKey("schema_version") && Equals(data["schema_version"], 3L) &&
                data.ContainsKey("funnel_id") && Equals(data["funnel_id"], Funnel) &&
                data.ContainsKey("source_cohort") && data["source_cohort"] is string && Cohorts.Contains((string)data["source_cohort"]) &&
                data.ContainsKey("app_version") && (Equals(data["app_version"], Release) || (priorSetupStorage && (
                    Equals(data["app_version"], "1.1.7") || Equals(data["app_version"], "1.1.8") ||
                    Equals(data["app_version"], "1.1.9") || Equals(data["app_version"], "1.1.10") ||
                    Equals(data["app_version"], "1.1.11") || Equals(data["app_version"], "1.1.12") ||
                    Equals(data["app_version"], "1.1.13") || Equals(data["app_version"], "1.1.14") ||
                    Equals(data["app_version"], "1.1.15") || Equals(data["app_version"], "1.1.16") ||
                    Equals(data["app_version"], "1.1.17") || Equals(data["app_version"], "1.1.18") ||
                    Equals(data["app_version"], "1.1.19")))) &&
                data.ContainsKey("measurement_policy_version") && Equals(data["measurement_policy_version"], Policy));
        }
        internal static Dictionary<string, object> ParseReceipt(byte[] bytes) {
            return ParseReceiptCore(bytes, false);
        }
        internal static void ValidatePriorSetupSource(byte[] bytes) {
            ParseSourceCore(bytes, true);
        }
        internal static void ValidatePriorSetupReceipt(byte[] bytes) {
            ParseReceiptCore(bytes, true);
        }
        static Dictionary<string, object> ParseReceiptCore(byte[] bytes, bool priorSetupStorage) {
            // Eleven keys: the five common ones plus the six receipt fields checked below, which
            // is what SetupFunnelLogic.Begin writes.
            var data = ReadFlat(bytes, 2048); Require(data.Count == 11);
            CommonCore(data, priorSetupStorage);
            // installer_actor_sid must look like a Windows security identifier under S-1-5 with
            // dash-separated decimal parts, e.g. S-1-5-21-1-2-3-1001; the notice time must be a
            // long and the three setup flags bools.
            Require(data.ContainsKey("journey_id") && data["journey_id"] is string && IsUuid((string)data["journey_id"]) && data.ContainsKey("installer_actor_sid") && data["installer_actor_sid"] is string && Regex.IsMatch((string)data["installer_actor_sid"], @"\AS-1-5-(?:[0-9]+-)*[0-9]+\z") && data.ContainsKey("setup_notice_utc") && data["setup_notice_utc"] is long && data.ContainsKey("setup_completed") && data["setup_completed"] is bool && data.ContainsKey("setup_measurement_enabled") && data["setup_measurement_enabled"] is bool && data.ContainsKey("setup_fresh_install") && data["setup_fresh_install"] is bool);
            var noticeTicks = (long)data["setup_notice_utc"];
            // Rejects zero and any tick count at or past DateTime.MaxValue.Ticks.
            Require(noticeTicks > 0 && noticeTicks < DateTime.MaxValue.Ticks);
            return data;
        }
        internal static string AdoptSetupId(Dictionary<string, object> receipt, string currentSid, string cohort, DateTimeOffset now, bool reportingEnabled, bool requireFresh = false) {
            // Returns null instead of throwing when reporting is off, an input is missing or the
            // funnel is no longer eligible.
            if (!reportingEnabled || receipt == null || String.IsNullOrEmpty(currentSid) || !Eligible(now, Release)) return null;
            // Any exception, such as a missing key or a wrong value type in a receipt that did not
            // come from ParseReceipt, becomes null.
            try {
                Common(receipt);
                var noticeTicks = (long)receipt["setup_notice_utc"];
                // The receipt must carry the same SID and cohort, completed setup with measurement
                // on and, if requireFresh, a fresh install. The notice must fall in the last 30
                // days: with now at day 100, a notice at day 100 passes, one at exactly day 70
                // fails, and one later than now fails.
                if (!Equals(receipt["installer_actor_sid"], currentSid) || !Equals(receipt["source_cohort"], cohort) || !Equals(receipt["setup_measurement_enabled"], true) || !Equals(receipt["setup_completed"], true) || (requireFresh && !Equals(receipt["setup_fresh_install"], true)) || noticeTicks > now.UtcTicks || noticeTicks <= now.AddDays(-30).UtcTicks) return null;
                var value = receipt["journey_id"] as string;
                return IsUuid(value) ? value : null;
            } catch (Exception) { return null; }
        }
        internal static bool QueueAppEvent(Dictionary<string, object> state, string name, string failure) {
            // Only sharing_offer_shown, sharing_terms_shown, sharing_accepted, sharing_declined
            // and sharing_enable_failed can be queued, because Skip(3) drops the setup and
            // first-open names and the two observed names are excluded here. Each event queues at
            // most once, since its flag must still be 0; a state missing a key that is read throws
            // KeyNotFoundException.
            if (state == null || !Equals(state["enabled"], 1L) || !Equals(state["stopped"], 0L) || !Events.Skip(3).Contains(name) || name == "enrollment_observed" || name == "peer_ready_observed" || !Equals(state[name], 0L)) return false;
            if (name == "sharing_enable_failed") { Require(failure == null || Failures.Contains(failure)); state["failure_code"] = failure ?? "unknown"; } else Require(failure == null);
            // Flag values: 0 not queued, 1 pending; DropPendingAppEvents turns 1 into 3.
            state[name] = 1L;
            return true;
        }
        internal static void DropPendingAppEvents(Dictionary<string, object> state) {
            // Only pending events move to 3, so QueueAppEvent still refuses them later because the
            // flag is no longer 0. The consent fields go back to their NewAppState defaults.
            foreach (var name in Events) if (Equals(state[name], 1L)) state[name] = 3L;
            state["consent_observed_local"] = 0L;
            state["consent_public_local"] = "";
        }
        internal static string FailureCode(string outcome) {
            // Maps outcome strings onto the Failures codes; any other value, null included,
            // becomes unknown.
            if (outcome == "NOT_PERMITTED" || outcome == "REFUSED") return "not_permitted";
            if (outcome == "UNAVAILABLE") return "unavailable";
            if (outcome == "FAILED" || outcome == "INCOMPLETE") return "failed";
            return "unknown";
        }
        internal static Dictionary<string, object> NewAppState(string cohort, string id, long firstTicks, bool linkedSetup) {
            Require(Cohorts.Contains(cohort) && IsUuid(id) && firstTicks > 0 && firstTicks <= DateTime.MaxValue.Ticks);
            var state = new Dictionary<string, object> { { "schema", 3L }, { "source_cohort", cohort }, { "measurement_policy_version", Policy }, { "measurement_id", id }, { "enabled", 1L }, { "stopped", 0L }, { "first_observed_local", firstTicks }, { "consent_observed_local", 0L }, { "consent_public_local", "" }, { "failure_code", "unknown" }, { "setup_linked_local", linkedSetup ? 1L : 0L } };
            // app_first_open starts pending, and a state linked to a setup receipt also starts
            // with both setup events pending; every other event starts at 0.
            foreach (var name in Events) state[name] = name == "app_first_open" || (linkedSetup && (name == "setup_started" || name == "setup_completed")) ? 1L : 0L;
            return state;
        }
        /// <summary>
        /// Parses one flat JSON object whose values are strings, true, false or non-negative
        /// integers. Escapes, control characters, nesting, null, signs, fractions, leading zeros,
        /// duplicate keys and an empty object all fail through Require; for example {"a":1,"b":"x"}
        /// yields a as 1L and b as "x".
        /// </summary>
        internal static Dictionary<string, object> ReadFlat(byte[] bytes, int maximum) {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= maximum);
            var text = Utf8.GetString(bytes); var at = 0;
            // All of these closures share the cursor at, so each helper advances the same
            // position.
            Action space = delegate { while (at < text.Length && " \r\n\t".IndexOf(text[at]) >= 0) at++; };
            Func<char> take = delegate { Require(at < text.Length); return text[at++]; };
            Func<string> text_value = delegate {
                space(); Require(take() == '"');
                var value = new StringBuilder();
                while (true) {
                    var ch = take(); if (ch == '"') break;
                    // Backslashes are refused, so strings cannot carry escapes and the first quote
                    // always ends the value.
                    Require(ch >= ' ' && ch != '\\'); value.Append(ch);
                }
                return value.ToString();
            };
            var data = new Dictionary<string, object>(StringComparer.Ordinal);
            space(); Require(take() == '{'); space();
            while (true) {
                var name = text_value(); space(); Require(take() == ':'); space();
                object value;
                // The value kind is chosen from the next characters: a quote, the literal true,
                // the literal false, otherwise a run of digits.
                if (at < text.Length && text[at] == '"') value = text_value();
                else if (at + 4 <= text.Length && text.Substring(at, 4) == "true") { value = true; at += 4; }
                else if (at + 5 <= text.Length && text.Substring(at, 5) == "false") { value = false; at += 5; }
                else {
                    var start = at; while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
                    // Leading zeros are refused unless the number has one digit, so 0 passes and
                    // 07 fails; a digit run beyond Int64 range fails TryParse.
                    long number = 0; Require(at > start && (at - start == 1 || text[start] != '0') && Int64.TryParse(text.Substring(start, at - start), out number));
                    value = number;
                }
                Require(!data.ContainsKey(name)); data.Add(name, value); space();
                var separator = take(); if (separator == '}') break; Require(separator == ','); space();
            }
            // Trailing whitespace is allowed, but any other text after the closing brace fails.
            space(); Require(at == text.Length); return data;
        }
    }
}
