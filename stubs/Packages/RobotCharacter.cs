// Stand-in for the robot character asset the companion is built on (global namespace): EmotionChanger shows the eye
// and mouth set of an emotion index by activating that child object of each list.
using UnityEngine;

public class EmotionChanger : MonoBehaviour
{
    public GameObject[] Eyes = new GameObject[0];
    public GameObject[] Mouths = new GameObject[0];
    public int EyesIndex { get; private set; } = -1;
    public int MouthIndex { get; private set; } = -1;

    public void SetEmotionEyes(int index) => EyesIndex = Show(Eyes, index, EyesIndex);
    public void SetEmotionMouth(int index) => MouthIndex = Show(Mouths, index, MouthIndex);

    private static int Show(GameObject[] set, int index, int current)
    {
        if (index < 0 || index >= set.Length) return current;
        for (var i = 0; i < set.Length; i++)
            if (set[i] != null) set[i].SetActive(i == index);
        return index;
    }
}
