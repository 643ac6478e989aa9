/*
 * Plays the short or long horn a requested number of times, one play after another. SoundHorn only
 * stores a repeat count in a static field, and Update on the component instance plays the clip
 * whenever it is idle and counts down, so every caller shares one count per horn.
 */
using UnityEngine;

public class HornSignals : MonoBehaviour {

    private AudioSource m_asShort;
    private AudioSource m_asLong;

    private static uint m_iRepeatLong = 0;
    private static uint m_iRepeatShort = 0;

    void Start () {
        m_asShort = transform.FindChild("Horn_Short").audio;
        m_asLong = transform.FindChild("Horn_Long").audio;
    }

    //! @brief Sounds on of the horns
    public static bool SoundHorn(bool shortHorn, uint repeat) {
        if(shortHorn) {
            // A new request is refused with false until the last repeat has started; e.g.
            // SoundHorn(true, 3) followed by SoundHorn(true, 1) before the third play begins
            // returns false.
            if(m_iRepeatShort > 0) return false;
            m_iRepeatShort = repeat;
        }
        else {
            if(m_iRepeatLong > 0) return false;
            m_iRepeatLong = repeat;
        }

        return true;
    }
	
	void Update () {
        if(m_iRepeatLong > 0 && !m_asLong.isPlaying) { 
            m_asLong.Play(); 
            m_iRepeatLong--;
        }

        if(m_iRepeatShort > 0 && !m_asShort.isPlaying) { 
            m_asShort.Play(); 
            m_iRepeatShort--; 
        }
	}
}
