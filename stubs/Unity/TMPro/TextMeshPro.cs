// Stand-in for TextMesh Pro's TMPro.TextMeshPro (engine not rebuilt): world-space text; all state is in TMP_Text.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
