/*
 * Flight-side plumbing for the memorial: a static entry point lets other mods report a death into
 * the casualty tracker, a serial queue times result plaques for newly fatal records, a gate hides
 * the stock flight results dialog behind added CanvasGroups until released, a reflective probe
 * reads the optional KRASH simulation state, and two startup addons log the assembly and check
 * where it was installed. The queue expects Observe first, then TryStart on the current head, then
 * Acknowledge or TryAdvanceForCrossfade to move on. The gate expects Hold, possibly repeated,
 * followed by Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalMemorial {
	/// <summary>External recording API, including death notices from Flight.</summary>
	public static class MemorialAPI {
		public const int Version = 1;

		/// <summary>Report that a crew member died.</summary>
		public static bool ReportDeath(ProtoCrewMember crew, string cause, string sourceMod) => CasualtyTracker.Instance != null && CasualtyTracker.Instance.Report(crew, cause, sourceMod ?? "External mod");

	}

	/// <summary>Serial result-plaque timing and acknowledgement policy.</summary>
	internal sealed class FatalityPlaqueQueue {
		internal const float DefaultDelay = 1.5f, MinDelay = 0, MaxDelay = 5;
		internal const float DefaultFadeDuration = 2, MinFadeDuration = 0, MaxFadeDuration = 5;
		/// <summary>
		/// NaN falls back to the default, and anything else is clamped into range, so 7 becomes 5
		/// and -1 becomes 0.
		/// </summary>
		internal static double ClampDelay(double delay) => double.IsNaN(delay) ? DefaultDelay : Math.Max(MinDelay, Math.Min(MaxDelay, delay));
		internal static double ClampFadeDuration(double duration) => double.IsNaN(duration) ? DefaultFadeDuration : Math.Max(MinFadeDuration, Math.Min(MaxFadeDuration, duration));

		/// <summary>
		/// ReadyAt is the earliest time the plaque may start. Delay is kept so NoteActivity can
		/// push ReadyAt back, and Started freezes it.
		/// </summary>
		private sealed class Entry { internal string Id; internal double ReadyAt, Delay; internal bool Started; }
		private readonly Queue<Entry> pending = new Queue<Entry>();
		/// <summary>
		/// Ids stay here after Acknowledge and Clear, so the same record is never queued twice for
		/// this queue's lifetime.
		/// </summary>
		private readonly HashSet<string> accepted = new HashSet<string>(StringComparer.Ordinal);

		internal int Count => pending.Count;
		internal string Current => pending.Count > 0 ? pending.Peek().Id : null;

		/// <summary>Observe a newly restored record without re-firing its old death event.</summary>
		internal bool Observe(Casualty record, bool wasFatal, bool imported, double now = 0, bool enabled = true, double delay = DefaultDelay) {
			// Only a record that newly became fatal and was not imported is queued, so restored or
			// imported deaths never produce a plaque.
			if (!enabled || record == null || !record.Fatal || wasFatal || imported || string.IsNullOrEmpty(record.Id) || !accepted.Add(record.Id)) return false;
			pending.Enqueue(new Entry { Id = record.Id, Delay = ClampDelay(delay), ReadyAt = now + ClampDelay(delay) });
			// Every unstarted entry, older ones included, is pushed to at least now plus its own
			// delay. With A ready at 11.5, a new death at 11 moves A to 12.5, so a burst of deaths
			// holds earlier plaques back.
			NoteActivity(now);
			return true;
		}

		internal void NoteActivity(double now) { foreach(Entry entry in pending) if(!entry.Started) entry.ReadyAt = Math.Max(entry.ReadyAt, now + entry.Delay); }

		/// <summary>
		/// Only the head is tested, and once started it stays ready whatever the time.
		/// </summary>
		internal bool IsReady(double now) => pending.Count > 0 && (pending.Peek().Started || now >= pending.Peek().ReadyAt);

		internal bool TryStart(string id, double now) {
			// The caller must name the current head; any other id is refused and marks nothing.
			if (pending.Count == 0 || pending.Peek().Id != id || !IsReady(now)) return false;
			pending.Peek().Started = true;
			return true;
		}

		/// Release the next plaque once the following plaque is ready.
		internal bool TryAdvanceForCrossfade(string id, double now) {
			if (pending.Count < 2 || pending.Peek().Id != id) return false;
			// The second MoveNext lands on the entry after the head, and the head is only dequeued
			// once that next entry's ReadyAt has passed.
			using(Queue<Entry>.Enumerator entries=pending.GetEnumerator()) { entries.MoveNext(); entries.MoveNext(); if(now<entries.Current.ReadyAt) return false; }
			return Acknowledge(id);
		}

		/// <summary>
		/// Only pending entries go; the accepted ids remain.
		/// </summary>
		internal void Clear() => pending.Clear();

		internal bool Acknowledge(string id) {
			// A stale or mismatched id leaves the queue unchanged.
			if (pending.Count == 0 || pending.Peek().Id != id) return false;
			pending.Dequeue();
			return true;
		}
	}

	/// <summary>Hides the stock result screen behind its own alpha/input groups until released.</summary>
	internal sealed class FlightResultsGate {
		private System.Type resultsType;
		private bool lookedUp;

		// Keyed by the exact stock GameObject that received a gate.
		private readonly Dictionary<GameObject, CanvasGroup> held = new Dictionary<GameObject, CanvasGroup>();
		/// <summary>
		/// Once set, Hold does nothing for the rest of this gate's life.
		/// </summary>
		private bool failed;

		/// <summary>
		/// Destroyed groups compare equal to null in Unity and are skipped, so this turns false
		/// once no live, active gate remains.
		/// </summary>
		internal bool IsHolding { get { foreach(var group in held.Values) if(group != null && group.gameObject.activeInHierarchy) return true; return false; } }

		/// <summary>Hide any active stock result screen and stop it from fading in later.</summary>
		internal void Hold() {
			if (failed) return;
			try {
				if (!lookedUp) {
					lookedUp = true;
					// The dialog type is found by name in the assembly that defines FlightDriver,
					// and lookedUp stops this from running again.
					resultsType = typeof(FlightDriver).Assembly.GetType("KSP.UI.Dialogs.FlightResultsDialog");
					if (resultsType == null || !typeof(Component).IsAssignableFrom(resultsType)) throw new InvalidOperationException("Stock FlightResultsDialog component not found.");
				}
				// Gate each active stock dialog directly, and any child group that
				// ignores its parent groups. Do not destroy or deactivate the stock dialog.
				foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(resultsType)) {
					Component dialog = raw as Component;
					if (dialog == null || !dialog.gameObject.activeInHierarchy || (dialog is Behaviour behavior && !behavior.isActiveAndEnabled)) continue;
					Hide(dialog.gameObject);
					// A child group that ignores its parents would stay visible under a hidden
					// parent, so it gets its own gate.
					foreach (CanvasGroup group in dialog.GetComponentsInChildren<CanvasGroup>(true)) if (group.ignoreParentGroups) Hide(group.gameObject);
				}
				// Each call zeroes every held group again, including groups from earlier calls
				// whose dialogs were not found this time.
				foreach (CanvasGroup group in held.Values) if (group != null) Suppress(group);
			} catch (Exception e) {
				failed = true;
				// Any failure releases whatever was already hidden, so the stock dialog is not
				// left invisible.
				Release();
				RegisterToolbar.Log.Warning("[KerbalMemorial] Cannot defer Flight Results: " + e.Message);
			}
		}

		// Attach an independent CanvasGroup to the target, reusing one already held.
		// We never disable or destroy a stock dialog GameObject.
		private void Hide(GameObject target) {
			// A held group that Unity has since destroyed is replaced instead of reused.
			if (!held.TryGetValue(target, out var group) || group == null) {
				var before = target.GetComponents<CanvasGroup>();
				group = target.AddComponent<CanvasGroup>();
				// Comparing against the earlier components ensures the gate is a new group and not
				// a stock one; failure throws into Hold's handler.
				if (group == null || System.Array.IndexOf(before,group) >= 0) throw new InvalidOperationException("Could not attach an independent Flight Results canvas gate.");
				held[target] = group;
			}
			Suppress(group);
		}

		private static void Suppress(CanvasGroup group) { group.alpha = 0; group.interactable = false; group.blocksRaycasts = false; group.ignoreParentGroups = false; }

		internal void Release() {
			foreach (CanvasGroup group in held.Values) {
				if (group == null) continue;
				// The values are restored before Destroy, because Unity only removes the component
				// at the end of the frame.
				group.alpha = 1; group.interactable = true; group.blocksRaycasts = true;
				UnityEngine.Object.Destroy(group);
			}
			held.Clear();
		}
	}
	internal static class KrashIntegration {
		/// <summary>
		/// resolved makes Resolve run once, installed records whether a KRASH assembly was loaded,
		/// and warned limits logging to a single warning.
		/// </summary>
		private static bool resolved, installed, warned;
		// KRASH is optional and not a compilation dependency, so read its
		// state through reflection. Cache only the resulting field/property
		// MemberInfo objects, never KRASH instances.
		private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
		private const BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		private static MemberInfo persistentMember, activeMember;
		private static Type persistentType;
		private static MemberInfo FindMember(Type type, string name, BindingFlags flags) { MemberInfo m = type.GetField(name, flags); return m ?? type.GetProperty(name, flags); }

		private static object Read(MemberInfo member, object target) {
			FieldInfo field = member as FieldInfo; if (field != null) return field.GetValue(target);
			PropertyInfo p = member as PropertyInfo; return p == null ? null : p.GetValue(target, null);
		}

		private static void Resolve() {
			foreach(AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies) {
				Assembly assembly = loaded.assembly;
				if (assembly == null || !string.Equals(assembly.GetName().Name, "KRASH", StringComparison.OrdinalIgnoreCase)) continue;
				installed = true;
				Type type = assembly.GetType("KRASH.KRASHShelter", false);
				// Without the type, persistentMember stays null, Read then yields null, and the
				// getter drops to the file check.
				if (type == null) break;
				persistentMember = FindMember(type, "persistent", StaticFlags);
				break;
			}
			resolved = true;
		}

		internal static bool IsSimulationActive {
			get {
				try {
					if (!resolved) Resolve();
					if (!installed) return false;
					object persistent = Read(persistentMember, null);
					Type actual=persistent==null?null:persistent.GetType();
					// A destroyed Unity object reads as non-null here, so the overloaded
					// comparison is checked as well.
					if (persistent != null && !(persistent is UnityEngine.Object unity && unity == null) && actual!=null) {
						// The flag member is resolved again only when the runtime type of the
						// persistent object changes.
						if (persistentType != actual) { persistentType = actual; activeMember = FindMember(actual, "shelterSimulationActive", InstanceFlags); }
						object active = Read(activeMember, persistent);
						// Only a real bool is trusted; any other result falls through to the file
						// check.
						if (active is bool) return (bool)active;
					}
				} catch (Exception e) {
					if (!warned) { RegisterToolbar.Log.Warning("[KerbalMemorial] KRASH state unavailable: " + e.Message); warned = true; }
				}
				if (!installed) return false;
				if (!warned && persistentMember == null) { RegisterToolbar.Log.Warning("[KerbalMemorial] KRASH simulation flag not found; using its revert-file fallback."); warned = true; }
				// In the fallback, a KRASHRevert.sfs in the current save folder counts as an
				// active simulation, and no save folder means false.
				return !string.IsNullOrEmpty(HighLogic.SaveFolder) && File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "KRASHRevert.sfs"));
			}
		}
	}

	[KSPAddon(KSPAddon.Startup.Instantly, true)] internal class Startup : MonoBehaviour {
		private void Start() {
			string assemblyTitle="n/a", version="n/a";
			AssemblyTitleAttribute attribute=(AssemblyTitleAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(),typeof(AssemblyTitleAttribute),false);
			assemblyTitle=attribute?.Title??"TitleNotAvailable"; version=System.Reflection.Assembly.GetExecutingAssembly().FullName??"VersionNotAvailable";
			Debug.Log("[" + assemblyTitle + "] Version " + version);
		}
	}

	[KSPAddon(KSPAddon.Startup.MainMenu, true)] internal class InstallChecker : MonoBehaviour {
		private const string MODNAME = "KerbalMemorial", FOLDERNAME = "KerbalMemorial", EXPECTEDPATH = "KerbalMemorial/Plugins";

		// Startup check
		protected void Start() {

			// Loaded copies of this assembly whose url differs from the expected path mark a
			// misplaced install.
			var paths = AssemblyLoader.loadedAssemblies.Where(a => a.assembly.GetName().Name == Assembly.GetExecutingAssembly().GetName().Name).Where(a => a.url != EXPECTEDPATH);
			if (paths.Any()) {
				// Absolute paths are shown relative to the game root, unescaped and with the
				// platform's directory separators.
				IEnumerable<string> pathsConverted = paths.Select(a => a.path).Select(p => Uri.UnescapeDataString(new Uri(Path.GetFullPath(KSPUtil.ApplicationRootPath)).MakeRelativeUri(new Uri(p)).ToString().Replace('/', Path.DirectorySeparatorChar)));
				PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), "test", "Incorrect KerbalMemorial Installation", "KerbalMemorial has been installed incorrectly and will not function properly. All files should be located in KSP/GameData/KerbalMemorial. Do not move any files from inside that folder.\n\nIncorrect path(s):\n" + string.Join("\n", pathsConverted.ToArray()), "OK", false, HighLogic.UISkin, true, "");
				Debug.Log("Incorrect KerbalMemorial Installation: KerbalMemorial has been installed incorrectly and will not function properly. All files should be located in KSP/GameData/KerbalMemorial/Plugins. Do not move any files from inside that folder.\n\nIncorrect path(s):\n" + string.Join("\n", pathsConverted.ToArray()));
			}

			CleanupOldVersions();
		}

		private void CleanupOldVersions() {
			return;
		}
	}
}
