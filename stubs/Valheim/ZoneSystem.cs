// Stand-in for Valheim's ZoneSystem: the terrain, here a flat ground plane.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => Physics.groundHeight;
}
