/*
 * Text measuring helpers: one estimates the width of a string from character classes, and the
 * other returns a copy of a style with its font shrunk so a label fits a given width.
 */
using UnityEngine;

internal class GUITools {
    /// <summary>
    /// Narrow characters count as half the size and all others as 0.9; for example, "it a" gives
    /// 0.5 + 0.5 + 0.5 + 0.9 = 2.4 × size, and an empty string gives 0.
    /// </summary>
    public static float GetGUITextLength(string text, float size) {
        float widthOfString = 0;
        for (int i = 0; i < text.Length; i++) {

            char c = text[i];
            switch (c) {
                case 'i':
                case 'j':
                case 'l':
                case 'r':
                case 't':
                case 'I':
                case 'J':
                case ' ':
                case ',':
                    widthOfString += 0.5f * (size);
                    break;
                default:
                    widthOfString += 0.9f * size;
                    break;
            }
        }
        return widthOfString;
    }

    /// <summary>
    /// Works on a copy, so the style passed in is unchanged. Text that already fits keeps its size;
    /// otherwise the size is divided by the overflow ratio and truncated, so text measuring 760 in
    /// a 380-wide rect has a ratio of 2, and a font size of 30 becomes 15.
    /// </summary>
    public static GUIStyle CalcAndSetFontSizeToTextWidth(GUIStyle style, string labelText, int rectWidth) {
        GUIStyle style1 = new GUIStyle(style);
        Vector2 labelTextDim = style1.CalcSize(new GUIContent(labelText));

        int defFontSize = style1.fontSize;

        float overscale = labelTextDim.x / (float)rectWidth;
        if (overscale > 1)
            style1.fontSize = (int)(style1.fontSize / overscale);

        return style1;
    }
}
