// Stand-in for TextMeshPro's sub-mesh renderer part (extra font atlases of a text object): a marker component only.
namespace TMPro
{
    public class TMP_SubMesh : UnityEngine.MonoBehaviour { }
}
