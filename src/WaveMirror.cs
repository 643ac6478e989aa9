/*
 * Negates the object's world y whenever OnRenderObject runs for the camera of exactly that name; a
 * second such call restores it.
 */
using UnityEngine;


public class WaveMirror : MonoBehaviour {
	
	
	
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		
	}
	
	
	
	public void OnRenderObject() {
		
		
		if(Camera.current.name.CompareTo("WaterObjectReflectionWaterEffectCamera") == 0) {
			Vector3 v3Pos = transform.position;
			v3Pos.y = -v3Pos.y;
			transform.position = v3Pos;
		}
	}
}
