/*
 * Gathers a list of HitShape components into one LagCompContainer that is registered with the
 * lag-compensation engine. NetworkStart copies each shape's LagCompShape into the list the core
 * reads, gives every shape this container and the sandbox, then initializes the container.
 * NetworkDestroy deinitializes it. The core reads RecalculateBounds and can write BoundsSize back
 * through the interface.
 */
using System.Collections.Generic;
using UnityEngine;
using Meltetia.Pro;
using Vector3 = UnityEngine.Vector3;
using System.Runtime.CompilerServices;
using Meltetia.Unity;

namespace Meltetia.Unity.Pro
{
    [AddComponentMenu("Meltetia/HitShape Container")]
    [DisallowMultipleComponent]
    public class HitShapeContainer : MeltetiaBehaviour, IHitShapeContainer
    {
        /// <summary>
        /// Filled in the inspector; every entry must be non-null, since NetworkStart dereferences
        /// each one.
        /// </summary>
        public List<HitShape> HitShapes = new List<HitShape>();

        public Vector3 BoundsSize;
        public bool RecalculateBounds = true;


        /// <summary>
        /// Kept in the same order as HitShapes, and handed to the core as
        /// IHitShapeContainer.Shapes.
        /// </summary>
        private List<LagCompShape> LagCompShapes = new List<LagCompShape>();
        public LagCompContainer LagCompContainer { get; internal set; }


        //----

        public HitShapeContainer()
        {
            LagCompContainer = new LagCompContainer(this);
        }

        #region IHitShapeContainer

        List<LagCompShape> IHitShapeContainer.Shapes { get => LagCompShapes; }
        bool IHitShapeContainer.IsEnabled { get => enabled; }
        int IHitShapeContainer.Layer { get => gameObject.layer; }
        bool IHitShapeContainer.RecalculateBounds { get => RecalculateBounds; }
        System.Numerics.Vector3 IHitShapeContainer.GlobalPosition { get => MeltetiaUnityUtils.ToNumerics(transform.position); }
        System.Numerics.Vector3 IHitShapeContainer.BoundsSize { get => MeltetiaUnityUtils.ToNumerics(BoundsSize); set => BoundsSize = MeltetiaUnityUtils.FromNumerics(value); }

        #endregion



        public override void NetworkStart()
        {
            // Emptied first so a second start does not add the shapes twice.
            LagCompShapes.Clear();

            // Without the Pro LagCompensation engine the method stops here, before the container
            // is initialized.
            if (!(Engine.LagCompensation is LagCompensation))
            {
                Sandbox.LogError("Enable Lag Compensation in Meltetia Settings to be able to use [HitShapeContainer].");
                return;
            }

            for(int i = 0; i < HitShapes.Count; i++)
            {
                LagCompShapes.Add(HitShapes[i].LagCompShape);
                HitShapes[i].Sandbox = Sandbox;
                HitShapes[i].Container = this;
            }

            // Comes after the loop so every shape already has its sandbox and container when the
            // core takes the list.
            LagCompContainer.Initialize(Engine, Entity);
        }

        public override void NetworkDestroy()
        {
            LagCompContainer.Deinitialize();
        }


        void OnDrawGizmos()
        {
            Gizmos.color = Color.cyan;
            Gizmos.matrix = Matrix4x4.identity;

            if(Sandbox && Sandbox.IsVisible)
            {
                // While a visible sandbox runs, the cube drawn is the bounds computed by the core.
                Gizmos.DrawWireCube(MeltetiaUnityUtils.FromNumerics(LagCompContainer.Bounds.Center), MeltetiaUnityUtils.FromNumerics(LagCompContainer.Bounds.Size));
            }
            else if(Sandbox == null)
            {
                // Outside a sandbox only the serialized BoundsSize is drawn, centred on the
                // transform; a hidden sandbox draws nothing.
                Gizmos.DrawWireCube(transform.position, BoundsSize);
            }
        }
    }
}
