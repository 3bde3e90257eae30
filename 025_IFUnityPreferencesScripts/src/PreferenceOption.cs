namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// One choice a dropdown presents: the value stored and the label shown.
    /// </summary>
    public sealed class PreferenceOption
    {
        /// <summary>
        /// Value is stored as given; validators compare it as int or by its string form.
        /// </summary>
        public PreferenceOption(object value, string label)
        {
            Value = value;
            Label = label;
        }

        public object Value { get; }

        public string Label { get; }
    }
}
