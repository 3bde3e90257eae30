namespace IF.Unity.Companion.Scripts
{
    /// <summary>
    /// Emotions of the Companion character, plus neutral.
    /// </summary>
    public enum CompanionEmotion
    {
        Neutral = 0,
        Happy = 1,
        Sad = 2,
        Sleeping = 3,
        /// <summary>
        /// Sleeping and Distrust share value 3 and compare equal.
        /// </summary>
        Distrust = 3,
        Wonder = 4,
        Death = 5,
        Disgust = 6,
        Evil = 7,
        Cry = 8,
        Love = 9,
        /// <summary>
        /// The robot has ten faces (0-9); Surprise wears Wonder's face and plays its trigger.
        /// </summary>
        Surprise = Wonder
    }
}
