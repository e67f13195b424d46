using UnityEngine;

namespace SoundPropagation;

// One extra opening a Route can also come through (next to the doorways the map's graph already
// joins), such as a Linked Portal or a map teleporter. The Through-wall copy never uses either.
internal sealed class Link
{
    // Grid cells a sound enters the opening from.
    public int[] Entries;
    // Where it comes out.
    public int Exit;
    // The opening's two ends.
    public Vector3 From;
    /// <summary>
    /// A Route through a Link counts no metres between From and To, and pays PortalDb for each
    /// crossing instead.
    /// </summary>
    public Vector3 To;
    // Only for the log and the debug picture.
    public string Name;
}
