/*
 * Static immediate-mode GUI helpers that draw event and race entries as large buttons, add labels
 * and textures, and return whether the button was pressed. Row helpers take an index, stack rows
 * at fixed spacing and alternate the background style between 4 and 5 by index parity. Event names
 * and locations are passed through GUITools.CalcAndSetFontSizeToTextWidth so long text shrinks to
 * fit its width. The list, event and race helpers drop a press while touchMoved is set, so a drag
 * is not read as a tap.
 */
using UnityEngine;
using System.Collections.Generic;

public class CompoundControls : MonoBehaviour {
    static Dictionary<string, int> ac;
    public CompoundControls() {
    }
    /// <summary>
    /// Full-screen mode widens the card by 600 and shifts the text and logo right by half of that,
    /// so the name label moves from x 300 to 600. The aspect flag sets the card height to 800 or
    /// 1000 and moves the date line to match.
    /// </summary>
    public static bool MainEventButton(string eventName, string eventLoc, string eventDate, Texture flag, Texture logo, Texture image, GUISkin skin, bool touchMoved, bool showFullscreen) {
        float off = 0.0f;
        if (showFullscreen)
            off = 600.0f;

        // Drawn first, so the labels and textures painted after it appear on top while the button
        // still takes the click.
        bool buttonPress = GUI.Button(new Rect(100, 150, 800 + off, MainGUI.m_bUse16_10 ? 800 : 1000), "", skin.customStyles[0]);
        GUI.Label(new Rect(300 + off / 2, 200, 575, 75), eventName, GUITools.CalcAndSetFontSizeToTextWidth(skin.customStyles[1], eventName, 575));
        GUI.Label(new Rect(400 + off / 2, 300, 475, 50), eventLoc, GUITools.CalcAndSetFontSizeToTextWidth(skin.customStyles[2], eventLoc, 475));
        GUI.Label(new Rect(125 + off / 2, MainGUI.m_bUse16_10 ? 850 : 1050, 750, 35), eventDate, skin.customStyles[3]);

        if (logo != null)
            GUI.DrawTexture(new Rect(125 + off / 2, 175, 150, 200), logo, ScaleMode.ScaleToFit);
        if (flag != null)
            GUI.DrawTexture(new Rect(300 + off / 2, 290, 75, 50), flag, ScaleMode.StretchToFill);

        if (image != null)
            GUI.DrawTexture(new Rect(125f, 400, 750 + off, MainGUI.m_bUse16_10 ? 420 : 620), image, ScaleMode.ScaleAndCrop);

        return buttonPress;
    }
    public static bool ListEventButton(int id, string eventName, string eventLoc, string eventDate, Texture flag, Texture logo, GUISkin skin, bool touchMoved) {
        // Rows are spaced 225 apart but are 200 tall, which leaves a 25-unit gap; index 2 starts
        // at y 450 and uses style 4.
        float disty = id * 225;

        bool buttonPress = GUI.Button(new Rect(0, disty, 550, 200), "", skin.customStyles[4 + id % 2]);

        GUI.Label(new Rect(160, disty + 40, 380, 50), eventName, GUITools.CalcAndSetFontSizeToTextWidth(skin.customStyles[6], eventName, 380));
        GUI.Label(new Rect(210, disty + 105, 330, 50), eventLoc, GUITools.CalcAndSetFontSizeToTextWidth(skin.customStyles[7], eventLoc, 330));
        GUI.Label(new Rect(160, disty + 150, 380, 35), eventDate, skin.customStyles[8]);

        if (logo != null) {
            GUI.DrawTexture(new Rect(10, disty + 10, 135, 180), logo, ScaleMode.ScaleToFit);
        }
        if (flag != null)
            GUI.DrawTexture(new Rect(160, disty + 100, 38, 25), flag, ScaleMode.StretchToFill);

        return buttonPress && !touchMoved;
    }
    /// <summary>
    /// Rows are 75 units apart and touch each other; the class text is shown only when there is no
    /// logo.
    /// </summary>
    public static bool ListRaceButton(int id, Texture logo, string raceClass, string raceName, string raceGender, string raceDate, string raceLoc, string raceState, GUISkin skin, bool touchMoved) {
        float disty = id * 75;

        bool buttonPress = GUI.Button(new Rect(0, disty, 1500, 75), "", skin.customStyles[4 + id % 2]);

        if (logo != null) {
            GUI.DrawTexture(new Rect(10, disty + 10, 110, 55), logo, ScaleMode.ScaleToFit);
        }
        else {
            GUI.Label(new Rect(10, disty + 30, 110, 50), raceClass, skin.customStyles[8]);
        }

        GUI.Label(new Rect(190, disty + 25, 350, 50), raceName, skin.customStyles[6]);
        GUI.Label(new Rect(540, disty + 30, 100, 50), raceGender, skin.customStyles[8]);
        GUI.Label(new Rect(740, disty + 30, 300, 50), raceDate, skin.customStyles[8]);
        GUI.Label(new Rect(1040, disty + 30, 250, 50), raceLoc, skin.customStyles[8]);

        // "replay", "live" and "notracking" each get their own style, and "notracking" is shown as
        // "no tracking"; any other state keeps style 8 and is displayed as given.
        GUIStyle stle = skin.customStyles[8];
        if (raceState == "replay")
            stle = skin.customStyles[9];
        else if (raceState == "live")
            stle = skin.customStyles[10];
        else if (raceState == "notracking") {
            stle = skin.customStyles[11];
            raceState = "no tracking";
        }
        
        GUI.Label(new Rect(1290, disty + 30, 200, 50), raceState, stle);
        return buttonPress && !touchMoved;
    }
    /// <summary>
    /// Offsets every element by x and y; the button is drawn after the labels over a 940x475 area.
    /// </summary>
    public static bool EventButton(int x, int y, string eventName, string eventLoc, string eventDate, GUIStyle style, bool touchMoved) {
        GUI.Label(new Rect(30 + x, 30 + y, 100, 25), eventName, style);

        GUI.Label(new Rect(30 + x, 150 + y, 100, 25), eventLoc, style);

        GUI.Label(new Rect(30 + x, 260 + y, 100, 25), eventDate, style);


        if (GUI.Button(new Rect(0 + x, 0 + y, 940, 475), "") && !touchMoved) {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Only the vertical position varies, and all six labels share one style.
    /// </summary>
    public static bool RaceButton(int y, string raceClass, string raceName, string raceGender, string raceDate, string raceLoc, string raceState, GUIStyle style, bool touchMoved) {
        GUI.Label(new Rect(40, 30 + y, 100, 100), raceClass, style);
        GUI.Label(new Rect(300, 30 + y, 100, 100), raceName, style);
        GUI.Label(new Rect(600, 30 + y, 100, 100), raceGender, style);
        GUI.Label(new Rect(900, 30 + y, 100, 100), raceDate, style);
        GUI.Label(new Rect(1300, 30 + y, 100, 100), raceLoc, style);
        GUI.Label(new Rect(1700, 30 + y, 100, 100), raceState, style);


        if (GUI.Button(new Rect(30, 0 + y, 1870, 100), "") && !touchMoved) {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Everything shifts down 100 units when the aspect flag is off, the same vertical offset the
    /// other layouts use.
    /// </summary>
    public static void CenterLoadingLabel(string labelText, Texture loadingTexture, GUISkin skin) {
        GUI.Box(new Rect(325, MainGUI.m_bUse16_10 ? 450 : 550, 950, 100), "", skin.customStyles[14]);
        GUI.DrawTexture(new Rect(345, MainGUI.m_bUse16_10 ? 460 : 560, 80, 80), loadingTexture, ScaleMode.ScaleToFit);
        GUI.Label(new Rect(475, MainGUI.m_bUse16_10 ? 475 : 575, 755, 50), labelText, skin.customStyles[3]);
    }
}
