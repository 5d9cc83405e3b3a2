using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Lorvidex.SetupDiagnostics;
using Xunit;

namespace Lorvidex.Tests {
    public class SetupFunnelTests {
        const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

        static Dictionary<string, object> Receipt(string version = FunnelContract.Release) {
            return new Dictionary<string, object> {
                { "schema_version", 3L }, { "funnel_id", FunnelContract.Funnel }, { "source_cohort", "reddit_ocr" },
                { "app_version", version }, { "measurement_policy_version", FunnelContract.Policy },
                { "journey_id", Id }, { "installer_actor_sid", "S-1-5-21-1-2-3-1001" },
                { "setup_notice_utc", new DateTimeOffset(2026, 10, 20, 0, 0, 0, TimeSpan.Zero).UtcTicks },
                { "setup_completed", false }, { "setup_measurement_enabled", true }, { "setup_fresh_install", true } };
        }
        static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
        static int Main(params string[] args) {
            var main = typeof(FunnelContract).Assembly.GetType("SetupFunnel")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void Funnel_keeps_its_source_but_the_ended_window_refuses_every_receipt_today() {
            var source = SetupFunnelLogic.Source("google_pmax");
            Assert.Equal("google_pmax", FunnelContract.ParseSource(source));
            Assert.False(FunnelContract.Eligible(DateTimeOffset.UtcNow, FunnelContract.Release));
            Assert.Throws<InvalidDataException>(() => SetupFunnelLogic.Begin("google_pmax", Guid.NewGuid().ToString("D"),
                "S-1-5-21-1-2-3-1001", DateTimeOffset.UtcNow, true, true, true));
            var receipt = SetupFunnelLogic.Bytes(Receipt());
            Assert.Equal(Id, FunnelContract.ParseReceipt(receipt)["journey_id"]);
            Assert.Throws<InvalidDataException>(() => SetupFunnelLogic.Complete(receipt, "S-1-5-21-1-2-3-1001",
                "reddit_ocr", DateTimeOffset.UtcNow));
            Assert.Null(FunnelContract.AdoptSetupId(FunnelContract.ParseReceipt(receipt), "S-1-5-21-1-2-3-1001",
                "reddit_ocr", DateTimeOffset.UtcNow, true));
        }

        [Fact]
        public void Main_refuses_malformed_arguments_and_exits_1_where_the_windows_identity_is_missing() {
            Assert.Equal(1, Main("begin", @"C:\ProgramData\Lorvidex", "unknown_cohort", "auto", "fresh"));
            Assert.Equal(1, Main("begin", @"C:\ProgramData\Lorvidex", "direct_unknown", "sometimes", "fresh"));
            Assert.Equal(1, Main("complete", @"C:\ProgramData\Lorvidex", "direct_unknown", "extra"));
            Assert.Equal(1, Main("begin", Path.Combine(Path.GetTempPath(), "lorvidex-funnel"), "direct_unknown", "auto", "fresh"));
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "lorvidex-funnel")));
        }

        [Fact]
        public void ReadFlat_takes_only_flat_strict_objects() {
            var data = FunnelContract.ReadFlat(Bytes(" {\"a\": \"x\", \"b\":true,\"c\":false, \"d\":120}\n"), 64);
            Assert.Equal(new object[] { "x", true, false, 120L }, new List<object>(data.Values).ToArray());
            foreach (var bad in new[] { "{\"a\":1,\"a\":2}", "{\"a\":\"x\\\"y\"}", "{\"a\":01}", "{\"a\":-1}", "{\"a\":{}}",
                                        "{\"a\":1} x", "{\"a\":1", "[1]", "", "{\"a\":\"\t\"}" })
                Assert.Throws<InvalidDataException>(() => FunnelContract.ReadFlat(Bytes(bad), 64));
            Assert.Throws<InvalidDataException>(() => FunnelContract.ReadFlat(Bytes("{\"a\":\"" + new string('x', 64) + "\"}"), 64));
            Assert.Throws<DecoderFallbackException>(() => FunnelContract.ReadFlat(new byte[] { 0x7b, 0xff, 0x7d }, 64));
        }

        [Fact]
        public void Source_and_receipt_accept_prior_releases_only_from_prior_setup_storage() {
            var source = new Dictionary<string, object>(Receipt("1.1.18"));
            foreach (var key in new[] { "journey_id", "installer_actor_sid", "setup_notice_utc", "setup_completed",
                                        "setup_measurement_enabled", "setup_fresh_install" }) source.Remove(key);
            var priorSource = SetupFunnelLogic.Bytes(source);
            FunnelContract.ValidatePriorSetupSource(priorSource);
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseSource(priorSource));
            var priorReceipt = SetupFunnelLogic.Bytes(Receipt("1.1.7"));
            FunnelContract.ValidatePriorSetupReceipt(priorReceipt);
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseReceipt(priorReceipt));
            Assert.Throws<InvalidDataException>(() => FunnelContract.ValidatePriorSetupReceipt(SetupFunnelLogic.Bytes(Receipt("1.1.19"))));
            source["app_version"] = FunnelContract.Release; source["source_cohort"] = "tiktok";
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseSource(SetupFunnelLogic.Bytes(source)));
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseSource(SetupFunnelLogic.Bytes(Receipt())));
        }

        [Fact]
        public void Receipt_fields_are_checked_one_by_one() {
            var changes = new Action<Dictionary<string, object>>[] {
                d => d["journey_id"] = Id.ToUpperInvariant(), d => d["installer_actor_sid"] = "S-1-1-0",
                d => d["setup_notice_utc"] = 0L, d => d["setup_completed"] = "false",
                d => d["measurement_policy_version"] = "basic-funnel-v2", d => d.Remove("setup_fresh_install"),
                d => d["extra"] = 1L };
            foreach (var change in changes) {
                var receipt = Receipt(); change(receipt);
                Assert.Throws<InvalidDataException>(() => FunnelContract.ParseReceipt(SetupFunnelLogic.Bytes(receipt)));
            }
        }

        [Fact]
        public void Payload_names_known_events_and_carries_a_failure_only_for_a_failed_enable() {
            var sent = FunnelContract.ReadFlat(FunnelContract.Payload("reddit_text", Id, "setup_completed", null), 1024);
            Assert.Equal("setup_completed", sent["event"]);
            Assert.False(sent.ContainsKey("failure_code"));
            Assert.Equal("unknown", FunnelContract.ReadFlat(FunnelContract.Payload("reddit_text", Id, "sharing_enable_failed", null), 1024)["failure_code"]);
            Assert.Equal("failed", FunnelContract.ReadFlat(FunnelContract.Payload("reddit_text", Id, "sharing_enable_failed", FunnelContract.FailureCode("INCOMPLETE")), 1024)["failure_code"]);
            Assert.Throws<InvalidDataException>(() => FunnelContract.Payload("reddit_text", Id, "setup_started", "failed"));
            Assert.Throws<InvalidDataException>(() => FunnelContract.Payload("reddit_text", Id, "sharing_enable_failed", "timeout"));
            Assert.Throws<InvalidDataException>(() => FunnelContract.Payload("reddit_text", Id, "app_closed", null));
            Assert.Throws<InvalidDataException>(() => FunnelContract.Payload("reddit_text", "not-a-uuid", "setup_started", null));
            Assert.Equal(new[] { "setup_started", "setup_completed" }, SetupFunnelLogic.Events(true));
            Assert.Equal(new[] { "setup_started" }, SetupFunnelLogic.Events(false));
        }
    }
}
