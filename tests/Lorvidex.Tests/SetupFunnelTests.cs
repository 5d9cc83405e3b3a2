/*
 * Checks the setup funnel's receipt and source handling. Receipt builds a well-formed receipt
 * dictionary that each test serializes with SetupFunnelLogic.Bytes, edits one field of, or reads
 * back through FunnelContract. The tests cover the strict flat reader, which release versions the
 * current and prior-setup parsers accept, field-by-field receipt checks, and the event payload.
 * Receipt returns a new dictionary on every call, so an edit made in one test or loop pass does
 * not reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lorvidex.SetupDiagnostics;
using Xunit;

namespace Lorvidex.Tests {
    public class SetupFunnelTests {
        /// <summary>
        /// Journey id written into every receipt, so a parsed result can be compared back to it.
        /// </summary>
        const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

        /// <summary>
        /// The version defaults to the current release, which ParseReceipt accepts; passing an
        /// older value lets the prior-release tests reuse the same field set. Integers are stored
        /// as long, matching what ReadFlat returns, and the notice time is stored as UTC ticks.
        /// </summary>
        static Dictionary<string, object> Receipt(string version = FunnelContract.Release) {
            return new Dictionary<string, object> {
                { "schema_version", 3L }, { "funnel_id", FunnelContract.Funnel }, { "source_cohort", "reddit_ocr" },
                { "app_version", version }, { "measurement_policy_version", FunnelContract.Policy },
                { "journey_id", Id }, { "installer_actor_sid", "S-1-5-21-1-2-3-1001" },
                { "setup_notice_utc", new DateTimeOffset(2026, 10, 20, 0, 0, 0, TimeSpan.Zero).UtcTicks },
                { "setup_completed", false }, { "setup_measurement_enabled", true }, { "setup_fresh_install", true } };
        }
        static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }

        [Fact]
        public void Funnel_keeps_its_source_but_the_ended_window_refuses_every_receipt_today() {
            var source = SetupFunnelLogic.Source("google_pmax");
            Assert.Equal("google_pmax", FunnelContract.ParseSource(source));
            // Eligible is false for the current release at the present time, so Begin throws even
            // with every flag set to true.
            Assert.False(FunnelContract.Eligible(DateTimeOffset.UtcNow, FunnelContract.Release));
            Assert.Throws<InvalidDataException>(() => SetupFunnelLogic.Begin("google_pmax", Guid.NewGuid().ToString("D"),
                "S-1-5-21-1-2-3-1001", DateTimeOffset.UtcNow, true, true, true));
            var fresh = Receipt();
            // The notice is moved to one day ago and the receipt still parses below, so Complete's
            // refusal comes from the ended window and not from the receipt's shape.
            fresh["setup_notice_utc"] = DateTimeOffset.UtcNow.AddDays(-1).UtcTicks;
            var receipt = SetupFunnelLogic.Bytes(fresh);
            Assert.Equal(Id, FunnelContract.ParseReceipt(receipt)["journey_id"]);
            Assert.Throws<InvalidDataException>(() => SetupFunnelLogic.Complete(receipt, "S-1-5-21-1-2-3-1001",
                "reddit_ocr", DateTimeOffset.UtcNow));
        }

        [Fact]
        public void ReadFlat_takes_only_flat_strict_objects() {
            // Surrounding whitespace is tolerated, integers come back as long, and values keep the
            // input's key order, as the array comparison shows.
            var data = FunnelContract.ReadFlat(Bytes(" {\"a\": \"x\", \"b\":true,\"c\":false, \"d\":120}\n"), 64);
            Assert.Equal(new object[] { "x", true, false, 120L }, new List<object>(data.Values).ToArray());
            // Refused in turn: a duplicate key, an escaped quote inside a string, a leading zero,
            // trailing text, an unclosed object and a top-level array.
            foreach (var bad in new[] { "{\"a\":1,\"a\":2}", "{\"a\":\"x\\\"y\"}", "{\"a\":01}", "{\"a\":1} x", "{\"a\":1", "[1]" })
                Assert.Throws<InvalidDataException>(() => FunnelContract.ReadFlat(Bytes(bad), 64));
            // The second argument caps the input, so an object carrying a 64-character value does
            // not fit under a cap of 64.
            Assert.Throws<InvalidDataException>(() => FunnelContract.ReadFlat(Bytes("{\"a\":\"" + new string('x', 64) + "\"}"), 64));
            // Byte 0xff is not valid UTF-8, and the reader lets the decoder's own exception
            // through, so a caller must handle this as well as InvalidDataException.
            Assert.Throws<DecoderFallbackException>(() => FunnelContract.ReadFlat(new byte[] { 0x7b, 0xff, 0x7d }, 64));
        }

        [Fact]
        public void Source_and_receipt_accept_prior_releases_only_from_prior_setup_storage() {
            // A source record is a receipt without the per-journey fields, so those keys are
            // stripped from an older-release receipt.
            var source = new Dictionary<string, object>(Receipt("1.1.18"));
            foreach (var key in new[] { "journey_id", "installer_actor_sid", "setup_notice_utc", "setup_completed",
                                        "setup_measurement_enabled", "setup_fresh_install" }) source.Remove(key);
            var priorSource = SetupFunnelLogic.Bytes(source);
            // The prior-setup validators accept releases that the current parsers refuse: an older
            // source passes here while ParseSource throws. Receipts at 1.1.7 and 1.1.19 pass,
            // 1.1.21 does not, and a full current receipt is not a valid source.
            FunnelContract.ValidatePriorSetupSource(priorSource);
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseSource(priorSource));
            var priorReceipt = SetupFunnelLogic.Bytes(Receipt("1.1.7"));
            FunnelContract.ValidatePriorSetupReceipt(priorReceipt);
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseReceipt(priorReceipt));
            FunnelContract.ValidatePriorSetupReceipt(SetupFunnelLogic.Bytes(Receipt("1.1.19")));
            Assert.Throws<InvalidDataException>(() => FunnelContract.ValidatePriorSetupReceipt(SetupFunnelLogic.Bytes(Receipt("1.1.21"))));
            Assert.Throws<InvalidDataException>(() => FunnelContract.ParseSource(SetupFunnelLogic.Bytes(Receipt())));
        }

        [Fact]
        public void Receipt_fields_are_checked_one_by_one() {
            // Each edit breaks one field of an otherwise valid receipt: an actor SID of another
            // form, a zero notice time, a policy version other than FunnelContract.Policy, and a
            // key the contract does not list.
            var changes = new Action<Dictionary<string, object>>[] {
                d => d["installer_actor_sid"] = "S-1-1-0", d => d["setup_notice_utc"] = 0L,
                d => d["measurement_policy_version"] = "basic-funnel-v2", d => d["extra"] = 1L };
            foreach (var change in changes) {
                var receipt = Receipt(); change(receipt);
                Assert.Throws<InvalidDataException>(() => FunnelContract.ParseReceipt(SetupFunnelLogic.Bytes(receipt)));
            }
        }

        [Fact]
        public void Payload_names_known_events_for_a_known_journey() {
            // A null failure code leaves the key out of the payload instead of writing an empty
            // value. The payload must itself be flat strict JSON, because it is read back with
            // ReadFlat.
            var sent = FunnelContract.ReadFlat(FunnelContract.Payload("reddit_text", Id, "setup_completed", null), 1024);
            Assert.Equal("setup_completed", sent["event"]);
            Assert.False(sent.ContainsKey("failure_code"));
            // The journey id must be a UUID, and Events(true) lists completion after the start
            // event.
            Assert.Throws<InvalidDataException>(() => FunnelContract.Payload("reddit_text", "not-a-uuid", "setup_started", null));
            Assert.Equal(new[] { "setup_started", "setup_completed" }, SetupFunnelLogic.Events(true));
            Assert.Equal(new[] { "setup_started" }, SetupFunnelLogic.Events(false));
        }
    }
}
