/*
 * Exposes an optional FlightTracker API through reflection, so calls work whether or not that
 * assembly is loaded. FindAssembly looks once through the loaded assemblies for the API type and
 * its static Instance and OnFlightTrackerUpdated fields. Initialize reads the live instance and
 * binds each API method to a typed delegate. Every public wrapper goes through IsAvailable, which
 * re-runs Initialize, and falls back to a stock value when the API is missing, was destroyed, or
 * throws. All state is static and shared by these calls.
 */
using System;
using System.Globalization;
using System.Reflection;

// Reflection-based helper for FlightTracker. It binds the FlightTracker API
// at runtime without requiring a compile-time reference.
public static class FlightTrackerWrapper
{
    private const string AssemblyName = "FlightTracker";
    private const string ApiTypeName = "FlightTracker.FlightTrackerApi";

    /// <summary>
    /// Set before the search starts, so the scan runs at most once per session, even if it fails or
    /// finds nothing.
    /// </summary>
    private static bool assemblySearched;
    private static Type apiType;
    private static object apiInstance;
    private static FieldInfo instanceField;
    private static FieldInfo updateEventField;

    /// <summary>
    /// These delegates are bound to the current apiInstance. They are only valid while available is
    /// true, and Initialize rebinds them whenever it finds a new instance.
    /// </summary>
    private static Func<double, string> convertUtToString;
    private static Func<string, int> getNumberOfFlights;
    private static Func<string, double> getRecordedMissionTimeSeconds;
    private static Func<string, double> getRecordedMissionTimeHours;
    private static Func<string, double> getLaunchTime;
    private static Func<string, int> getNumberOfWorldFirsts;
    private static Func<Vessel, double> vesselRealMet;
    private static Func<Guid, double> vesselRealMetGuid;

    /// <summary>
    /// True only after every delegate below bound successfully against a live instance.
    /// </summary>
    private static bool available;

    public static bool IsInstalled
    {
        get
        {
            // Only the type lookup is needed here, so this can be true while IsAvailable is false,
            // for example when Instance is still null.
            FindAssembly();
            return apiType != null;
        }
    }

    public static bool IsAvailable => Initialize();

