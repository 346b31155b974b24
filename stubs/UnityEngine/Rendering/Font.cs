// Stand-in for Unity's Font (UnityEngine): the host names the code points a font can draw.
namespace UnityEngine;

public class Font : Object
{
    private readonly (int First, int Last)[] ranges;

    public Font(string name, params (int First, int Last)[] ranges)
    {
        this.name = name;
        this.ranges = ranges;
    }

    public bool HasCharacter(int codePoint)
    {
        foreach (var (first, last) in ranges)
        {
            if (codePoint >= first && codePoint <= last)
                return true;
        }
        return false;
    }
}
