/*
 * Keeps a ledger of crew casualty records that are opened, updated and renamed by name as roster
 * statuses are observed. Static helpers format elapsed and mission times, turn career and flight
 * logs into readable summaries, and drive the safety-sign day counter and the paged memorial wall.
 * A second group extracts measurements from event messages and picks a death cause: it ranks
 * candidate causes by confidence and specificity, weighs impact and stock evidence, and merges
 * evidence strings. InscriptionCycle and InscriptionCycles hand out memorial messages so that no
 * message repeats until every one has been used, with separate cycles for the deceased and the
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KerbalMemorial
{
    public sealed class Ledger
    {
        public const string BuriedCause = "Buried";
        public const string DrownedCause = "Drowned";
        public const string SpacedCause = "Spaced";
        /// <summary>
        /// Records stay in insertion order, and a name can own several records, such as closed
        /// earlier ones and one still open; lookups scan from the end so the newest open one is
        /// found.
        /// </summary>
        public readonly List<Casualty> Records = new List<Casualty>();
        /// <summary>
        /// Returns the most recently added record with this exact name that is not Closed, or null
        /// when there is none.
        /// </summary>
        public Casualty Open(string name)
        {
            return Records.LastOrDefault(r => !r.Closed && r.Name == name);
        }

        /// <summary>
        /// Available or Assigned only stamps a return time on an existing open record and never
        /// creates one. Missing, Dead or a killed flag opens a record if needed. Any other status
        /// returns null.
        /// </summary>
        public Casualty Observe(string name, string status, double ut, bool killed = false, bool imported = false)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Casualty record = Open(name);
            if (status == "Available" || status == "Assigned")
            {
                // Negative times are clamped to 0 before being stored.
                if (record != null) record.ReturnUT = Math.Max(0, ut);
                return record;
            }
            if (status != "Missing" && status != "Dead" && !killed) return null;
            if (record == null)
            {
                // Imported records get UT -1, so LatestIncidentUT and the safety sign skip them.
                record = new Casualty { Name = name, OriginalName = name, UT = imported ? -1 : ut, Imported = imported };
                Records.Add(record);
            }
            if (status == "Dead") record.Status = "Dead";
            if (killed) record.ReportedKilled = true;
            // DeathUT is written only while it is still negative and the record is not imported,
            // so the first fatal observation's time is the one that sticks.
            if (record.Fatal && record.DeathUT < 0 && !imported) record.DeathUT = ut;
            return record;
        }

        /// <summary>
        /// Renames every record with the old name, closed ones included, using exact ordinal
        /// equality.
        /// </summary>
        public void Rename(string oldName, string newName)
        {
            foreach (Casualty r in Records.Where(x => x.Name == oldName)) r.Name = newName;
        }

        /// <summary>
        /// Takes the largest UT among non-null records with 0 &lt;= UT &lt;= now. Negative
        /// (imported) and future UTs are skipped, and the result is -1 when nothing qualifies or
        /// now is NaN or infinite.
        /// </summary>
        public static double LatestIncidentUT(IEnumerable<Casualty> records, double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now)) return -1;
            return records
                .Where(r => r != null && r.UT >= 0 && r.UT <= now)
                .Select(r => r.UT).DefaultIfEmpty(-1).Max();
        }
        /// <summary>
        /// Negative elapsed time is clamped to 0 and the days are floored; with 21600 s per day,
        /// 30000 s gives "1 day" and 50000 s gives "2 days".
        /// </summary>
        public static string FormatElapsedDays(double elapsed, int secondsPerDay)
        {
            if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || secondsPerDay <= 0)
                return "Unknown";
            double days = Math.Floor(Math.Max(0.0, elapsed) / secondsPerDay);
            return days.ToString("0", CultureInfo.InvariantCulture) + (days == 1 ? " day" : " days");
        }

        public static string SummarizeCareerLog(string careerLog) =>
            SummarizeHistory(careerLog, false);
        public static string SummarizeFlightLog(string careerLog) =>
            SummarizeHistory(careerLog, true);
        /// <summary>
        /// Lines before the first FLIGHT_LOG header form the career section and all later lines
        /// form the flight-log section; flightOnly selects which one is read. Lines of the form
        /// "integer = Type, payload" are counted per type and per payload, case-insensitively, and
        /// then printed in sorted groups.
        /// </summary>
        private static string SummarizeHistory(string history, bool flightOnly)
        {
            if (string.IsNullOrWhiteSpace(history))
                return flightOnly ? "No flight history available." : "No career history available.";
            int? flightCount = null;
            bool inFlightLog = false;
            var events = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new StringReader(history))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    line = line.Trim();
                    // Accepts both "FLIGHT_LOG" and "FLIGHT_LOG {", since the brace and the space
                    // before it are trimmed off; the header line itself is never counted.
                    if (line.TrimEnd('{').TrimEnd().Equals("FLIGHT_LOG", StringComparison.OrdinalIgnoreCase))
                    {
                        inFlightLog = true;
                        continue;
                    }
                    // The flag is never cleared, so every line after the header belongs to the
                    // flight log; closing braces are dropped below because they hold no '='.
                    if (inFlightLog != flightOnly) continue;
                    int equals = line.IndexOf('=');
                    if (equals < 0) continue;
                    string frequency = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    int number;
                    // The "flight" key sets the flight count only in career mode and is ignored in
                    // the flight log; a negative or unparsable value leaves the count as Unknown.
                    if (frequency.Equals("flight", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!flightOnly && int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out number) && number >= 0)
                            flightCount = number;
                        continue;
                    }
                    // The key must be a non-negative integer. For example, "3 = Land, Mun" counts
                    // one Land event with payload "Mun".
                    if (!int.TryParse(frequency, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 0)
                        continue;
                    // Splitting into at most two parts keeps later commas in the payload: "Land,
                    // Mun, north" gives type "Land" and payload "Mun, north".
                    string[] parts = value.Split(new[] { ',' }, 2);
                    string type = parts[0].Trim();
                    string payload = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                    if (string.IsNullOrEmpty(type)) continue;
                    Dictionary<string, int> values;
                    if (!events.TryGetValue(type, out values))
                    {
                        values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        events.Add(type, values);
                    }
                    int old;
                    // TryGetValue leaves old at 0 for an unseen payload, so a first occurrence
                    // stores 1.
                    values.TryGetValue(payload, out old);
                    values[payload] = old + 1;
                }
            }
            // A section with no counted events and no flight count returns the same placeholder as
            // empty input.
            if (events.Count == 0 && flightCount == null)
                return flightOnly ? "No flight history available." : "No career history available.";
            var output = new StringBuilder();
            if (!flightOnly)
            {
                output.AppendLine("Number of flights: " + (flightCount.HasValue
                    ? flightCount.Value.ToString(CultureInfo.InvariantCulture) : "Unknown"));
                output.AppendLine();
            }
            foreach (KeyValuePair<string, Dictionary<string, int>> group in events
                .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
            {
                string title = group.Key;
                // Only these three type names are renamed; any other group keeps the casing of the
                // key under which it was first stored.
                if (title.Equals("Die", StringComparison.OrdinalIgnoreCase)) title = "Deaths";
                else if (title.Equals("Flight", StringComparison.OrdinalIgnoreCase)) title = "Flights";
                else if (title.Equals("Recover", StringComparison.OrdinalIgnoreCase)) title = "Recoveries";
                output.AppendLine(title + ":");
                foreach (KeyValuePair<string, int> item in group.Value
                    .OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Events with no payload print only their count under the group title.
                    if (string.IsNullOrEmpty(item.Key))
                        output.AppendLine("    " + item.Value.ToString(CultureInfo.InvariantCulture));
                    else
                        output.AppendLine("    " + item.Key + ": " + item.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return output.ToString().TrimEnd();
        }

        /// <summary>
        /// Splits the seconds into whole days, hours and minutes with singular or plural words;
        /// hours always use 3600 s whatever the day length. With 21600 s per day, 90061 s gives "4
        /// days, 1 hour, 1 minute".
        /// </summary>
        public static string FormatRecordedMissionTime(double seconds, int secondsPerDay)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 ||
                secondsPerDay <= 0)
                return "Unknown";
            double days = Math.Floor(seconds / secondsPerDay);
            double remainder = seconds % secondsPerDay;
            double hours = Math.Floor(remainder / 3600);
            double minutes = Math.Floor((remainder % 3600) / 60);
            return string.Format(CultureInfo.InvariantCulture,
                "{0:0} {1}, {2:0} {3}, {4:0} {5}",
                days, days == 1 ? "day" : "days", hours,
                hours == 1 ? "hour" : "hours", minutes, minutes == 1 ? "minute" : "minutes");
        }

        public static string FormatMissionDuration(double seconds, int secondsPerDay)
        {
            // The validity of the seconds value is decided by CrewMissionTimes.Valid; the
            // arithmetic below matches FormatRecordedMissionTime and adds seconds.
            if (!CrewMissionTimes.Valid(seconds) || secondsPerDay <= 0) return "Unknown";
            double days = Math.Floor(seconds / secondsPerDay);
            double remainder = seconds % secondsPerDay;
            double hours = Math.Floor(remainder / 3600);
            double minutes = Math.Floor((remainder % 3600) / 60);
            double secs = Math.Floor(remainder % 60);
            // Fields are zero-padded to two digits, so 3661 s with 21600 s per day gives "0d 01h
            // 01m 01s".
            return string.Format(CultureInfo.InvariantCulture,
                "{0:0}d {1:00}h {2:00}m {3:00}s", days, hours, minutes, secs);
        }

        /// <summary>
        /// Counts whole game days since the latest incident. With now 64800, latest incident 21600
        /// and 21600 s per day it returns "2 DAYS".
        /// </summary>
        public static string SafetySignDays(ICollection<Casualty> records, double now, int secondsPerDay)
        {
            if (records == null || double.IsNaN(now) || double.IsInfinity(now) ||
                now < 0 || secondsPerDay <= 0) return "--- DAYS";
            double latest = LatestIncidentUT(records, now);
            // When records exist but none has a usable UT, for example all imported, the sign
            // shows dashes; an empty collection counts from UT 0 instead.
            if (latest < 0 && records.Count > 0) return "--- DAYS";
            return Math.Floor((now - Math.Max(0, latest)) / secondsPerDay).ToString("0", CultureInfo.InvariantCulture) + " DAYS";
        }

        /// <summary>
        /// Null input gives an empty list. Fatal records are ordered by WallDate, then by name and
        /// Id with ordinal comparison, so the order and the paging stay the same across calls.
        /// </summary>
        public static List<Casualty> WallFatalities(IEnumerable<Casualty> records)
        {
            return (records ?? Enumerable.Empty<Casualty>())
                .Where(r => r != null && r.Fatal)
                .OrderBy(WallDate).ThenBy(r => r.Name, StringComparer.Ordinal)
                .ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
        }
        private static double WallDate(Casualty record)
        {
            // A save can create a record before its death time is known.
            // Such a record falls back to its first UT and otherwise sorts last.
            double value = record.DeathUT >= 0 ? record.DeathUT : record.UT;
            return value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value) ? value : double.MaxValue;
        }
        /// <summary>
        /// Ceiling division by the plaque capacity with a minimum of one page: 0 records still give
        /// 1 page, Capacity records give 1, and Capacity + 1 records give 2.
        /// </summary>
        public static int WallPageCount(int count) => count > 0 ? ((count - 1) / MemorialPlaqueRenderer.Capacity) + 1 : 1;
        public static bool IsMemorialLoss(Casualty record)
        {
            // A record counts as a loss when it is fatal, or when it is still open with Status
            // "Missing".
            return record != null && (record.Fatal || (!record.Closed && record.Status == "Missing"));
        }
        /// <summary>
        /// Confirmed ranks 3, Probable 2 and Unknown 0; any other string, including null or
        /// "Possible", ranks 1.
        /// </summary>
        public static int ConfidenceRank(string s) { return s == "Confirmed" ? 3 : s == "Probable" ? 2 : s == "Unknown" ? 0 : 1; }
        public static void Cause(Casualty r, string cause, string confidence, string source)
        {
            // An empty or "Unknown" cause is never stored. An equal confidence does not replace,
            // so the first cause recorded at a given rank is kept.
            if (r == null || string.IsNullOrEmpty(cause) || cause == "Unknown") return;
            if (ConfidenceRank(confidence) > ConfidenceRank(r.Confidence))
            {
                r.Cause = cause;
                r.Confidence = confidence;
                r.Source = source;
            }
        }

        // Return the first positive finite kelvin or m/s figure found in the
        // message, or NaN when there is none.
        public static double ReportMeasurement(string message, bool temperature)
        {
            if (string.IsNullOrEmpty(message)) return double.NaN;
            // Temperatures accept "K" or "Kelvin"; speeds accept "m/s" with optional spaces around
            // the slash, or "m s-1".
            string suffix = temperature ? @"(?:K|Kelvin)" : @"(?:m/s|m\s*/\s*s|m\s+s-1)";
            // The lookbehind rejects digits glued to a letter, a point, a comma or a sign, so "-40
            // K" is skipped. Thousands groups need exactly three digits, and the lookahead rejects
            // "300 Km". For example, "hit at 1,234.5 m/s" yields 1234.5.
            System.Text.RegularExpressions.MatchCollection numbers =
                System.Text.RegularExpressions.Regex.Matches(message,
                @"(?<![\w.,+-])(?<value>[+]?(?:[0-9]{1,3}(?:,[0-9]{3})+|[0-9]+)(?:\.[0-9]+)?" +
                @"(?:[eE][+-]?[0-9]+)?)\s*" + suffix + @"(?![\w/])",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match match in numbers)
            {
                double value;
                // Zero, and any value that does not parse to a finite positive number, is skipped,
                // and the search continues with the next match.
                if (double.TryParse(match.Groups["value"].Value,
                    NumberStyles.AllowThousands | NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) && FinitePositive(value))
                    return value;
            }
            return double.NaN;
        }
        private static bool FinitePositive(double value)
        {
            return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value);
        }
        // Prefer the figure reported in the message; fall back to the event's
        // own parameter when the message holds none.
        public static double EventMeasurement(string message, double parameter, bool temperature)
        {
            double value = ReportMeasurement(message, temperature);
            if (FinitePositive(value)) return value;
            return FinitePositive(parameter) ? parameter : double.NaN;
        }
        /// <summary>
        /// "Atomized" needs a reading of at least 10000 that also exceeds its own limit; the
        /// reported figure has no limit. Internal 12000 with a limit of 15000 is not extreme, but
        /// with a limit of 0 the limit is ignored and it is.
        /// </summary>
        public static string ThermalCause(double reported, double internalTemp,
            double internalLimit, double skinTemp, double skinLimit)
        {
            return ExtremeHeat(reported, double.NaN) ||
                ExtremeHeat(internalTemp, internalLimit) || ExtremeHeat(skinTemp, skinLimit)
                ? "Atomized" : "Cooked";
        }
        private static bool ExtremeHeat(double temperature, double limit)
        {
            return FinitePositive(temperature) && temperature >= 10000 &&
                (!FinitePositive(limit) || temperature > limit);
        }
        public static string ImpactCause(string fallback, double impactSpeed, double crashTolerance)
        {
            // An impact at twice the crash tolerance or more becomes "Stomped (1)": 24 m/s against
            // a tolerance of 12 qualifies, while 23 m/s keeps the fallback.
            return FinitePositive(impactSpeed) && FinitePositive(crashTolerance) &&
                impactSpeed / crashTolerance >= 2 ? "Stomped (1)" : fallback;
        }
        public static string DestructionCause(string fallback, double gee, bool impacting)
        {
            // Only a destruction that is not an impact, at 15 g or more, becomes "Stomped (2)".
            return !impacting && FinitePositive(gee) && gee >= 15 ? "Stomped (2)" : fallback;
        }

        // A part at least half a unit below the terrain counts as buried.
        public static bool IsBuried(double partAltitude, double terrainAltitude)
        {
            if (double.IsNaN(partAltitude) || double.IsInfinity(partAltitude) ||
                double.IsNaN(terrainAltitude) || double.IsInfinity(terrainAltitude)) return false;
            double difference = terrainAltitude - partAltitude;
            // The check on the difference catches overflow when both altitudes are huge. A part at
            // 99.4 under terrain at 100 is buried (0.6), while one at 99.6 is not.
            return !double.IsInfinity(difference) && difference >= 0.5;
        }

        public static bool IsImpactEvidence(string cause, string source)
        {
            // A cause on this list counts as impact evidence no matter what the source says.
            switch (cause)
            {
                case "Stomped (1)":
                case "Ground impact":
                case "Water impact":
                case "Crash":
                case "Collision":
                case "EVA ground impact":
                case "EVA collision":
                case "EVA water impact":
                case "Vessel collision":
                case "Unloaded vessel terrain impact":
                    return true;
            }
            if (string.IsNullOrEmpty(source)) return false;
            // Every " | " segment of the source is checked; a segment matches when it is an event
            // name alone or the name followed by ":", ";" or " (", so "onCollision: hull" matches
            // and "onCollisionX" does not.
            foreach (string entry in source.Split(new[] { " | " }, StringSplitOptions.None))
            foreach (string eventName in new[] { "onCrash", "onCollision", "onCrashSplashdown",
                "onPartExplodeGroundCollision", "onVesselExplodeGroundCollision" })
                if (entry == eventName || entry.StartsWith(eventName + ":", StringComparison.Ordinal) ||
                    entry.StartsWith(eventName + ";", StringComparison.Ordinal) ||
                    entry.StartsWith(eventName + " (", StringComparison.Ordinal)) return true;
            return false;
        }
        public static bool IsUnexplainedEvaCause(string cause)
        {
            return string.IsNullOrEmpty(cause) || cause == "Unknown" ||
                cause == "Part destroyed" || cause == "EVA accident — unknown cause" || cause == SpacedCause;
        }
        public static bool FreshDeathContext(Context context, double deathUT)
        {
            // The context counts as fresh when it was captured within 5 UT seconds of the death,
            // before or after.
            return context != null && context.UT >= 0 && deathUT >= 0 &&
                Math.Abs(deathUT - context.UT) <= 5.0;
        }
        public static bool RecentEvaContext(Context context, double deathUT, double realtime)
        {
            if (FreshDeathContext(context, deathUT)) return true;
            // An EVA context captured at or before the death still counts when at most 2 real
            // seconds have passed since it was observed. This covers time warp, where UT jumps far
            // ahead in little real time.
            return context != null && context.EVA == "True" &&
                context.UT >= 0 && context.UT <= deathUT &&
                context.ObservedRealtime >= 0 && realtime >= context.ObservedRealtime &&
                realtime - context.ObservedRealtime <= 2.0;
        }
        public static bool ApplySpaced(Casualty record, int secondsPerDay, double realtime = -1)
        {
            // Only a live, non-imported, fatal record with an internally chosen, unexplained
            // cause, no impact evidence and a recent EVA context can be relabelled. Passing this
            // guard also means Location is non-null.
            if (record == null || !record.Fatal || record.Imported || record.Closed ||
                record.ExternalCause || !IsUnexplainedEvaCause(record.Cause) ||
                record.Cause == SpacedCause || IsImpactEvidence(record.Cause, record.Source) ||
                !RecentEvaContext(record.Location, record.DeathUT, realtime)) return false;
            Context context = record.Location;
            if (context.EVA != "True" || context.Situation != "ORBITING") return false;
            double elapsed = record.DeathUT - context.EvaDepartureUT;
            bool hasDepartureTime = context.EvaDepartureUT >= 0 && elapsed >= 0 &&
                !double.IsInfinity(elapsed) && !double.IsNaN(elapsed);
            // Departure at 1000 and death at 1300 with 21600 s per day give elapsed 300, which
            // falls within one calendar day.
            bool sameCalendarDay = hasDepartureTime && secondsPerDay > 0 &&
                elapsed <= secondsPerDay;
            record.Cause = SpacedCause;
            // Probable needs both a same-day departure and a fresh context; anything else,
            // including a missing departure time, is only Possible.
            record.Confidence = sameCalendarDay && FreshDeathContext(context, record.DeathUT)
                ? "Probable" : "Possible";
            string text = "Orbital EVA death; no specific cause identified";
            if (hasDepartureTime)
                text += "; time since hatch departure " +
                    elapsed.ToString("F1", CultureInfo.InvariantCulture) + " s" +
                    (sameCalendarDay ? " (within one game-calendar day)" : "");
            else
                text += "; hatch departure time unavailable";
            if (!FreshDeathContext(context, record.DeathUT))
                text += "; last observed orbit before time-warped death";
            // The explanation is appended to the existing evidence, not written over it.
            record.Source = MergeEvidence(record.Source, text);
            return true;
        }

        /// <summary>
        /// Decides whether a candidate cause replaces the existing one. The special rules are
        /// checked in order and each one can settle the answer on its own before ranking falls
        /// through to PreferCause.
        /// </summary>
        public static bool PreferEvidence(string candidate, string confidence, string source,
            string existing, string existingConfidence, string existingSource)
        {
            // A confirmed cause outside the known list is authoritative and is
            // never replaced; confirmed known causes may still be refined.
            if (existingConfidence == "Confirmed" && CauseSpecificity(existing) == 0) return false;
            // Burial and drowning outrank every other cause and are never replaced.
            if (candidate == BuriedCause || existing == BuriedCause)
                return candidate == BuriedCause && existing != BuriedCause;
            if (candidate == DrownedCause || existing == DrownedCause)
                return candidate == DrownedCause && existing != DrownedCause;
            // High-G destruction never wins where impact evidence is present.
            bool candidateImpact = IsImpactEvidence(candidate, source);
            bool existingImpact = IsImpactEvidence(existing, existingSource);
            if (candidate == "Stomped (2)" && (candidateImpact || existingImpact)) return false;
            // A spaced verdict yields to any explained cause and replaces only
            // unexplained causes without impact evidence.
            if (existing == SpacedCause) return !IsUnexplainedEvaCause(candidate);
            if (candidate == SpacedCause)
                return existing != SpacedCause && IsUnexplainedEvaCause(existing) && !IsImpactEvidence(existing, existingSource);
            // A named impact cause replaces a high-G verdict whatever the two confidences are.
            if (existing == "Stomped (2)" && candidateImpact && candidate != "Stomped (2)") return true;
            // The empty source means only the cause names count here. "Stomped (1)" refines an
            // existing named impact such as "Ground impact" regardless of confidence, and the next
            // rule blocks the reverse.
            if (candidate == "Stomped (1)" && existingImpact &&
                existing != "Stomped (1)" && IsImpactEvidence(existing, "")) return true;
            if (existing == "Stomped (1)" && IsImpactEvidence(candidate, "") &&
                candidate != "Stomped (1)") return false;
            return PreferCause(candidate, confidence, existing, existingConfidence);
        }
        /// <summary>
        /// Higher numbers mean more specific causes. Any unlisted string scores 0, which
        /// PreferEvidence and PreferCause treat as an authoritative custom cause once it is
        /// Confirmed.
        /// </summary>
        public static int CauseSpecificity(string cause)
        {
            switch (cause)
            {
                case BuriedCause: return 110;
                case DrownedCause: return 105;
                case "Atomized": return 100;
                case "Cooked": return 90;
                case "Stomped (1)": return 80;
                case "Stomped (2)": return 60;
                case "Overheating":
                case "EVA overheating":
                case "Excessive G-force (structural failure)":
                case "Excessive pressure":
                case "Vessel terminated":
                    return 50;
                case "Unloaded vessel terrain impact": return 45;
                case "Water impact": case "EVA water impact": return 40;
                case "Ground impact": case "EVA ground impact": return 35;
                case "Vessel collision": case "EVA collision": return 30;
                case "Aerodynamic breakup": return 25;
                case "Structural failure": return 20;
                case "Collision":
                case "Left for dead":
                    return 15;
                case SpacedCause: return 13;
                case "EVA accident — unknown cause": return 12;
                case "Crash": return 10;
                case "Part destroyed": return 5;
                default: return 0;
            }
        }
        // Confidence dominates. Within equal confidence, the more specific
        // cause wins.
        public static bool PreferCause(string candidate, string confidence,
            string existing, string existingConfidence)
        {
            if (string.IsNullOrEmpty(candidate) || candidate == "Unknown") return false;
            int candidateRank = ConfidenceRank(confidence);
            int existingRank = ConfidenceRank(existingConfidence);
            // A confirmed cause outside the known list is never replaced.
            if (existingConfidence == "Confirmed" && CauseSpecificity(existing) == 0) return false;
            // An existing Probable "Crash" (rank 2, specificity 10) loses to a Probable "Ground
            // impact" (specificity 35), but not to a Possible one (rank 1).
            return candidateRank > existingRank ||
                (candidateRank == existingRank &&
                 CauseSpecificity(candidate) > CauseSpecificity(existing));
        }
        public static string EvaCause(string cause, bool eva)
        {
            // Outside EVA the cause passes through unchanged; on EVA, terrain impacts of unloaded
            // vessels fold into "EVA ground impact".
            if (!eva) return cause;
            switch (cause)
            {
                case "Ground impact":
                case "Unloaded vessel terrain impact":
                    return "EVA ground impact";
                case "Collision":
                case "Vessel collision": return "EVA collision";
                case "Overheating": return "EVA overheating";
                case "Water impact": return "EVA water impact";
            }
            return cause;
        }

        // A failing connection is structural unless it breaks while airborne
        // under a pressure of at least 10.
        public static string JointCause(double force, double pressure, bool airborne)
        {
            // A force that is zero, negative or not finite yields "Unknown", which Cause and
            // PreferCause never store. A NaN or infinite pressure counts as structural.
            if (double.IsNaN(force) || double.IsInfinity(force) || force <= 0) return "Unknown";
            return airborne && !double.IsNaN(pressure) && !double.IsInfinity(pressure) &&
                pressure >= 10.0 ? "Aerodynamic breakup" : "Structural failure";
        }
        public static bool EvidenceInWindow(double eventUT, double nowUT, double realAge)
        {
            // Evidence is accepted only if it is at most 5 UT seconds old and at most 5 real
            // seconds old; a negative event time or real age rejects it.
            return eventUT >= 0 && nowUT >= eventUT && nowUT - eventUT <= 5.0 &&
                realAge >= 0 && realAge <= 5.0;
        }

        public static bool SameContext(Context a, Context b)
        {
            // Matching is lenient: a null context or an empty id counts as a match, and only two
            // non-empty ids that differ separate contexts. Vessel "A" with no part matches vessel
            // "A" with part "7".
            if (a == null || b == null) return true;
            if (!string.IsNullOrEmpty(a.VesselId) && !string.IsNullOrEmpty(b.VesselId) &&
                a.VesselId != b.VesselId) return false;
            return string.IsNullOrEmpty(a.PartId) || string.IsNullOrEmpty(b.PartId) ||
                a.PartId == b.PartId;
        }

        public static bool IsStockEvidence(string source)
        {
            if (string.IsNullOrEmpty(source)) return false;
            if (source == "Ground collision event" || source == "Tracking Station termination") return true;
            // Unlike IsImpactEvidence, only the first " | " segment is checked, so "onOverheat:
            // 1200 K | note" matches but "note | onOverheat" does not.
            foreach (string evidence in new[] {
                "onOverheat", "onOverG", "onOverPressure", "onCrashSplashdown",
                "onCollision", "onPartFailure", "onPartJointBreak",
                "onVesselExplodeGroundCollision", "onPartExplodeGroundCollision",
                "onPartDie", "onCrash"})
                if (source == evidence || source.StartsWith(evidence + ":", StringComparison.Ordinal) ||
                    source.StartsWith(evidence + ";", StringComparison.Ordinal) ||
                    source.StartsWith(evidence + " (", StringComparison.Ordinal) ||
                    source.StartsWith(evidence + " | ", StringComparison.Ordinal)) return true;
            return source.StartsWith("Tracking Station termination | ", StringComparison.Ordinal);
        }
        public static string MergeEvidence(string first, string second)
        {
            // A null second value becomes an empty string only when first is also empty.
            if (string.IsNullOrEmpty(first)) return second ?? "";
            if (string.IsNullOrEmpty(second)) return first;
            List<string> parts = first.Split(new[] { " | " }, StringSplitOptions.None).ToList();
            foreach (string part in second.Split(new[] { " | " }, StringSplitOptions.None))
                if (!parts.Contains(part) && parts.Count < 8) parts.Add(part);
            return string.Join(" | ", parts.ToArray());
        }
        /// <summary>
        /// Wraps the value in quotes and doubles any inner quotes, so a value holding say "hi" has
        /// each of its quotes doubled inside the outer pair; null becomes an empty quoted field.
        /// </summary>
        public static string Csv(string value) { return "\"" + (value ?? "").Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// The "R" format with the invariant culture writes a round-trippable figure; NaN and
        /// infinities become an empty field.
        /// </summary>
        public static string Number(double n) { return !double.IsNaN(n) && !double.IsInfinity(n) ? n.ToString("R", CultureInfo.InvariantCulture) : ""; }
    }
    /// <summary>
    /// Remembers which messages have been used so Pick goes through every available message before
    /// any repeats. Initialized is set by Restore or Pick, after which Seed does nothing.
    /// </summary>
    internal sealed class InscriptionCycle
    {
        internal bool Initialized { get; private set; }

        internal void Restore(IEnumerable<string> used)
        {
            // The set is replaced, not extended, and blank entries are skipped.
            Used.Clear();
            foreach (string message in used)
                if (!string.IsNullOrWhiteSpace(message)) Used.Add(message);
            Initialized = true;
        }

        internal void Seed(IEnumerable<string> existing)
        {
            if (!Initialized) Restore(existing);
        }

        internal string Pick(IEnumerable<string> messages)
        {
            // Blank messages and exact duplicates are dropped; an empty list returns "" and leaves
            // the used set and Initialized untouched.
            List<string> all = messages.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.Ordinal).ToList();
            if (all.Count == 0) return "";
            List<string> unused = all.Where(m => !Used.Contains(m)).ToList();
            // Once every message is used the cycle restarts from the full list; with A and B both
            // used, the set is cleared and either may be picked, including the one picked last.
            if (unused.Count == 0) { Used.Clear(); unused = all; }
            string selected = Inscriptions.Pick(unused);
            // The chosen message is recorded so it is skipped until the cycle restarts.
            Used.Add(selected);
            Initialized = true;
            return selected;
        }

        /// <summary>
        /// Compared by ordinal; stored messages that are absent from a later list stay in the set
        /// but block nothing.
        /// </summary>
        internal readonly HashSet<string> Used = new HashSet<string>(StringComparer.Ordinal);
    }

    internal sealed class InscriptionCycles
    {
        // Separate inscription cycles for the deceased and the missing.
        internal InscriptionCycle For(bool missing)
        {
            return missing ? Missing : Deceased;
        }

        internal void Seed(IEnumerable<Casualty> records)
        {
            // Seeding takes the messages already stored on the records, and only cycles that have
            // not yet been initialized take them up; blank results are filtered by Restore.
            Deceased.Seed(records.Select(Inscriptions.FatalMessage));
            Missing.Seed(records.Select(Inscriptions.SavedMissingMessage));
        }

        /// <summary>
        /// Only initialized cycles are copied, and the strings go into this object's own sets, so
        /// later picks on either object do not affect the other.
        /// </summary>
        internal void CopyFrom(InscriptionCycles other)
        {
            if (other.Deceased.Initialized) Deceased.Restore(other.Deceased.Used);
            if (other.Missing.Initialized) Missing.Restore(other.Missing.Used);
        }

        internal readonly InscriptionCycle Deceased = new InscriptionCycle();
        internal readonly InscriptionCycle Missing = new InscriptionCycle();
    }
}
