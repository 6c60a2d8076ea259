/*
 * Wraps a user hit-shape container so its shapes can take part in lag compensation. Initialize
 * must run before CaptureSnapshot, because it creates the snapshot arrays, registers the container
 * with the engine's LagCompensation and gives each shape its index. Each capture writes the
 * enabled shapes' states into the tick's ring frame and refreshes the bounds.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Meltetia.Pro
{
    public class LagCompContainer
    {
        public readonly IHitShapeContainer UserHitShapeContainer;

        public Entity Entity;
        public MeltetiaEngine Engine;
        public LagCompensation LagCompensation;

        internal bool IsActive;
        internal HitShapeSnapshot[] CurrentSnapshots;
        internal HitShapeSnapshot[] Snapshots;

        internal MeltetiaBounds _Bounds;

        public MeltetiaBounds Bounds => _Bounds;

        internal List<LagCompShape> HitShapes => UserHitShapeContainer.Shapes;

        /// <summary>
        /// Built fresh from the current position and BoundsSize rather than read from _Bounds;
        /// BVHSnap.Add and BVHNode use it as the leaf volume.
        /// </summary>
        public MeltetiaBounds GetBounds()
        {
            return new MeltetiaBounds(UserHitShapeContainer.GlobalPosition, UserHitShapeContainer.BoundsSize);
        }


        /// <summary>
        /// Index of this container's leaf in the tree; BVHNode sets it when the leaf is placed and
        /// resets it to -1 on removal, which BVHSnap.Remove checks.
        /// </summary>
        internal int Node = -1;

        public LagCompContainer(IHitShapeContainer container)
        {
            this.UserHitShapeContainer = container;
        }

        public void Initialize(MeltetiaEngine engine, Entity entity)
        {
            LagCompensation = engine.LagCompensation as LagCompensation;
            Entity = entity;
            Engine = engine;

            if (CurrentSnapshots == null)
            {
                // The arrays are made only the first time, so the number of shapes must not change
                // across re-initialisation.
                CurrentSnapshots = new HitShapeSnapshot[UserHitShapeContainer.Shapes.Count];
                // A ring buffer of MaxSnapshots frames; each frame holds one entry per shape.
                Snapshots = new HitShapeSnapshot[UserHitShapeContainer.Shapes.Count * engine._config.MaxSnapshots];
            }

            _Bounds = new MeltetiaBounds(UserHitShapeContainer.GlobalPosition, UserHitShapeContainer.BoundsSize);

            LagCompensation.Add(this);

            for (var i = 0; i < UserHitShapeContainer.Shapes.Count; i++)
            {
                UserHitShapeContainer.Shapes[i].Init(Engine, this, i);
            }

            IsActive = true;
        }

        public void Deinitialize()
        {
            // The flag is cleared even if the container was never registered, and the tree's ray
            // and sphere queries skip inactive colliders.
            IsActive = false;
            LagCompensation?.Remove(this);
        }

        internal void CaptureSnapshot(Tick tick, int bufferSize)
        {
            // Start of this tick's frame in the ring, e.g. tick 13 with a buffer of 8 and 4 shapes
            // gives 5·4 = 20.
            int frameStart = tick % bufferSize * (UserHitShapeContainer.Shapes.Count);

            bool recalculateBounds = UserHitShapeContainer.RecalculateBounds;

            List<LagCompShape> hitShapes = UserHitShapeContainer.Shapes;
            // When recalculating, the box starts with zero size at the position and grows to cover
            // each enabled shape.
            _Bounds = new MeltetiaBounds(UserHitShapeContainer.GlobalPosition,
                recalculateBounds ? Vector3.Zero : UserHitShapeContainer.BoundsSize);
            for (int i = 0; i < hitShapes.Count; i++)
            {
                // Disabled shapes are skipped, so their slots keep whatever was stored there
                // earlier.
                if (hitShapes[i].UserHitShape.IsEnabled == false)
                    continue;

                CurrentSnapshots[i] = hitShapes[i].CaptureState();
                Snapshots[frameStart + i] = CurrentSnapshots[i];

                if (recalculateBounds)
                    _Bounds.Encapsulate(CurrentSnapshots[i].Bounds);
            }

            // The stored size is twice the measured one, e.g. a measured 1×2×1 becomes 2×4×2,
            // which GetBounds then uses.
            if (recalculateBounds)
                UserHitShapeContainer.BoundsSize = _Bounds.Size * 2;
        }
    }
}
