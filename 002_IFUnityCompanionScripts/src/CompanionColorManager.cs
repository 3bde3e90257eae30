namespace IF.Unity.Companion.Scripts
{
    using UnityEngine;

    /// <summary>
    /// Tints the companion's body with the colour of an emotion index (the robot asset's colour manager, one
    /// colour per face).
    /// </summary>
    public class CompanionColorManager : MonoBehaviour
    {
        [Tooltip("Renderers whose material takes the body colour.")]
        public Renderer[] BodyRenderers = new Renderer[0];

        [Tooltip("Body colour per emotion index (CompanionEmotion).")]
        public Color[] Colors = new Color[0];

        public void ChangeBodyColor(int index)
        {
            if (index < 0 || index >= Colors.Length)
            {
                return;
            }

            foreach (var body in BodyRenderers)
            {
                if (body != null)
                {
                    body.material.color = Colors[index];
                }
            }
        }
    }
}