    private static void FindAssembly()
    {
        if (assemblySearched)
            return;

        assemblySearched = true;

        try
        {
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
            {
                var assembly = loaded.assembly;
                // Assembly names are compared ignoring case. An assembly with the right name but
                // without the API type is skipped, and the loop moves on to the next one.
                if (!string.Equals(
                    assembly.GetName().Name,
                    AssemblyName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                apiType = assembly.GetType(ApiTypeName);
                if (apiType == null)
                    continue;

                instanceField = apiType.GetField(
                    "Instance",
                    BindingFlags.Public | BindingFlags.Static);
                updateEventField = apiType.GetField(
                    "OnFlightTrackerUpdated",
                    BindingFlags.Public | BindingFlags.Static);
                return;
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning(
                "[FlightTrackerWrapper] Assembly search failed: " + e);
        }
    }

    public static bool Initialize()
    {
        // The `!=` here is Unity's overloaded operator, which treats a destroyed object as null. A
        // destroyed instance therefore clears the cached state and forces a full rebind instead of
        // calling into a dead object.
        if (available)
        {
            var existing = apiInstance as UnityEngine.Object;
            if (existing != null)
                return true;

            available = false;
            apiInstance = null;
        }

        FindAssembly();
        if (apiType == null || instanceField == null)
            return false;

        try
        {
            var instance = instanceField.GetValue(null);
            if (instance == null)
                return false;

            // An instance that is not a UnityEngine.Object is rejected, because the liveness check
            // above depends on Unity's null semantics.
            var unityObject = instance as UnityEngine.Object;
            if (unityObject == null)
                return false;

            // Must be assigned before the Bind calls, since Bind creates each delegate against
            // apiInstance.
            apiInstance = instance;

            convertUtToString = Bind<Func<double, string>>(
                "ConvertUtToString");
            getNumberOfFlights = Bind<Func<string, int>>(
                "GetNumberOfFlights");
            getRecordedMissionTimeSeconds = Bind<Func<string, double>>(
                "GetRecordedMissionTimeSeconds");
            getRecordedMissionTimeHours = Bind<Func<string, double>>(
                "GetRecordedMissionTimeHours");
            getLaunchTime = Bind<Func<string, double>>(
                "GetLaunchTime");
            getNumberOfWorldFirsts = Bind<Func<string, int>>(
                "GetNumberOfWorldFirsts");
            // Both overloads share the name VesselRealMet. Bind tells them apart by the delegate's
            // parameter type, Vessel or Guid.
            vesselRealMet = Bind<Func<Vessel, double>>(
                "VesselRealMet");
            vesselRealMetGuid = Bind<Func<Guid, double>>(
                "VesselRealMet");

            available = convertUtToString != null
                && getNumberOfFlights != null
                && getRecordedMissionTimeSeconds != null
                && getRecordedMissionTimeHours != null
                && getLaunchTime != null
                && getNumberOfWorldFirsts != null
                && vesselRealMet != null
                && vesselRealMetGuid != null;

            if (available)
                UnityEngine.Debug.Log("[FlightTrackerWrapper] API initialized");

            return available;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning(
                "[FlightTrackerWrapper] Initialization failed: " + e);
            return false;
        }
    }

    private static T Bind<T>(string methodName) where T : class
    {
        // The lookup types come from the delegate's Invoke signature. For Func<string, int> this
        // searches for a public instance method taking exactly (string) that returns exactly int.
        var signature = typeof(T).GetMethod("Invoke");
        var parameters = signature.GetParameters();
        var types = new Type[parameters.Length];

        for (int i = 0; i < parameters.Length; ++i)
            types[i] = parameters[i].ParameterType;

        var method = apiType.GetMethod(
            methodName,
            BindingFlags.Public | BindingFlags.Instance,
            null,
            types,
            null);

        if (method == null)
        {
            UnityEngine.Debug.LogWarning(
                "[FlightTrackerWrapper] Method not found: " + methodName);
            return null;
        }

        // The return type must match exactly. A method returning float where double is expected is
        // rejected rather than converted.
        if (method.ReturnType != signature.ReturnType)
        {
            UnityEngine.Debug.LogWarning(
                "[FlightTrackerWrapper] Incorrect return type: " + methodName);
            return null;
        }

        // Passing false for throwOnBindFailure makes a failed bind return null instead of
        // throwing. The null then makes available false.
        return Delegate.CreateDelegate(
            typeof(T),
            apiInstance,
            method,
            false) as T;
    }

    private static TResult SafeCall<TResult>(
        Func<TResult> function,
        TResult fallback)
    {
        // The availability check runs on every call, so each wrapper call also pays for the
        // liveness test in Initialize. Any exception from the API is swallowed and replaced by the
        // fallback.
        if (!IsAvailable)
            return fallback;

        try
        {
            return function();
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    public static string ConvertUtToString(double time)
        => SafeCall(() => convertUtToString(time), FormatHours(time));

    public static string ConvertUTToString(double time)
        => ConvertUtToString(time);

    public static int GetNumberOfFlights(string kerbalName)
        => SafeCall(() => getNumberOfFlights(kerbalName), 0);

    public static double GetRecordedMissionTimeSeconds(string kerbalName)
        => SafeCall(
            () => getRecordedMissionTimeSeconds(kerbalName),
            0.0);

    public static double GetRecordedMissionTimeHours(string kerbalName)
        => SafeCall(
            () => getRecordedMissionTimeHours(kerbalName),
            0.0);

    public static double GetLaunchTime(string kerbalName)
        => SafeCall(() => getLaunchTime(kerbalName), 0.0);

    public static int GetNumberOfWorldFirsts(string kerbalName)
        => SafeCall(() => getNumberOfWorldFirsts(kerbalName), 0);

    public static double VesselRealMet(Vessel vessel)
    {
        // Checked before SafeCall, because building the fallback reads vessel.missionTime.
        if (vessel == null)
            return 0.0;

        return SafeCall(
            () => vesselRealMet(vessel),
            vessel.missionTime);
    }

    /// <summary>
    /// This overload does not use SafeCall, so the linear vessel scan in GetStockMissionTime runs
    /// only when the API is unavailable or throws.
    /// </summary>
    public static double VesselRealMet(Guid vesselId)
    {
        if (IsAvailable)
        {
            try
            {
                return vesselRealMetGuid(vesselId);
            }
            catch (Exception)
            {
                // Fall through to stock mission time.
            }
        }

        return GetStockMissionTime(vesselId);
    }

    public static
        global::EventData<global::ProtoCrewMember>
        OnFlightTrackerUpdated
    {
        get
        {
            // The static field is re-read on every access, so callers get whatever event object
            // the API currently holds.
            if (!IsAvailable || updateEventField == null)
                return null;

            try
            {
                // A field holding some other type yields null through `as` instead of throwing.
                return updateEventField.GetValue(null)
                    as global::EventData<global::ProtoCrewMember>;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static bool
        AddUpdateCallback(
            global::EventData<global::ProtoCrewMember>.OnEvent callback)
    {
        // Returns false when nothing was registered, either because the callback is null or
        // because no event is reachable.
        if (callback == null)
            return false;

        var evt = OnFlightTrackerUpdated;
        if (evt == null)
            return false;

        evt.Add(callback);
        return true;
    }

    public static void
        RemoveUpdateCallback(
            global::EventData<global::ProtoCrewMember>.OnEvent callback)
    {
        if (callback == null)
            return;

        var evt = OnFlightTrackerUpdated;
        // When the event is unreachable this does nothing, so removing a callback is always safe
        // to call during teardown.
        evt?.Remove(callback);
    }

    private static double GetStockMissionTime(Guid vesselId)
    {
        if (FlightGlobals.Vessels == null)
            return 0.0;

        // Returns the mission time of the first vessel with a matching id. It returns 0.0 when the
        // vessel list is null or no vessel matches.
        foreach (var vessel in FlightGlobals.Vessels)
        {
            if (vessel != null && vessel.id == vesselId)
                return vessel.missionTime;
        }

        return 0.0;
    }

    private static string FormatHours(double time)
    {
        // Seconds become whole hours, rounded down. For example, 44,442,000 s gives 12345 h, the
        // text "12345" is longer than 4 characters, so its last three digits are dropped and the
        // result is "12k". A value of 9999 h stays "9999".
        time = time / 60 / 60;
        time = (int)Math.Floor(time);

        string text = time.ToString(CultureInfo.CurrentCulture);
        if (text.Length > 4)
            text = text.Substring(0, text.Length - 3) + "k";

        return text;
    }
}
