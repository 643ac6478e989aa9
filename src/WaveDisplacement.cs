/*
 * Drives up to four wind-aligned Gerstner waves. Each LateUpdate copies the inspector settings
 * into static fields, turns the wind heading into wave directions, and pushes them to the water
 * tile's material. GerstnerOffset4_4 evaluates the same wave sum on the CPU for any XZ point from
 * those statics, so callers see the current wind only after this frame's LateUpdate.
 */
using UnityEngine;


public class WaveDisplacement : MonoBehaviour {
	
	/// <summary>
	/// Components x and y apply to waves A and B, and z and w to waves C and D. A zero amplitude in
	/// z or w removes that wave from every offset and normal term.
	/// </summary>
	public Vector4 m_v4Amplify = new Vector4(20.5f, 1.5f, 0, 0);
	public Vector4 m_v4Frequency = new Vector4(0.03f, 0.1f, 0, 0);
	public Vector4 m_v4Speed = new Vector4(1f, 1f, 0, 0);
	public Vector4 m_v4Direction = new Vector4(0f, 0f, 0f, 0f);
	
	/// <summary>
	/// These are read by GerstnerOffset4_4 and overwritten from the instance fields every
	/// LateUpdate, so a direct edit lasts only until then.
	/// </summary>
	public static Vector4 Amplify = new Vector4 (20.5f, 1.5f, 0, 0);
	public static Vector4 Frequency = new Vector4 (0.03f, 0.1f, 0, 0);
	public static Vector4 Speed = new Vector4 (1, 1, 0, 0);
	public static Vector4 DirectionAB = new Vector4 (0.8f, 0.6f, -1.0f, 0.2f);
	public static Vector4 DirectionCD = new Vector4 (0.0f, 0.0f, 0.0f, 0.0f);
	
	private GameObject m_goWater;
	private Transform m_WaveTrans;
	
	/// <summary>
	/// The phase is frequency times dot(direction, xz) plus Time.time times speed. The horizontal
	/// offset sums cos(phase)·amplitude·direction, the vertical offset sums sin(phase)·amplitude,
	/// and the normal leans against the slopes with y fixed at 2. Example: one wave with amplitude
	/// 1.5, frequency 0.1, direction (1,0) and phase 0 gives offset (1.5, 0, 0) and a normal along
	/// (-0.15, 2, 0).
	/// </summary>
	public static void GerstnerOffset4_4 ( Vector2 xzVtx, out Vector3 offset, out Vector3 normal ){
		
		Vector4 AB = new Vector4(Amplify.x * DirectionAB.x, Amplify.x * DirectionAB.y, Amplify.y * DirectionAB.z, Amplify.y * DirectionAB.w);
		Vector4 CD = new Vector4(Amplify.z * DirectionCD.x, Amplify.z * DirectionCD.y, Amplify.w * DirectionCD.z, Amplify.w * DirectionCD.w);
		Vector4 freqAB = new Vector4(Frequency.x * Amplify.x * DirectionAB.x, Frequency.x * Amplify.x * DirectionAB.y, Frequency.y * Amplify.y * DirectionAB.z, Frequency.y * Amplify.y * DirectionAB.w);
		Vector4 freqCD = new Vector4(Frequency.z * Amplify.z * DirectionCD.x, Frequency.z * Amplify.z * DirectionCD.y, Frequency.w * Amplify.w * DirectionCD.z, Frequency.w * Amplify.w * DirectionCD.w);
		
		float fAB_0 = Vector2.Dot(new Vector2(DirectionAB.x, DirectionAB.y), xzVtx);
		float fAB_1 = Vector2.Dot(new Vector2(DirectionAB.z, DirectionAB.w), xzVtx);
		float fCD_2 = Vector2.Dot(new Vector2(DirectionCD.x, DirectionCD.y), xzVtx);
		float fCD_3 = Vector2.Dot(new Vector2(DirectionCD.z, DirectionCD.w), xzVtx);
		Vector4 directionTerm = new Vector4(fAB_0 * Frequency.x, fAB_1 * Frequency.y, fCD_2 * Frequency.z, fCD_3 * Frequency.w);
		
		Vector4 xTime = Time.time * Speed;
		Vector4 TimeNormal = new Vector4(Mathf.Cos(directionTerm.x + xTime.x), Mathf.Cos(directionTerm.y + xTime.y), Mathf.Cos(directionTerm.z + xTime.z), Mathf.Cos(directionTerm.w + xTime.w));
		Vector4 TimeAmped = new Vector4(Mathf.Sin(directionTerm.x + xTime.x), Mathf.Sin(directionTerm.y + xTime.y), Mathf.Sin(directionTerm.z + xTime.z), Mathf.Sin(directionTerm.w + xTime.w));
		
		
		offset.x = Vector4.Dot ( TimeNormal, new Vector4(AB.x, AB.z, CD.x, CD.z));
		offset.z = Vector4.Dot ( TimeNormal, new Vector4(AB.y, AB.w, CD.y, CD.w));
		offset.y = Vector4.Dot ( TimeAmped, Amplify);
		
		normal.x = -1 * Vector4.Dot(TimeNormal, new Vector4(freqAB.x, freqAB.z, freqCD.x, freqCD.z));
		normal.y = 2.0f;
		normal.z = -1 * Vector4.Dot(TimeNormal, new Vector4(freqAB.y, freqAB.w, freqCD.y, freqCD.w));
		normal = normal.normalized;
	}
	
