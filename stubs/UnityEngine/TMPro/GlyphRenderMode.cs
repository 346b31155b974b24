// Stand-in for Unity's GlyphRenderMode (UnityEngine.TextCore.LowLevel): the colour mode keeps the number the plug-in
// compares against.
namespace UnityEngine.TextCore.LowLevel;

public enum GlyphRenderMode
{
    SDFAA = 1,
    COLOR = 69652
}
