namespace IF.Unity.Preferences.Scripts
{
    public enum PreferenceControlKind
    {
        Toggle,
        Slider,
        /// <summary>
        /// Stepper is declared here, but no descriptor in this file uses it.
        /// </summary>
        Stepper,
        Dropdown,
        // A free-text setting, where the value is a string rather than a pick from a list.
        Text
    }

    public enum PreferenceCategory
    {
        /// <summary>
        /// The order of these values is the order of the tabs, so moving a value moves its tab.
        /// </summary>
        Display,
        Graphics,
        Effects,
        Audio,
        Comfort,
        Assistant,
        World,
        Advanced
    }
}
