/*
 * Tests the sharing helper's scheduled task, retry flag, firewall rule match and consent
 * configuration. SharingHelperTask.Xml produces the task definition that
 * SharingRetryPolicy.ExactTask must match against the install paths, arguments, caller SID and
 * account. NewFlag and ValidFlag form a round trip checked against a given time. The two tests
 * that touch files work in a new temp folder through SharingHelperPaths and delete it in finally.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using Lorvidex.SharingHelper;
using Xunit;

namespace Lorvidex.Tests {
    public class SharingHelperTests {
        const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
        /// <summary>
        /// Install root for tests that need no real files; the file-based tests build their own
        /// SharingHelperPaths over a temp folder.
        /// </summary>
        static readonly SharingHelperPaths Installed = new SharingHelperPaths(@"C:\Program Files\Lorvidex\Sharing");

        [Fact]
        public void Enable_registers_a_task_that_exact_task_accepts_for_that_caller_only() {
            // The generated XML passes only for its own SID and install root. A second SID, a
            // different root, an added logon delay or a lower run level each fail, so ExactTask
            // compares the whole definition and not only its identity fields.
            string xml = SharingHelperTask.Xml(Installed, Sid);
            Assert.True(SharingRetryPolicy.ExactTask(xml, Installed, SharingHelperTask.Arguments, Sid, @"HOME\ada"));
            Assert.False(SharingRetryPolicy.ExactTask(xml, Installed, SharingHelperTask.Arguments, "S-1-5-21-1004336348-1177238915-682003330-1002", @"HOME\bob"));
            Assert.False(SharingRetryPolicy.ExactTask(xml, new SharingHelperPaths(@"D:\Elsewhere"), SharingHelperTask.Arguments, Sid, @"HOME\ada"));
            Assert.False(SharingRetryPolicy.ExactTask(xml.Replace("</LogonTrigger>", "<Delay>PT1M</Delay></LogonTrigger>"),
                Installed, SharingHelperTask.Arguments, Sid, @"HOME\ada"));
            Assert.False(SharingRetryPolicy.ExactTask(xml.Replace("HighestAvailable", "LeastPrivilege"), Installed, SharingHelperTask.Arguments, Sid, @"HOME\ada"));
        }

        [Fact]
        public void Valid_flag_takes_the_new_flag_and_refuses_other_shapes() {
            var now = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.Zero);
            // A flag is valid at the moment it was created but not one second before it, so a flag
            // stamped later than now is refused.
            Assert.True(SharingRetryPolicy.ValidFlag(SharingRetryPolicy.NewFlag(now), now));
            Assert.False(SharingRetryPolicy.ValidFlag(SharingRetryPolicy.NewFlag(now), now.AddSeconds(-1)));
            string flagText = Encoding.UTF8.GetString(SharingRetryPolicy.NewFlag(now));
            // Refused shapes: the true value switched to false, an earlier timestamp, empty bytes,
            // and the flag followed by 2048 spaces. The flag text is passed as the assertion
            // message, so a failing case names itself.
            foreach (var flag in new[] { flagText.Replace("true", "false"), flagText.Replace("2026-12-01", "2019-12-01"), "",
                                         flagText + new string(' ', 2048) })
                Assert.False(SharingRetryPolicy.ValidFlag(Encoding.UTF8.GetBytes(flag), now), flag);
        }

        [Fact]
        public void Exact_rule_is_the_peer_program_udp_in_from_the_coordinator_only() {
            // Every argument is fixed except program, protocol number (17 is UDP, 6 is TCP),
            // remote address, remote ports and edge traversal, so each assertion changes one of
            // them.
            Func<string, int, string, string, bool, bool> rule = (program, protocol, remote, ports, edge) =>
                SharingRetryPolicy.ExactRule(Installed, program, protocol, 1, 1, int.MaxValue, remote, "*", "*", ports, "All", "", edge);
            Assert.True(rule(Installed.PeerExe, 17, SharingHelperFirewall.CoordinatorEndpoint, "*", false));
            // A bare coordinator address and the same address with /32 both count as that one
            // host, and remote ports of "*" or empty both pass.
            Assert.True(rule(Installed.PeerExe, 17, SharingHelperFirewall.CoordinatorEndpoint + "/32", "", false));
            Assert.False(rule(Installed.PeerdExe, 17, SharingHelperFirewall.CoordinatorEndpoint, "*", false));
            Assert.False(rule(Installed.PeerExe, 6, SharingHelperFirewall.CoordinatorEndpoint, "*", false));
            Assert.False(rule(Installed.PeerExe, 17, "*", "*", false));
            Assert.False(rule(Installed.PeerExe, 17, SharingHelperFirewall.CoordinatorEndpoint, "443", false));
            // Another executable, TCP, any remote address, a specific port and edge traversal each
            // make the rule fail.
            Assert.False(rule(Installed.PeerExe, 17, SharingHelperFirewall.CoordinatorEndpoint, "*", true));
        }

        [Fact]
        public void Enable_without_consent_and_retry_without_the_flag_are_refused_before_anything_changes() {
            string folder = Path.Combine(Path.GetTempPath(), "lorvidex-sharing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                var paths = new SharingHelperPaths(folder);
                using (var caller = WindowsIdentity.GetCurrent()) {
                    // Without a consent record, Enable throws before it writes the enable flag.
                    // Retry without a flag does not throw; it reports REFUSED with state off.
                    Assert.Throws<SharingNotPermittedException>(() => SharingHelperEnable.Enable(paths, caller));
                    Assert.False(File.Exists(paths.EnableFlag));
                    var retried = SharingHelperRetry.Retry(paths, caller);
                    Assert.Equal(new[] { "REFUSED", "off" }, new[] { retried.Outcome, retried.State });
                }
            } finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void Config_reads_a_good_consent_record_and_names_what_is_wrong_with_a_bad_one() {
            string folder = Path.Combine(Path.GetTempPath(), "lorvidex-sharing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                var paths = new SharingHelperPaths(folder);
                // Base64 of 32 bytes; the same string goes into the identity file and the consent
                // record's public_key.
                string key = Convert.ToBase64String(new byte[32]);
                // The flag is stamped one minute ago so ValidFlag accepts it at read time.
                File.WriteAllBytes(paths.EnableFlag, SharingRetryPolicy.NewFlag(DateTimeOffset.UtcNow.AddMinutes(-1)));
                File.WriteAllText(paths.IdentityFile, key + "\n");
                File.WriteAllText(paths.ConsentFile, "version=lorvidex-us-sharing-2026-09-11-v1\ntext_sha256=" + new string('a', 64) +
                    "\npublic_key=" + key + "\naccepted_at=2026-10-01T12:00:00.123456789Z\n");
                var consent = SharingHelperConfig.Read(paths);
                // The acceptance time has nine fractional digits: the first seven (1234567) become
                // 100 ns ticks, and the last two are kept apart as SubTickNanoseconds, giving 89.
                Assert.Equal(new DateTimeOffset(2026, 10, 1, 12, 0, 0, TimeSpan.Zero).AddTicks(1234567), consent.AcceptedAtUtc);
                Assert.Equal(89, consent.SubTickNanoseconds);

                File.WriteAllText(paths.ConsentFile, "version=lorvidex-us-sharing-2026-09-11-v1\ntext_sha256=" + new string('a', 64) +
                    "\npublic_key=" + key + "\naccepted_at=2026-10-01 12:00\n");
                // A time without the T and Z form, and a deleted record, each throw with their own
                // message, so a caller can report which check failed.
                Assert.Equal("the consent record's acceptance time is not a UTC time", Assert.Throws<InvalidDataException>(() => SharingHelperConfig.Read(paths)).Message);
                File.Delete(paths.ConsentFile);
                Assert.Equal("the consent record is missing", Assert.Throws<InvalidDataException>(() => SharingHelperConfig.Read(paths)).Message);
            } finally { Directory.Delete(folder, true); }
        }
    }
}
