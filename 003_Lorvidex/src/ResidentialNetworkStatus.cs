/*
 * Turns a small JSON status file, written by a separately running component, into a status
 * snapshot for display. Read checks the saved permission and both directories, then reads the held
 * file and parses it with the strict ReportJson reader. It validates the report's keys, strings,
 * peer, stop fields and timestamps, and checks that the report matches the permission.
 * ReportedLimits and LimitsNotice then turn any limits section into typed values and hedged
 * wording. Any failure along this path becomes an "unavailable" snapshot with ReportAccepted
 * false; only reports that pass every check come back accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UpdateTransportSpike;
using Lorvidex.Updates;

namespace Lorvidex
{
    /// <summary>
    /// Immutable view of a report's limits section. UsageSource tells which of three shapes
    /// produced it: "legacy_report" (live runtime totals), "persisted_checkpoint" (saved totals) or
    /// "unavailable" (no usage at all).
    /// </summary>
    internal sealed class ResidentialNetworkReportedLimits
    {
        internal readonly ResidentialNetworkReportedPolicy Defaults;
        internal readonly ResidentialNetworkReportedPolicy Consented;
        internal readonly ResidentialNetworkReportedPolicy Applied;
        internal readonly long? UsedDayBytes;
        internal readonly long? UsedMonthBytes;
        internal readonly string UtcDay;
        internal readonly string UtcMonth;
        internal readonly string UsageSource;
        /// <summary>
        /// Paused is null for checkpoint and unavailable sources, because only the legacy runtime
        /// shape carries a pause flag.
        /// </summary>
        internal readonly bool? Paused;
        /// <summary>
        /// Computed in the constructor rather than reported, and non-null only for the legacy
        /// source.
        /// </summary>
        internal readonly bool? BudgetReached;
        /// <summary>
        /// Null when the report leaves trust unstated. In the legacy shape this happens when
        /// usage_trusted is absent.
        /// </summary>
        internal readonly bool? UsageTrusted;
        private readonly string[] notes;

        /// <summary>
        /// Hands out a clone so callers cannot change the stored array; the constructor clones its
        /// input for the same reason.
        /// </summary>
        internal string[] Notes
        {
            get { return (string[])notes.Clone(); }
        }

        /// <summary>
        /// Legacy runtime constructor: totals, dates and pause are always present, and the source
        /// is fixed to "legacy_report", which turns on the BudgetReached calculation below.
        /// </summary>
        internal ResidentialNetworkReportedLimits(
            ResidentialNetworkReportedPolicy defaults, ResidentialNetworkReportedPolicy consented,
            ResidentialNetworkReportedPolicy applied, long usedDay, long usedMonth,
            string day, string month, bool paused, bool? usageTrusted, string[] reportedNotes)
            : this(defaults, consented, applied, usedDay, usedMonth, day, month, paused,
                usageTrusted, reportedNotes, "legacy_report")
        {
        }

        internal ResidentialNetworkReportedLimits(
            ResidentialNetworkReportedPolicy defaults, ResidentialNetworkReportedPolicy consented,
            ResidentialNetworkReportedPolicy applied, long? usedDay, long? usedMonth,
            string day, string month, bool? paused, bool? usageTrusted, string[] reportedNotes,
            string usageSource)
        {
            Defaults = defaults;
            Consented = consented;
            Applied = applied;
            UsedDayBytes = usedDay;
            UsedMonthBytes = usedMonth;
            UtcDay = day;
            UtcMonth = month;
            Paused = paused;
            UsageTrusted = usageTrusted;
            UsageSource = usageSource;
            // A budget counts as reached when either total meets or passes the applied limit. For
            // example, applied DayBytes 500 with usedDay 500 gives true. For checkpoint or
            // unavailable sources the value stays null, because saved totals may not describe the
            // current period.
            BudgetReached = usageSource == "legacy_report" && usedDay.HasValue && usedMonth.HasValue
                ? (bool?)(usedDay.Value >= applied.DayBytes || usedMonth.Value >= applied.MonthBytes)
                : null;
            notes = (string[])reportedNotes.Clone();
        }
    }

    /// <summary>
    /// Result handed to callers. State is "unavailable", "attention" or the reported component
    /// state, and Limits is set only when the report was accepted with a limits section.
    /// </summary>
    internal sealed class ResidentialNetworkStatusSnapshot
    {
        internal readonly string State;
        internal readonly string Message;
        internal readonly bool ReportAccepted;
        internal readonly ResidentialNetworkReportedLimits Limits;

        internal ResidentialNetworkStatusSnapshot(string state, string message, bool accepted,
            ResidentialNetworkReportedLimits limits = null)
        {
            State = state;
            Message = message;
            ReportAccepted = accepted;
            Limits = limits;
        }
    }

    /// <summary>
    /// Reads and judges the component status report. Every validation failure goes through Require,
    /// and the catch in Read turns it into a generic unavailable snapshot.
    /// </summary>
    internal static class ResidentialNetworkStatus
    {
        /// <summary>
        /// Size cap on the report file, checked both on the held file's length and again by the
        /// parser on the bytes it is given.
        /// </summary>
        internal const int MaximumBytes = 4 * 1024;
        /// <summary>
        /// Throws on invalid byte sequences instead of substituting characters. Decoding therefore
        /// rejects malformed UTF-8, and GetByteCount rejects strings holding lone surrogates.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Exact top-level keys a report without schema_version must carry. Read allows only a few
        /// optional extras beyond these.
        /// </summary>
        private static readonly string[] LegacyRequired = new string[]
        {
            "instance_id", "install_root", "state", "consent_version", "accepted_at",
            "peer", "rollback_path", "limits", "updated_at"
        };
        /// <summary>
        /// Required keys for schema_version 1 reports. Consent fields and rollback_path become
        /// optional here, but consent_version and accepted_at must appear together.
        /// </summary>
        private static readonly string[] VersionedRequired = new string[]
        {
            "schema_version", "instance_id", "install_root", "state", "peer", "limits",
            "updated_at"
        };

        /// <summary>
        /// Minimal JSON reader for this report only. It accepts objects, arrays of at most three
        /// items, strings, true, false, null and non-negative integers without leading zeros.
        /// Objects become ordinal-keyed dictionaries, arrays become lists, and numbers become long.
        /// </summary>
        private sealed class ReportJson
        {
            private readonly string text;
            /// <summary>
            /// Cursor into text. Every helper advances it, so the parse order of the methods below
            /// must match the JSON grammar.
            /// </summary>
            private int at;
            /// <summary>
            /// Running count of object members across all nesting levels, not per object. It backs
            /// the caps of 40 in Object and 16 in Read.
            /// </summary>
            private int fields;

            /// <summary>
            /// Empty or oversized input fails before decoding. A leading byte-order mark is not
            /// stripped by GetString, so it survives as a character that Need('{') then rejects.
            /// </summary>
            private ReportJson(byte[] bytes)
            {
                if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumBytes)
                {
                    Require(false);
                }
                text = Utf8.GetString(bytes);
            }

            /// <summary>
            /// Skips only the four JSON whitespace characters; any other character, including
            /// non-breaking spaces, is left for the caller to reject.
            /// </summary>
            private void Space()
            {
                while (at < text.Length && " \r\n\t".IndexOf(text[at]) >= 0)
                {
                    at++;
                }
            }

            /// <summary>
            /// Reading past the end fails through Require instead of throwing
            /// IndexOutOfRangeException, so truncated input gives the same error as any other bad
            /// input.
            /// </summary>
            private char Take()
            {
                Require(at < text.Length);
                return text[at++];
            }

            /// <summary>
            /// Skips whitespace first, so callers can expect a token right after values or keys
            /// without skipping it themselves.
            /// </summary>
            private void Need(char value)
            {
                Space();
                Require(Take() == value);
            }

            /// <summary>
            /// Reads one string literal and decodes its escapes. It keeps the decoded result to at
            /// most 1024 characters and rejects invalid surrogate content.
            /// </summary>
            private string Quoted()
            {
                Need('"');
                StringBuilder value = new StringBuilder();
                for (; ; )
                {
                    char c = Take();
                    if (c == '"')
                    {
                        break;
                    }
                    Require(c >= 0x20);
                    if (c == '\\')
                    {
                        c = Take();
                        switch (c)
                        {
                            case '"': case '\\': case '/':
                                value.Append(c);
                                break;
                            case 'b':
                                value.Append('\b');
                                break;
                            case 'f':
                                value.Append('\f');
                                break;
                            case 'n':
                                value.Append('\n');
                                break;
                            case 'r':
                                value.Append('\r');
                                break;
                            case 't':
                                value.Append('\t');
                                break;
                            // Reads exactly four hex digits in either case, building the code unit
                            // by value. For example, "00e9" gives 0*4096 + 0*256 + 14*16 + 9 =
                            // 233.
                            case 'u':
                                int number = 0;
                                for (int item = 0; item < 4; item++)
                                {
                                    char digit = Take();
                                    int parsed = digit >= '0' && digit <= '9'
                                        ? digit - '0'
                                        : digit >= 'a' && digit <= 'f'
                                            ? digit - 'a' + 10
                                            : digit >= 'A' && digit <= 'F'
                                                ? digit - 'A' + 10
                                                : -1;
                                    Require(parsed >= 0);
                                    number = number * 16 + parsed;
                                }
                                value.Append((char)number);
                                break;
                            default:
                                Require(false);
                                break;
                        }
                    }
                    else
                    {
                        value.Append(c);
                    }
                    // Checked after every appended character, so an overlong string fails as soon
                    // as it passes 1024 characters.
                    Require(value.Length <= 1024);
                }
                string result = value.ToString();
                // The count itself is discarded. The call exists only because the throwing encoder
                // raises an exception when the string holds an unpaired surrogate.
                Utf8.GetByteCount(result);
                return result;
            }

            /// <summary>
            /// Dispatches on the first non-space character. Containers pass depth + 1, so nesting
            /// depth is counted at each object or array.
            /// </summary>
            private object Value(int depth)
            {
                Space();
                Require(at < text.Length);
                char c = text[at];
                if (c == '"')
                {
                    return Quoted();
                }
                if (c == '{')
                {
                    return Object(depth + 1);
                }
                if (c == '[')
                {
                    return Array(depth + 1);
                }
                // Keyword matches only check the prefix. Text such as "nullx" consumes "null" and
                // then fails at the caller's separator check.
                if (at + 4 <= text.Length && text.Substring(at, 4) == "null")
                {
                    at += 4;
                    return null;
                }
                if (at + 4 <= text.Length && text.Substring(at, 4) == "true")
                {
                    at += 4;
                    return true;
                }
                if (at + 5 <= text.Length && text.Substring(at, 5) == "false")
                {
                    at += 5;
                    return false;
                }
                // Numbers are bare digit runs. A minus sign, fraction or exponent is left unread
                // and then fails as an unexpected separator in the caller.
                int start = at;
                while (at < text.Length && text[at] >= '0' && text[at] <= '9')
                {
                    at++;
                }
                long number = 0;
                // Rejects an empty run, leading zeros such as "07" (a lone "0" is allowed), and
                // values that overflow long.
                Require(at > start && (at - start == 1 || text[start] != '0') &&
                    long.TryParse(text.Substring(start, at - start), NumberStyles.None,
                    CultureInfo.InvariantCulture, out number));
                return number;
            }

            /// <summary>
            /// Top level is depth 1 and each nested container adds one, so at most four levels of
            /// containers are allowed in total.
            /// </summary>
            private Dictionary<string, object> Object(int depth)
            {
                Require(depth <= 4);
                Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                Need('{');
                Space();
                if (at < text.Length && text[at] == '}')
                {
                    at++;
                    return result;
                }
                for (; ; )
                {
                    string key = Quoted();
                    Need(':');
                    object value = Value(depth);
                    // The field counter grows before the duplicate check. Both a 41st member
                    // anywhere in the document and a repeated key in one object make parsing fail.
                    Require(++fields <= 40 && !result.ContainsKey(key));
                    result.Add(key, value);
                    Space();
                    char c = Take();
                    if (c == '}')
                    {
                        break;
                    }
                    Require(c == ',');
                }
                return result;
            }

            /// <summary>
            /// Arrays share the depth limit with objects and hold at most three items.
            /// </summary>
            private List<object> Array(int depth)
            {
                Require(depth <= 4);
                List<object> result = new List<object>();
                Need('[');
                Space();
                if (at < text.Length && text[at] == ']')
                {
                    at++;
                    return result;
                }
                for (; ; )
                {
                    // Checked before each add, so a fourth element fails while three are accepted.
                    Require(result.Count < 3);
                    result.Add(Value(depth));
                    Space();
                    char c = Take();
                    if (c == ']')
                    {
                        break;
                    }
                    Require(c == ',');
                }
                return result;
            }

            /// <summary>
            /// Entry point. The document must be a single object with nothing but whitespace after
            /// it.
            /// </summary>
            internal static Dictionary<string, object> Read(byte[] bytes)
            {
                ReportJson parser = new ReportJson(bytes);
                Dictionary<string, object> report = parser.Object(1);
                parser.Space();
                Require(parser.at == parser.text.Length);
                object limitCandidate;
                // This matches Read's hasLimits condition: only reports with schema_version and an
                // object-valued limits may use up to 40 fields, and every other report is held to
                // 16.
                bool versioned = report.ContainsKey("schema_version") &&
                    report.TryGetValue("limits", out limitCandidate) &&
                    limitCandidate is Dictionary<string, object>;
                Require(parser.fields <= (versioned ? 40 : 16));
                return report;
            }
        }

        /// <summary>
        /// Every refusal shares this shape: state "unavailable", the given message, not accepted,
        /// and no limits.
        /// </summary>
        private static ResidentialNetworkStatusSnapshot Unavailable(string message)
        {
            return new ResidentialNetworkStatusSnapshot("unavailable", message, false);
        }

        /// <summary>
        /// Single failure path for all validation. InvalidDataException is the type Read's inner
        /// catch around ReportedLimits looks for.
        /// </summary>
        private static void Require(bool condition)
        {
            if (!condition)
            {
                throw new InvalidDataException("Unsupported component report");
            }
        }

        /// <summary>
        /// Requires the key to exist and hold a string; null or non-string values fail.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            Require(data.TryGetValue(key, out value) && value is string);
            return (string)value;
        }

        /// <summary>
        /// A missing key gives "", but a present key must still hold a string. Because of this,
        /// callers cannot tell "absent" from an empty value without also checking ContainsKey.
        /// </summary>
        private static string Optional(Dictionary<string, object> data, string key)
        {
            return data.ContainsKey(key) ? Text(data, key) : "";
        }

        /// <summary>
        /// Accepts only lowercase hex of even length within the bounds, so uppercase digits fail.
        /// </summary>
        private static bool Hex(string value, int minimum, int maximum)
        {
            return value != null && value.Length >= minimum && value.Length <= maximum &&
                value.Length % 2 == 0 && Regex.IsMatch(value, "\\A[a-f0-9]+\\z");
        }

        /// <summary>
        /// Rejects null and any control character. An empty string passes.
        /// </summary>
        private static bool Plain(string value, int maximum)
        {
            return value != null && value.Length <= maximum && !value.Any(char.IsControl);
        }

        /// <summary>
        /// Requires every key in required and allows exactly one extra named key. With optional
        /// left null, no extra keys are allowed, because dictionary keys are never null.
        /// </summary>
        private static Dictionary<string, object> Shape(object value, string[] required,
            string optional = null)
        {
            Dictionary<string, object> data = value as Dictionary<string, object>;
            Require(data != null && required.All(data.ContainsKey) &&
                data.Keys.All(key => required.Contains(key) || key == optional));
            return data;
        }

        /// <summary>
        /// Numbers from ReportJson are always long, so a string or boolean here fails. The positive
        /// flag picks between &gt; 0 and &gt;= 0.
        /// </summary>
        private static long Quantity(Dictionary<string, object> data, string key, bool positive)
        {
            object value;
            Require(data.TryGetValue(key, out value) && value is long);
            long number = (long)value;
            Require(positive ? number > 0 : number >= 0);
            return number;
        }

        /// <summary>
        /// A policy object must contain exactly the three limit keys, each a positive integer.
        /// </summary>
        private static ResidentialNetworkReportedPolicy Policy(object value)
        {
            Dictionary<string, object> data = Shape(value,
                new string[] { "rate_bytes_per_sec", "day_bytes", "month_bytes" });
            return new ResidentialNetworkReportedPolicy(
                Quantity(data, "rate_bytes_per_sec", true),
                Quantity(data, "day_bytes", true),
                Quantity(data, "month_bytes", true));
        }

        /// <summary>
        /// Validates the limits section against the report's updated time and builds the typed
        /// limits. It raises InvalidDataException through Require on any mismatch, which Read may
        /// turn into a specific message.
        /// </summary>
        private static ResidentialNetworkReportedLimits ReportedLimits(object value,
            DateTimeOffset updated)
        {
            Dictionary<string, object> summary = value as Dictionary<string, object>;
            Require(summary != null);
            // The presence of a runtime key selects the versioned shape. Without it, the usage
            // object is read in the legacy runtime layout.
            bool versioned = summary.ContainsKey("runtime");
            Dictionary<string, object> limits = Shape(value,
                versioned
                    ? new string[] { "defaults", "consented", "applied", "usage", "runtime" }
                    : new string[] { "defaults", "consented", "applied", "usage" },
                "notes");
            ResidentialNetworkReportedPolicy defaults = Policy(limits["defaults"]);
            ResidentialNetworkReportedPolicy consented = Policy(limits["consented"]);
            ResidentialNetworkReportedPolicy applied = Policy(limits["applied"]);
            // Defaults must equal these fixed constants exactly, so a report with any other
            // default values is rejected as a whole.
            Require(defaults.RateBytesPerSecond == 32000 && defaults.DayBytes == 104857600 &&
                defaults.MonthBytes == 1073741824);
            // Each applied value must not exceed the matching consented value; equality passes.
            Require(applied.RateBytesPerSecond <= consented.RateBytesPerSecond &&
                applied.DayBytes <= consented.DayBytes &&
                applied.MonthBytes <= consented.MonthBytes);
            // Notes default to an empty array so ResidentialNetworkReportedLimits always receives
            // a non-null array to clone.
            string[] notes = new string[0];
            if (limits.ContainsKey("notes"))
            {
                List<object> values = limits["notes"] as List<object>;
                // At most three notes, each a string of up to 200 characters without control
                // characters.
                Require(values != null && values.Count <= 3 &&
                    values.All(item => item is string && Plain((string)item, 200)));
                notes = values.Cast<string>().ToArray();
            }
            if (versioned)
            {
                // In the versioned shape, runtime must be present but null; any runtime value is
                // rejected.
                Require(limits["runtime"] == null);
                // A null usage gives limits with every total, date, pause and trust value unknown,
                // shown by LimitsNotice as "unavailable".
                if (limits["usage"] == null)
                {
                    return new ResidentialNetworkReportedLimits(defaults, consented, applied,
                        null, null, null, null, null, null, notes, "unavailable");
                }
                Dictionary<string, object> usage = Shape(limits["usage"],
                    new string[] { "source", "used_day_bytes", "used_month_bytes", "utc_day",
                        "utc_month", "usage_trusted" });
                // The checkpoint must name its source and carry an explicit boolean trust flag; in
                // this shape that flag is required rather than optional.
                Require(Text(usage, "source") == "persisted_checkpoint" &&
                    usage["usage_trusted"] is bool);
                long checkpointDay = Quantity(usage, "used_day_bytes", false);
                long checkpointMonth = Quantity(usage, "used_month_bytes", false);
                // A month total below the day total cannot be a consistent checkpoint, so it is
                // rejected; equal totals pass.
                Require(checkpointMonth >= checkpointDay);
                string checkpointUtcDay = Text(usage, "utc_day");
                string checkpointUtcMonth = Text(usage, "utc_month");
                DateTime checkpointDate;
                DateTime reportDate;
                // The day must parse and round-trip exactly, which rules out forms such as
                // non-padded values. The month must equal the day's first seven characters. The
                // checkpoint day may be earlier than the report's UTC date but not later.
                Require(DateTime.TryParseExact(checkpointUtcDay, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out checkpointDate) &&
                    DateTime.TryParseExact(checkpointUtcMonth, "yyyy-MM",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out reportDate) &&
                    checkpointUtcDay == checkpointDate.ToString("yyyy-MM-dd",
                    CultureInfo.InvariantCulture) &&
                    checkpointUtcMonth == checkpointUtcDay.Substring(0, 7) &&
                    checkpointDate.Date <= updated.UtcDateTime.Date);
                // Paused is null because a checkpoint says nothing about the current pause state.
                return new ResidentialNetworkReportedLimits(defaults, consented, applied,
                    checkpointDay, checkpointMonth, checkpointUtcDay, checkpointUtcMonth,
                    null, (bool)usage["usage_trusted"], notes, "persisted_checkpoint");
            }
            // The legacy layout keeps applied limits, totals, dates and pause inside the usage
            // object, with usage_trusted as its only optional key.
            Dictionary<string, object> runtime = Shape(limits["usage"],
                new string[] { "applied_rate_bytes_per_sec", "applied_day_bytes",
                    "applied_month_bytes", "used_day_bytes", "used_month_bytes",
                    "utc_day", "utc_month", "paused" },
                "usage_trusted");
            // The applied values repeated inside usage must equal the applied policy exactly.
            Require(Quantity(runtime, "applied_rate_bytes_per_sec", true) ==
                    applied.RateBytesPerSecond &&
                Quantity(runtime, "applied_day_bytes", true) == applied.DayBytes &&
                Quantity(runtime, "applied_month_bytes", true) == applied.MonthBytes);
            long usedDay = Quantity(runtime, "used_day_bytes", false);
            long usedMonth = Quantity(runtime, "used_month_bytes", false);
            // Paused must be a boolean; the cast in the return below depends on this check.
            Require(runtime["paused"] is bool);
            bool? usageTrusted = null;
            if (runtime.ContainsKey("usage_trusted"))
            {
                Require(runtime["usage_trusted"] is bool);
                usageTrusted = (bool)runtime["usage_trusted"];
                // A report that calls usage untrusted must also report paused. untrusted and not
                // paused is rejected, while any combination with trusted passes.
                Require(usageTrusted.Value || (bool)runtime["paused"]);
            }
            string utcDay = Text(runtime, "utc_day");
            string utcMonth = Text(runtime, "utc_month");
            DateTime day;
            DateTime month;
            // Unlike a checkpoint, legacy usage must be for the report's own UTC day. For example,
            // updated_at 2020-03-05T23:59:59Z requires utc_day "2020-03-05" and utc_month
            // "2020-03".
            Require(DateTime.TryParseExact(utcDay, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out day) &&
                DateTime.TryParseExact(utcMonth, "yyyy-MM",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out month) &&
                utcDay == updated.UtcDateTime.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture) &&
                utcMonth == utcDay.Substring(0, 7));
            // Uses the legacy constructor, so BudgetReached is computed from these totals.
            return new ResidentialNetworkReportedLimits(defaults, consented, applied, usedDay,
                usedMonth, utcDay, utcMonth, (bool)runtime["paused"], usageTrusted, notes);
        }

        /// <summary>
        /// Builds sentences appended to the snapshot message. Each branch states what the report
        /// does not prove instead of presenting totals as enforced or current.
        /// </summary>
        private static string LimitsNotice(ResidentialNetworkReportedLimits limits)
        {
            if (limits == null)
            {
                return "";
            }
            // No totals exist here, so the wording cannot mention any numbers.
            if (limits.UsageSource == "unavailable")
            {
                return " Configured limits are reported, but usage totals and periods are unknown. " +
                    "Current pause and enforcement state are unknown; no remaining allowance can be established.";
            }
            // UsedDayBytes and UsedMonthBytes have values on this branch because the checkpoint
            // path always supplies both totals. The numbers are formatted with the invariant
            // culture so the message does not depend on the user's locale.
            if (limits.UsageSource == "persisted_checkpoint")
            {
                string checkpointNotice = " Configured limits are reported. A saved usage checkpoint records " +
                    limits.UsedDayBytes.Value.ToString(CultureInfo.InvariantCulture) + " bytes for UTC day " +
                    limits.UtcDay + " and " +
                    limits.UsedMonthBytes.Value.ToString(CultureInfo.InvariantCulture) +
                    " bytes for UTC month " + limits.UtcMonth + ".";
                // Only an explicit true gives the "trustworthy" wording; any other value is
                // described as untrusted.
                checkpointNotice += limits.UsageTrusted == true
                    ? " The component reports that this checkpoint is trustworthy; that claim has not been independently verified."
                    : " The component reports that this checkpoint is untrusted.";
                return checkpointNotice +
                    " These are saved totals, not current usage or remaining allowance. " +
                    "Current pause and enforcement state are unknown. The report timestamp does not establish when the checkpoint was saved.";
            }
            // The legacy runtime path starts with this disclaimer before adding trust, budget and
            // pause sentences.
            string notice = " Reported limits do not prove that traffic limits or metered-connection pauses are enforced.";
            // Returns early, so the budget and pause sentences are not added when usage is
            // reported as untrusted. Validation guarantees paused is true in this case.
            if (limits.UsageTrusted == false)
            {
                return notice + " The component reports that usage is unknown; its numeric totals do not establish used or remaining allowance. It reports a pause, but forwarding has not been independently verified as paused.";
            }
            if (limits.UsageTrusted == null)
            {
                notice += " The report does not state whether persisted usage is trustworthy.";
            }
            // Budget and pause sentences can both appear. For example, a reached budget with a
            // reported pause adds both.
            if (limits.BudgetReached == true)
            {
                notice += " Reported usage has reached a configured budget; forwarding has not been verified as paused.";
            }
            if (limits.Paused == true)
            {
                notice += " The component also reports a usage pause; this pause has not been independently verified.";
            }
            return notice;
        }

        /// <summary>
        /// Parses a strict UTC ISO-8601 timestamp and reports, through subTick, whether non-zero
        /// digits beyond the seventh fractional place were dropped. The seventh place is the finest
        /// precision DateTimeOffset keeps.
        /// </summary>
        private static DateTimeOffset Timestamp(string value, out bool subTick)
        {
            subTick = false;
            // The pattern fixes the layout and allows only "Z" or "+00:00". Whether the date is
            // valid, such as February 30, is left to TryParse.
            Match match = Regex.Match(value ?? "",
                @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?<fraction>\.[0-9]{1,9})?(Z|\+00:00)\z");
            Require(match.Success);
            string parsedValue = value;
            Group fraction = match.Groups["fraction"];
            // The fraction group includes its dot, so a length over 8 means more than seven
            // digits. For example, ".123456789" leaves "89" (non-zero, so subTick is true) and is
            // trimmed to ".1234567".
            if (fraction.Length > 8)
            {
                string remainder = fraction.Value.Substring(8);
                subTick = remainder.Any(c => c != '0');
                parsedValue = value.Remove(fraction.Index + 8, fraction.Length - 8);
            }
            DateTimeOffset parsed;
            // The offset check repeats the pattern's UTC requirement on the parsed value.
            Require(DateTimeOffset.TryParse(parsedValue, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed) && parsed.Offset == TimeSpan.Zero);
            return parsed;
        }

        /// <summary>
        /// Main entry point. It never throws; every outcome, including I/O and encoding errors,
        /// comes back as a snapshot.
        /// </summary>
        internal static ResidentialNetworkStatusSnapshot Read(string preferencesDirectory,
            string expectedPeerDirectory, ResidentialNetworkPreferenceSnapshot permission,
            DateTimeOffset now)
        {
            try
            {
                // Only a saved permission of exactly "on" or "off" lets a report be judged;
                // anything else is refused before the disk is touched.
                if (permission == null ||
                    (permission.Permission != "on" && permission.Permission != "off"))
                {
                    return Unavailable("Saved permission is unverified. A component report cannot confirm background activity.");
                }
                // The validated peer root must be longer than three characters, have no trailing
                // backslash and equal the given path ignoring case. The report's install_root is
                // later compared with this root.
                string root = StageFiles.ValidateRoot(expectedPeerDirectory);
                Require(root.Length > 3 && !root.EndsWith("\\", StringComparison.Ordinal) &&
                    string.Equals(root, expectedPeerDirectory, StringComparison.OrdinalIgnoreCase));
                string directory = StageFiles.ValidateRoot(preferencesDirectory);
                // A missing preferences directory is reported as "no report", not as an unreadable
                // one.
                if (!Directory.Exists(directory))
                {
                    return Unavailable("No current component report is available. Background activity has not been verified.");
                }
                // The storage handle stays open until the end of the evaluation, because the using
                // block encloses all remaining steps.
                using (IDisposable ownedPath = PrivateUpdateStorage.OpenExisting(directory))
                {
                string path = Path.Combine(directory, "resnet-status.json");
                // Probes for the file so a missing file or directory gets the "no report" message.
                // Other errors reach the outer catch and get the generic message.
                try { File.GetAttributes(path); }
                catch (FileNotFoundException) { return Unavailable("No current component report is available. Background activity has not been verified."); }
                catch (DirectoryNotFoundException) { return Unavailable("No current component report is available. Background activity has not been verified."); }
                byte[] bytes;
                // The length is checked before ReadAll, and ReportJson checks the byte count
                // again.
                using (UpdateVerifierSpike.HeldFile file = UpdateVerifierSpike.HeldFile.Open(directory, path))
                {
                    Require(file.Length <= MaximumBytes);
                    bytes = file.ReadAll();
                }
                Dictionary<string, object> report = ReportJson.Read(bytes);
                bool versioned = report.ContainsKey("schema_version");
                string[] required = versioned ? VersionedRequired : LegacyRequired;
                // Beyond the required keys, only stop_result, drain_ack and security_mode are
                // allowed. Versioned reports may also carry the consent fields and rollback_path.
                Require(required.All(report.ContainsKey) && report.Keys.All(key => required.Contains(key) ||
                    key == "stop_result" || key == "drain_ack" || key == "security_mode" ||
                    (versioned && (key == "consent_version" || key == "accepted_at" ||
                        key == "rollback_path"))));
                if (versioned)
                {
                    // Only schema version 1 is accepted, and consent_version and accepted_at must
                    // be both present or both absent.
                    Require(report["schema_version"] is long && (long)report["schema_version"] == 1 &&
                        report.ContainsKey("consent_version") == report.ContainsKey("accepted_at"));
                }
                // A limits object counts only in versioned reports. A legacy report must carry
                // limits as null, because the next check fails for any other value.
                bool hasLimits = versioned && report["limits"] is Dictionary<string, object>;
                Require(report["limits"] == null || hasLimits);
                string instance = Text(report, "instance_id");
                string state = Text(report, "state");
                string consentVersion = Optional(report, "consent_version");
                string acceptedAt = Optional(report, "accepted_at");
                string securityMode = Optional(report, "security_mode");
                // security_mode, when present, must be one of three exact strings; reports with a
                // limits object must include it.
                Require(!report.ContainsKey("security_mode") ||
                    securityMode == "enforcing" || securityMode == "reduced-dev (resnetdevlock)" ||
                    securityMode == "n/a (non-windows build)");
                if (hasLimits)
                {
                    Require(report.ContainsKey("security_mode"));
                }
                // The instance id must be exactly 16 lowercase hex characters.
                Require(Hex(instance, 16, 16) &&
                    string.Equals(Text(report, "install_root"), root, StringComparison.OrdinalIgnoreCase));
                // stopping and error are valid only in reports with a limits object. That form
                // also allows consent versions of up to 256 characters instead of 128.
                Require((new[] { "off", "starting", "active", "stopped" }.Contains(state) ||
                    (hasLimits && (state == "stopping" || state == "error"))) &&
                    Plain(consentVersion, hasLimits ? 256 : 128));
                Require(Plain(Optional(report, "rollback_path"), 1024));
                // Versioned reports in a running or problem state must carry both consent fields
                // with non-empty values.
                if (versioned && (state == "active" || state == "starting" ||
                    (hasLimits && (state == "stopping" || state == "error"))))
                {
                    Require(consentVersion != "" && acceptedAt != "");
                }
                // In limits reports, an optional string key that is present must not be empty;
                // absence is still allowed.
                if (hasLimits)
                {
                    foreach (string key in new string[] { "consent_version", "accepted_at",
                        "rollback_path", "stop_result", "drain_ack" })
                    {
                        if (report.ContainsKey(key))
                        {
                            Require(Text(report, key) != "");
                        }
                    }
                }
                // accepted_at is parsed only to check its format, and the parsed value and subTick
                // flag are discarded. It is later compared with the saved permission as exact
                // text.
                bool acceptedSubTick = false;
                if (acceptedAt != "")
                {
                    Timestamp(acceptedAt, out acceptedSubTick);
                }
                // peer must be null or an object; any other type fails.
                Dictionary<string, object> peer = report["peer"] as Dictionary<string, object>;
                Require(report["peer"] == null || peer != null);
                if (peer != null)
                {
                    // A peer object needs sha256 and may add only version. version is required
                    // unless the report carries a limits object.
                    Require((peer.ContainsKey("sha256") && peer.Keys.All(
                        key => key == "sha256" || key == "version")) &&
                        (hasLimits || peer.ContainsKey("version")));
                    if (peer.ContainsKey("version"))
                    {
                        string version = Text(peer, "version");
                        // Limits reports allow any plain non-empty version up to 256 characters.
                        // Other reports need at most 128 characters that start with a letter or
                        // digit and continue with letters, digits, dots, plus signs, underscores
                        // or hyphens.
                        Require(hasLimits
                            ? version.Length > 0 && Plain(version, 256)
                            : version.Length <= 128 && Regex.IsMatch(version,
                                "\\A[A-Za-z0-9][A-Za-z0-9.+_-]*\\z"));
                    }
                    Require(Hex(Text(peer, "sha256"), 64, 64));
                }
                string stopResult = Optional(report, "stop_result");
                string drainAck = Optional(report, "drain_ack");
                // stop_result may appear only in the stopped state and only as "clean" or
                // "killed".
                Require(stopResult == "" || (state == "stopped" &&
                    (stopResult == "clean" || stopResult == "killed")));
                // drain_ack also requires the stopped state. Legacy reports must echo the instance
                // id exactly, while versioned reports need a stop_result plus a plain, non-blank
                // value.
                Require(drainAck == "" ||
                    (state == "stopped" && (!versioned ?
                        drainAck == instance :
                        stopResult != "" && Plain(drainAck, hasLimits ? 256 : 128) &&
                        !string.IsNullOrWhiteSpace(drainAck))));
                bool subTick;
                // subTick carries the digits trimmed during parsing into the future-timestamp
                // check below.
                DateTimeOffset updated = Timestamp(Text(report, "updated_at"), out subTick);
                now = now.ToUniversalTime();
                // Strict comparison: a report exactly 15 seconds old is still current, and
                // anything older is stale.
                if (updated < now.AddSeconds(-15))
                {
                    return Unavailable("The component report is stale. Current background activity has not been verified.");
                }
                // Allows up to 5 seconds of clock skew. A timestamp that trims to exactly now + 5
                // s counts as future only when trimmed digits were non-zero. For example, with now
                // 12:00:00, 12:00:05.00000001 is refused.
                if (updated > now.AddSeconds(5) ||
                    (updated == now.AddSeconds(5) && subTick))
                {
                    return Unavailable("The component report has a future timestamp. Current background activity has not been verified.");
                }
                // With permission on, the report's consent fields must match the saved ones
                // exactly and be non-empty. With permission off, no match is needed, so a
                // component that is still running can be reported.
                if (permission.Permission == "on" && (consentVersion != permission.ConsentVersion ||
                    acceptedAt != permission.AcceptedAt || string.IsNullOrEmpty(consentVersion) ||
                    string.IsNullOrEmpty(acceptedAt)))
                {
                    return Unavailable("The component report does not match your current permission. Background activity has not been verified.");
                }
                ResidentialNetworkReportedLimits limits = null;
                // Only limits failures are caught here. Every earlier check has already passed, so
                // the code knows the report is otherwise valid.
                try
                {
                    if (hasLimits)
                    {
                        limits = ReportedLimits(report["limits"], updated);
                    }
                }
                catch (InvalidDataException)
                {
                    // When permission is off and the component still reports activity, that is
                    // shown even though the limits are unsupported. In every other case the
                    // failure is rethrown and gets the generic message.
                    if (permission.Permission == "off" && (state == "active" || state == "starting"))
                    {
                        return Unavailable("Permission is off; a component still reports activity. Its usage details are unsupported. Background activity and shutdown have not been verified.");
                    }
                    throw;
                }
                // Both reduced modes always give an unavailable, unaccepted snapshot, even when
                // every other check passed; the parsed limits are dropped.
                if (securityMode == "reduced-dev (resnetdevlock)" || securityMode == "n/a (non-windows build)")
                {
                    string mode = securityMode == "reduced-dev (resnetdevlock)"
                        ? "a development-only security mode"
                        : "a non-Windows build";
                    string reduced = permission.Permission == "off" && (state == "active" || state == "starting")
                        ? "Permission is off; a component still reports activity. It also reports "
                        : "Component reports ";
                    return Unavailable(reduced + mode +
                        ". Sharing is unavailable; background activity and shutdown have not been verified.");
                }
                // Only "enforcing" adds a sentence. An absent security_mode adds nothing.
                string security = securityMode == "enforcing"
                    ? " The component reports that its security checks are enabled. This report has not been independently verified."
                    : "";
                string limitsNotice = LimitsNotice(limits);
                // Activity reported while permission is off becomes state "attention". It is still
                // accepted and keeps its limits, so callers can show the details.
                if (permission.Permission == "off" && (state == "active" || state == "starting"))
                {
                    return new ResidentialNetworkStatusSnapshot("attention",
                        "Permission is off; a component still reports activity. Shutdown has not been verified." + security +
                        limitsNotice, true, limits);
                }
                // Exactly six states can pass validation, and each has its own wording. The final
                // branch therefore covers only "off".
                string message = state == "active"
                    ? "Component reports activity. This report is not authenticated; network activity has not been independently verified."
                    : state == "starting"
                        ? "Component reports starting. This report is not authenticated; network activity has not been independently verified."
                        : state == "stopping"
                            ? "Component reports stopping. Actual process exit and shutdown have not been independently verified."
                            : state == "error"
                                ? "Component reports an error. Sharing is unavailable; background activity and shutdown have not been independently verified."
                                : state == "stopped"
                                    ? "Component reports stopped. Actual process exit and shutdown have not been independently verified."
                                    : "Component reports off. Actual background activity and shutdown have not been independently verified.";
                return new ResidentialNetworkStatusSnapshot(state, message + security + limitsNotice,
                    true, limits);
                }
            }
            catch (Exception)
            {
                // Catches everything, including Require failures, I/O errors and encoding
                // exceptions from the throwing UTF-8 encoder, and returns one generic refusal.
                return Unavailable("The component report is unreadable, unsafe or unsupported. Background activity has not been verified.");
            }
        }
    }

    /// <summary>
    /// Plain mutable data holders with public fields and no validation or behaviour of their own.
    /// </summary>
    internal sealed class SavedPdfMember
    {
        internal string Path;
        internal string Hash;
        internal int Bytes;
        internal int Pages;
    }

    internal sealed class SavedPdfGroup
    {
        internal string Id;
        internal string Name;
        internal long Updated;
        internal SavedPdfMember[] Members;
    }

    internal sealed class SavedPdfGroupsSnapshot
    {
        internal int Revision;
        internal SavedPdfGroup[] Groups;
    }
}
