// Stand-in for TextMeshPro's text component.
namespace TMPro;

public class TMP_Text : UnityEngine.MonoBehaviour
{
    public string text { get; set; } = "";
}