	void Start () {
		m_goWater = GameObject.Find("WATER/WaterObject/Tile");
		
		GameObject goWaveHelper = new GameObject("WaveDirectionHelper");
		goWaveHelper.transform.parent = transform;
		m_WaveTrans = goWaveHelper.transform;
	}
	
	void LateUpdate() {
		Amplify = m_v4Amplify;
		Frequency = m_v4Frequency;
		Speed = m_v4Speed;
		
		// Wave headings are the wind heading minus 180 degrees, with the second and third waves
		// spread 21 degrees one way and 13 degrees the other. The fourth wave's rotation is 0, so
		// it always points along +z.
		float fWindDir = Script_Flowing_Wind.m_fWindDirIN - 180.0f;
		Vector4 v4WindSpread = new Vector4(fWindDir, fWindDir-21.0f, fWindDir+13.0f, 0f);
		
		// The helper is reset to +z before each rotation so that each Y rotation is absolute
		// rather than stacked on the last. Its forward x and z then give a unit heading.
		m_WaveTrans.forward = Vector3.forward;
		m_WaveTrans.Rotate(new Vector3(0, v4WindSpread.x, 0));
		DirectionAB.x = m_WaveTrans.forward.x;
		DirectionAB.y = m_WaveTrans.forward.z;
		
		m_WaveTrans.forward = Vector3.forward;
		m_WaveTrans.Rotate(new Vector3(0, v4WindSpread.y, 0));
		DirectionAB.z = m_WaveTrans.forward.x;
		DirectionAB.w = m_WaveTrans.forward.z;
		
		m_WaveTrans.forward = Vector3.forward;
		m_WaveTrans.Rotate(new Vector3(0, v4WindSpread.z, 0));
		DirectionCD.x = m_WaveTrans.forward.x;
		DirectionCD.y = m_WaveTrans.forward.z;
		
		m_WaveTrans.forward = Vector3.forward;
		m_WaveTrans.Rotate(new Vector3(0, v4WindSpread.w, 0));
		DirectionCD.z = m_WaveTrans.forward.x;
		DirectionCD.w = m_WaveTrans.forward.z;
		
		
		m_goWater.renderer.material.SetVector("_GAmplitude", Amplify * 2f);
		m_goWater.renderer.material.SetVector("_GFrequency",  Frequency);
		m_goWater.renderer.material.SetVector("_GSteepness",  new Vector4(1,1,1,1));
		m_goWater.renderer.material.SetVector("_GSpeed", Speed);
		m_goWater.renderer.material.SetVector("_GDirectionAB", DirectionAB * 0.5f);
		m_goWater.renderer.material.SetVector("_GDirectionCD", DirectionCD * 0.5f);
	}
}
