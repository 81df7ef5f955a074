// Stand-in for the crash-simulator mod: its shelter object, whose flag the host sets to start
// or end a simulation.
using UnityEngine;

namespace KRASH
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KRASHShelter : MonoBehaviour
    {
        public static KRASHShelter persistent;
        public bool shelterSimulationActive;
        private void Awake() => persistent = this;
    }
}
