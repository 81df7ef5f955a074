/*
 * Defines the memorial's page among the game's custom difficulty settings, in every game mode,
 * with toggles for archiving, the wall theme, notifications, death plaques and importing existing
 * casualties, plus two plaque timings from 0 to 5 seconds.
 */
namespace KerbalMemorial {
    /// <summary>
    /// The public fields are what the parameter UI binds to, and each field's initializer gives the
    /// value a new game starts with.
    /// </summary>
    public class Settings : GameParameters.CustomParameterNode {
        public override string Title => "Kerbal Memorial";
        public override string Section => "Kerbal Memorial";
        public override string DisplaySection => Section;
        public override int SectionOrder => 1;
        public override GameParameters.GameMode GameMode =>
            GameParameters.GameMode.SANDBOX | GameParameters.GameMode.CAREER | GameParameters.GameMode.SCIENCE | GameParameters.GameMode.ANY;
        /// <summary>
        /// No difficulty presets change these values.
        /// </summary>
        public override bool HasPresets => false;
        [GameParameters.CustomParameterUI("Keep deaths across reverts",
            toolTip = "Archive incidents outside the save. Archived incidents never change the current roster.")]
        public bool permanentHistory = false;
        [GameParameters.CustomParameterUI("Use Alternate memorial wall theme",
            toolTip = "Off selects Classic; on selects the industrial Alternate wall.")]
        public bool alternateWallTheme = false;
        [GameParameters.CustomParameterUI("Hide theme button on memorial wall",
            toolTip = "The theme can still be selected from the Memorial Settings / Help tab.")]
        public bool hideWallThemeButton = false;
        [GameParameters.CustomParameterUI("Show casualty notifications",
            toolTip = "Show a message for newly detected incidents, not historical imports.")]
        public bool notifications = true;
        [GameParameters.CustomParameterUI("Show memorial plaque on death",
            toolTip = "Show each newly confirmed fatality plaque after the configured delay. Off leaves stock Flight Results unchanged.")]
        public bool showDeathPlaques = true;
        /// <summary>
        /// With 51 steps across 0 to 5, each step is (5 − 0) / 50 = 0.1 s, which matches the
        /// one-decimal display format.
        /// </summary>
        [GameParameters.CustomFloatParameterUI("Death plaque delay (seconds)",
            minValue = 0f, maxValue = 5f, stepCount = 51, displayFormat = "F1",
            toolTip = "Real-time quiet interval after the last death or accident event before a new plaque can appear. Zero means no intentional delay.")]
        public float deathPlaqueDelay = 1.5f;
        [GameParameters.CustomFloatParameterUI("Death plaque fade (seconds)",
            minValue = 0f, maxValue = 5f, stepCount = 51, displayFormat = "F1",
            toolTip = "Real-time duration of both fade-in and fade-out for each automatic death plaque. Zero disables both animations.")]
        public float deathPlaqueFadeDuration = 2f;
        /// <summary>
        /// The same 0.1 s steps apply to the fade duration above.
        /// </summary>
        [GameParameters.CustomParameterUI("Import existing casualties",
            toolTip = "Record already dead or missing crew when the tracker first sees them. Dates may be unknown.")]
        public bool importExisting = true;
    }
}
