// Stand-in for Unity's GlyphRenderMode (UnityEngine.TextCore.LowLevel): the colour modes keep the numbers the plug-in
// compares against.
namespace UnityEngine.TextCore.LowLevel;

public enum GlyphRenderMode
{
    SDFAA = 1,
    COLOR = 69652,
    COLOR_HINTED = 69656
}
