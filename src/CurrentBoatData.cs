/*
 * Holds per-boat race values; the spinnaker scripts read NextMark from it.
 */
using UnityEngine;


public class CurrentBoatData : MonoBehaviour {

	public float X;
	public float Z;
	public float Speed;
	public float DistanceToLeader;
	public float DistanceToMark;
	public int NextMark;
	public int Rank;
	public string Status = string.Empty;

}
