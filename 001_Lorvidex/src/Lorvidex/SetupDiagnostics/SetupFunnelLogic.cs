/*
 * Produces the installer-side source and receipt records that FunnelContract later reads. Source
 * writes the five common fields; Begin adds journey id, installer SID, notice time and flags with
 * setup_completed false, and Complete re-reads that receipt and sets the flag once its checks
 * pass. All records serialize through Bytes, so they must stay within what ReadFlat accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Lorvidex.SetupDiagnostics {
    internal static class SetupFunnelLogic {
        internal static byte[] Source(string cohort) {
            FunnelContract.Require(FunnelContract.Cohorts.Contains(cohort));
            return Bytes(Common(cohort));
        }
        static Dictionary<string, object> Common(string cohort) {
            return new Dictionary<string, object> {
                { "schema_version", 3L }, { "funnel_id", FunnelContract.Funnel },
                { "source_cohort", cohort }, { "app_version", FunnelContract.Release },
                { "measurement_policy_version", FunnelContract.Policy }
            };
        }
        internal static byte[] Begin(string cohort, string id, string actorSid, DateTimeOffset now, bool interactive, bool enabled, bool fresh) {
            // Begin only records when setup is interactive, measurement is enabled and the funnel
            // is eligible; otherwise it throws.
            FunnelContract.Require(interactive && enabled != false && FunnelContract.Eligible(now, FunnelContract.Release));
            var data = Common(cohort);
            data.Add("journey_id", id);
            data.Add("installer_actor_sid", actorSid);
            data.Add("setup_notice_utc", now.UtcTicks);
            data.Add("setup_completed", false);
            data.Add("setup_measurement_enabled", true);
            data.Add("setup_fresh_install", fresh);
            var bytes = Bytes(data);
            // Round-trip check: an id that is not a version-4 UUID, a malformed SID or an unknown
            // cohort throws here instead of returning a receipt that cannot be read back.
            FunnelContract.ParseReceipt(bytes);
            return bytes;
        }
        internal static byte[] Complete(byte[] receipt, string actorSid, string cohort, DateTimeOffset now) {
            var data = FunnelContract.ParseReceipt(receipt);
            var notice = (long)data["setup_notice_utc"];
            // Uses the same SID, cohort and 30-day window rules as AdoptSetupId, which also needs
            // the setup_completed flag set below.
            FunnelContract.Require(FunnelContract.Eligible(now, FunnelContract.Release) &&
                Equals(data["installer_actor_sid"], actorSid) &&
                Equals(data["setup_measurement_enabled"], true) &&
                Equals(data["source_cohort"], cohort) &&
                notice <= now.UtcTicks && notice > now.AddDays(-30).UtcTicks);
            data["setup_completed"] = true;
            return Bytes(data);
        }
        internal static byte[] Bytes(Dictionary<string, object> value) {
            return FunnelContract.Utf8.GetBytes(new JavaScriptSerializer().Serialize(value));
        }
        internal static string[] Events(bool successfulCompletion) {
            // Setup event names to report: setup_started always, setup_completed only after a
            // successful completion.
            return successfulCompletion ? new[] { "setup_started", "setup_completed" } : new[] { "setup_started" };
        }
    }
}
