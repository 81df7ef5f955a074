/*
 * Reads epitaph lines from every .txt file in a folder, strips Markdown decoration, and picks one
 * at random. It also keeps the Inscription on a Casualty record in step with the record's state.
 * Two flags separate a lasting fatal message from a temporary one shown while the kerbal is
 * missing. Assign holds the core rules. AssignFrom, FillPair and Backfill apply them to live
 * records and their archived twins, reusing an existing message before picking a new one. Display
 * chooses the text to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace KerbalMemorial
{
    // Epitaph handouts, one line per message (Markdown allowed): every .txt file in a status directory
    // (Deceased or Missing) is read, and a message is picked at random.
    internal static class Inscriptions
    {
        private static readonly Random random = new Random();
        /// <summary>
        /// Needs 1 to 6 '#' followed by whitespace or the end of the line, so "## Title" and "#"
        /// are dropped but "#1 pilot" stays a message.
        /// </summary>
        private static readonly Regex heading = new Regex("^#{1,6}(?:\\s|$)");
        private static readonly Regex listMarker = new Regex("^(?:[-*+•]\\s+|\\d+[.)]\\s+)");
        /// <summary>
        /// A line made of three or more of one character ('-', '*' or '_'), with optional spaces
        /// between, such as "- - -" or "***".
        /// </summary>
        private static readonly Regex divider = new Regex("^(?:-\\s*){3,}$|^(?:\\*\\s*){3,}$|^(?:_\\s*){3,}$");

        internal const string MissingMessage = "Missing, but not forgotten";

        internal static IEnumerable<string> Parse(IEnumerable<string> lines)
        {
            if (lines == null)
                yield break;

            foreach (var raw in lines)
            {
                // The byte order mark is removed between the two trims in case it survives at the
                // start of a file's first line.
                var line = (raw ?? "").Trim().TrimStart('\uFEFF').Trim();
                if (line.Length == 0 || heading.IsMatch(line) || divider.IsMatch(line))
                    continue;

                // Strip a list marker and unwrap common emphasis.
                line = listMarker.Replace(line, "", 1).Trim();
                // Checked again because removing the marker can expose a divider: "- ***" becomes
                // "***".
                if (divider.IsMatch(line))
                    continue;
                // Longer markers come first so "**bold**" becomes "bold" rather than "*bold*". The
                // length test keeps text between the markers, and the break removes only one
                // layer.
                foreach (var marker in new[] { "***", "___", "**", "__", "*", "_" })
                    if (line.Length > marker.Length * 2 &&
                        line.StartsWith(marker, StringComparison.Ordinal) &&
                        line.EndsWith(marker, StringComparison.Ordinal))
                    {
                        line = line.Substring(marker.Length, line.Length - marker.Length * 2).Trim();
                        break;
                    }

                // Unwrapping can leave nothing, or a heading: "**## x**" becomes "## x".
                if (line.Length == 0 || heading.IsMatch(line) || divider.IsMatch(line))
                    continue;

                yield return line;
            }
        }

        /// <summary>
        /// A missing folder gives an empty pool with no warning. A folder that cannot be listed
        /// warns once. Each unreadable file warns and is skipped while the others are still read.
        /// Files without a .txt extension are ignored.
        /// </summary>
        internal static List<string> ReadPool(string directory, Action<string> warning = null)
        {
            var pool = new List<string>();
            string[] files;
            try
            {
                if (!Directory.Exists(directory)) return pool;
                files = Directory.GetFiles(directory);
            }
            catch (Exception e)
            {
                warning?.Invoke("Cannot enumerate inscriptions: " + e.Message);
                return pool;
            }

            foreach (var file in files)
            {
                if (!string.Equals(Path.GetExtension(file), ".txt", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    pool.AddRange(Parse(File.ReadAllLines(file)));
                }
                catch (Exception e)
                {
                    warning?.Invoke("Cannot read inscription file " + Path.GetFileName(file) + ": " + e.Message);
                }
            }
            return pool;
        }

        internal static List<string> ReadStatusPool(string root, bool missing, Action<string> warning = null)
        {
            return ReadPool(Path.Combine(root, missing ? "Missing" : "Deceased"), warning);
        }

        internal static string Pick(string directory, Action<string> warning = null)
        {
            return Pick(ReadPool(directory, warning));
        }

        internal static string Pick(IList<string> messages)
        {
            // Returns an empty string when there is nothing to pick. Assign treats a blank pick as
            // no pick.
            return messages == null || messages.Count == 0 ? "" : messages[random.Next(messages.Count)];
        }

        private static bool IsMissing(Casualty record)
        {
            // Missing means not fatal, not closed, and a Status of exactly "Missing".
            return record != null && !record.Fatal && !record.Closed && record.Status == "Missing";
        }

        internal static string FatalMessage(Casualty record)
        {
            // A message counts as fatal only while neither missing flag is set.
            if (record == null || !record.Fatal || record.InscriptionForMissing || record.InscriptionFromMissingPool)
                return null;
            return record.Inscription;
        }

        internal static string SavedMissingMessage(Casualty record)
        {
            // Both flags must be set, so the default MissingMessage, saved with FromPool false,
            // never counts here.
            if (!IsMissing(record) || !record.InscriptionForMissing || !record.InscriptionFromMissingPool)
                return null;
            return record.Inscription;
        }

        internal static bool NeedsMessage(Casualty record)
        {
            if (record == null) return false;
            // A missing record holding only the default still needs a message, so every pass tries
            // the pool again and a pool filled later can replace the default.
            if (IsMissing(record)) return string.IsNullOrWhiteSpace(SavedMissingMessage(record));
            // A record that is no longer missing needs work if it still carries missing flags, or
            // if it is fatal with a blank inscription.
            return record.InscriptionForMissing || record.InscriptionFromMissingPool ||
                (record.Fatal && string.IsNullOrWhiteSpace(record.Inscription));
        }

        // Missing records use the missing pool, falling back to the default message; other records drop
        // any message set while missing and, when fatal, get one from the regular pool.
        internal static bool Assign(Casualty record, Func<string> pick, Func<string> pickMissing = null)
        {
            if (!NeedsMessage(record)) return false;

            if (IsMissing(record))
            {
                var pickedMissing = pickMissing == null ? null : pickMissing();
                bool fromPool = !string.IsNullOrWhiteSpace(pickedMissing);
                if (!fromPool) pickedMissing = MissingMessage;
                // Worked before writing: if the default is already saved and the pool is still
                // empty, all three fields already match, so this returns false and repeated passes
                // report no change.
                bool changed = record.Inscription != pickedMissing || !record.InscriptionForMissing ||
                    record.InscriptionFromMissingPool != fromPool;
                record.Inscription = pickedMissing; record.InscriptionForMissing = true; record.InscriptionFromMissingPool = fromPool;
                return changed;
            }

            // The record left the missing state, either found or dead, so its temporary message is
            // cleared.
            bool hadTemporaryMessage = record.InscriptionForMissing || record.InscriptionFromMissingPool;
            if (hadTemporaryMessage)
            {
                record.Inscription = "";
                record.InscriptionForMissing = false;
                record.InscriptionFromMissingPool = false;
            }
            // The result reports only whether the clear happened.
            if (!record.Fatal || pick == null) return hadTemporaryMessage;

            var picked = pick();
            if (string.IsNullOrWhiteSpace(picked)) return hadTemporaryMessage;
            record.Inscription = picked;
            return true;
        }

        // Prefer a message already saved on the paired record over picking a new one.
        internal static bool AssignFrom(Casualty record, Casualty other, Func<string> pick,
            Func<string> pickMissing = null)
        {
            // The lambdas read the other record each time they are called, so the second call in
            // FillPair sees what the first one wrote. If the other record is null, both lambdas
            // fall through to the pick functions.
            return Assign(record,
                () => string.IsNullOrWhiteSpace(FatalMessage(other)) ? pick?.Invoke() : FatalMessage(other),
                () => string.IsNullOrWhiteSpace(SavedMissingMessage(other)) ? pickMissing?.Invoke()
                    : SavedMissingMessage(other));
        }

        internal static bool FillPair(Casualty live, Casualty archived, Func<string> pick,
            Func<string> pickMissing = null)
        {
            bool changed = AssignFrom(live, archived, pick, pickMissing);
            // Live is filled first so that the archived twin can copy the message just set on it.
            return AssignFrom(archived, live, pick, pickMissing) | changed;
        }

        // Fills live records together with their archived twins, then archived records without a live twin.
        internal static bool Backfill(IEnumerable<Casualty> live, IDictionary<string, Casualty> archive, Func<string> pick,
            Func<string> pickMissing = null)
        {
            bool changed = false;
            // Live ids are collected only when there is an archive to check against.
            HashSet<string> liveIds = archive == null ? null : new HashSet<string>();
            foreach (var record in live)
            {
                Casualty archived = null;
                if (archive != null)
                {
                    liveIds.Add(record.Id);
                    archive.TryGetValue(record.Id, out archived);
                }
                // FillPair runs for every live record. Its result is kept only if true.
                if (FillPair(record, archived, pick, pickMissing)) changed = true;
            }
            if (archive != null)
                foreach (var archived in archive.Values)
                    if (!liveIds.Contains(archived.Id) && Assign(archived, pick, pickMissing)) changed = true;
            return changed;
        }

        internal static string Display(Casualty record)
        {
            if (record == null) return "";
            if (IsMissing(record))
                return string.IsNullOrWhiteSpace(SavedMissingMessage(record)) ? MissingMessage : record.Inscription;
            // A record that is not missing shows its inscription only when no missing flag remains
            // and the inscription is not blank. Otherwise it shows Notes, or an empty string if
            // Notes is null.
            if (!record.InscriptionForMissing && !record.InscriptionFromMissingPool && !string.IsNullOrWhiteSpace(record.Inscription))
                return record.Inscription;
            return record.Notes ?? "";
        }
    }
}
