namespace IF.Unity.UX.Scripts
{
    /// <summary>
    /// The quality ladder's neighbour arithmetic, in one index base.
    ///
    /// The levels are ordered by <see cref="UnityEngine.QualitySettings.GetQualityLevel"/> index, so "cheaper" means the
    /// next index.
    /// </summary>
    public class QualityLevelLadder
    {
        /// <summary>
        /// Whether there is anywhere cheaper to go. False when there are no levels, when this index is outside them, or
        /// at the bottom.
        /// </summary>
        public bool HasCheaper(int level, int levelCount)
        {
            // With 3 levels, indices 0 and 1 have a cheaper neighbour and 2 does not.
            return levelCount > 0 && level >= 0 && level < levelCount - 1;
        }

        /// <summary>
        /// The index to switch to, or <paramref name="level"/> back again where there is nothing to go to.
        /// </summary>
        public int NextCheaper(int level, int levelCount)
        {
            // Returns the input unchanged at the bottom or out of range, so callers can compare
            // the result with the input to see whether anything changed.
            return HasCheaper(level, levelCount) ? level + 1 : level;
        }
    }
}
