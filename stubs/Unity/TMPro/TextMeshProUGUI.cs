// Stand-in for TextMesh Pro's TMPro.TextMeshProUGUI (engine not rebuilt): text shown on a UI canvas; all state is in TMP_Text.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
