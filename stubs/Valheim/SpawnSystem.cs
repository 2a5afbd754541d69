// Stand-in for Valheim's SpawnSystem (only its global no-spawn switch is used).
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    public static bool m_nospawn;
}
