// Stand-in for TextMeshPro: text components, font assets and alignment.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

/// <summary>
/// Imitates the TextMeshPro text and font types as bare property holders; its alignment enum lists
/// only five names, unlike TextMeshPro's much fuller set of alignments.
/// </summary>
public enum TextAlignmentOptions { TopLeft, Left, Center, MidlineLeft, MidlineRight }

public class TMP_FontAsset : Object { }

public class TMP_Text : Graphic
{
    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public bool enableAutoSizing { get; set; }
    public TMP_FontAsset font { get; set; }
    public TextAlignmentOptions alignment { get; set; }
}

public class TextMeshProUGUI : TMP_Text { }
