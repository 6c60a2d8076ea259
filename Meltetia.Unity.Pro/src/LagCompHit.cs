/*
 * Structs that the hit-shape raycasts return, one for 3D and one for 2D, plus a pairing of a
 * candidate container with the id of the querying player.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using Meltetia.Pro;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using System.Runtime.CompilerServices;
using Meltetia.Unity;
using Vec3 = System.Numerics.Vector3;

namespace Meltetia.Unity.Pro
{
    [StructLayout(LayoutKind.Sequential)]
    public struct LagCompHit
    {
        public NetHitType Type;
        public Vector3 Point;
        public Vector3 Normal;
        public float Distance;
        /// <summary>
        /// HitShape's raycasts leave this null and fill HitShape and GameObject instead.
        /// </summary>
        public Collider Collider;
        public HitShape HitShape;
        public GameObject GameObject;
        /// <summary>
        /// Uses Unity's object truth test, so it gives null for a missing or destroyed GameObject,
        /// as on a miss.
        /// </summary>
        public Transform Transform { get => GameObject ? GameObject.transform : null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LagCompHit2D
    {
        public NetHitType Type;
        public Vector2 Point;
        public Vector2 Normal;
        public float Distance;
        public Collider2D Collider;
        public HitShape HitShape;
        public GameObject GameObject;
        public Transform Transform { get => GameObject ? GameObject.transform : null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LagCompFilterData
    {
        /// <summary>
        /// The container being tested and the player who made the query.
        /// </summary>
        public HitShapeContainer Candidate;
        public NetworkPlayerId Player;

        public LagCompFilterData(HitShapeContainer candidate, NetworkPlayerId queryPlayer)
        {
            Candidate = candidate;
            Player = queryPlayer;
        }
    }


}
