// Stand-in of the Meltetia netcode core's Unity side (namespace Meltetia.Unity): a sandbox that runs
// an engine's ticks for networked scene objects, with only the members that the project calls and
// the few that the host's part needs.
using System;
using UnityEngine;
using Meltetia;

namespace Meltetia.Unity
{
    public class NetworkSandbox : MonoBehaviour
    {
        /// <summary>The lag-compensation step that a sandbox makes when its engine has lag
        /// compensation; the Pro module registers it at load.</summary>
        public static Type LagCompStep;

        public MeltetiaEngine Engine { get; private set; }
        public bool IsServer => Engine.IsServer;
        public bool IsClient => Engine.IsClient;
        public bool IsVisible = true;
        public PhysicsScene Physics => default;
        public PhysicsScene2D Physics2D => default;

        MeltetiaCoreComponent _step;

        /// <summary>The host's part: starts a sandbox, server or client, on the engine.</summary>
        public static NetworkSandbox StartSandbox(MeltetiaEngine engine)
        {
            NetworkSandbox sandbox = new GameObject("NetworkSandbox").AddComponent<NetworkSandbox>();
            sandbox.Engine = engine;
            if (engine.LagCompensation != null && LagCompStep != null)
            {
                sandbox._step = (MeltetiaCoreComponent)Activator.CreateInstance(LagCompStep);
                sandbox._step.Sandbox = sandbox;
                sandbox._step.NetworkStart();
            }
            return sandbox;
        }

        /// <summary>The host's part: networks a scene object, with its children, for an input
        /// source.</summary>
        public Entity NetworkObject(GameObject go, NetworkPlayer inputSource = null)
        {
            Entity entity = new Entity { InputSource = inputSource };
            foreach (MeltetiaBehaviour behaviour in go.transform.GetComponentsInChildren<MeltetiaBehaviour>())
            {
                behaviour.Sandbox = this;
                behaviour.Entity = entity;
                behaviour.NetworkStart();
            }
            return entity;
        }

        /// <summary>The host's part: takes a networked object out of the network.</summary>
        public void DestroyNetworkObject(GameObject go)
        {
            foreach (MeltetiaBehaviour behaviour in go.transform.GetComponentsInChildren<MeltetiaBehaviour>())
                behaviour.NetworkDestroy();
        }

        /// <summary>The host's part: one fixed tick.</summary>
        public void FixedTick()
        {
            _step?.NetworkFixedUpdate();
            Engine.AuthoritativeTick += 1;
        }

        /// <summary>The host's part: one rendered frame.</summary>
        public void Render() => _step?.NetworkRender();

        public void LogError(string message) => Console.Error.WriteLine(message);
    }

    public class MeltetiaBehaviour : MonoBehaviour
    {
        public NetworkSandbox Sandbox { get; internal set; }
        public MeltetiaEngine Engine => Sandbox.Engine;
        public Entity Entity { get; internal set; }

        public virtual void NetworkStart() { }
        public virtual void NetworkDestroy() { }
    }

    /// <summary>A per-sandbox step that the sandbox drives every tick and frame.</summary>
    public class MeltetiaCoreComponent
    {
        public NetworkSandbox Sandbox { get; internal set; }

        public virtual void NetworkStart() { }
        public virtual void NetworkFixedUpdate() { }
        public virtual void NetworkRender() { }
    }

    public class NetworkTransform : MeltetiaBehaviour
    {
    }

    public static class MeltetiaUnityUtils
    {
        public static System.Numerics.Vector3 ToNumerics(this Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
        public static System.Numerics.Quaternion ToNumerics(this Quaternion q) => new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
        public static Vector3 FromNumerics(this System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static Quaternion FromNumerics(this System.Numerics.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Bounds ToUnityBounds(this MeltetiaBounds b) => new Bounds(b.Center.FromNumerics(), b.Size.FromNumerics());
    }
}
