/*
 * Keeps hit-shape containers in a live bounding-volume tree for lag compensation. On the server,
 * each fixed tick records every container's pose, refits the tree, and fills a ring buffer of
 * per-tick tree copies indexed by tick modulo MaxSnapshots. On the client, each render frame only
 * refreshes the live tree. Raycast, overlap and pose queries take the player whose input is being
 * handled. When that input comes through a server connection, they rewind to the tick the input
 * carries and blend between that tick and the one a server step earlier. The tree narrows the
 * candidates; LagCompensationHelper tests the actual shapes after the container filters pass.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meltetia.Pro
{
    [ExecutionOrder(2000)]
    public sealed class LagCompensation : IMeltetiaComponent
    {
        /// <summary>
        /// Source of config, tick and side (client or server) for every method here; set once in
        /// Init.
        /// </summary>
        internal MeltetiaEngine Engine;

        /// <summary>
        /// Containers walked by CaptureSnapshot and Refit. Each entry's Node indexes into
        /// BVH.Nodes, so an entry must also be in BVH, which Add and Remove keep in step.
        /// </summary>
        internal List<LagCompContainer> Colliders = new List<LagCompContainer>(256);

        /// <summary>
        /// Live tree, refitted every update; used for queries that do not rewind.
        /// </summary>
        internal BVHSnap BVH;
        /// <summary>
        /// Ring of per-tick tree copies with MaxSnapshots slots. A tick's copy sits at tick modulo
        /// MaxSnapshots, so a slot is overwritten every MaxSnapshots ticks.
        /// </summary>
        internal BVHSnap[] Snaps;

        /// <summary>
        /// When false, every query uses current poses and the live tree, even for server inputs.
        /// </summary>
        public bool Compensate = true;
        private bool SwapOptimization = true;
        private bool Debug;

        /// <summary>
        /// Builds one snapshot tree per ring slot and the live tree, each with capacity 512. Only
        /// the live tree gets Init here.
        /// </summary>
        void IMeltetiaComponent.Init(MeltetiaEngine engine)
        {
            Engine = engine;

            Snaps = new BVHSnap[engine._config.MaxSnapshots];
            for (int i = 0; i < engine._config.MaxSnapshots; i++)
            {
                Snaps[i] = new BVHSnap(this, 512);
            }

            BVH = new BVHSnap(this, 512);
            BVH.Init();
        }

        void IMeltetiaComponent.Reset()
        {
            // Empties the list that CaptureSnapshot and Refit walk.
            Colliders.Clear();
        }

        internal void Add(LagCompContainer obj)
        {
            // The tree is updated before the list so that the container's Node is assigned before
            // Refit can read it.
            BVH.Add(obj);
            Colliders.Add(obj);
        }

        internal void Remove(LagCompContainer obj)
        {
            BVH.Remove(obj);
            Colliders.Remove(obj);
        }

        /// <summary>
        /// Runs only on the server. It stores poses for the upcoming tick, then copies the refitted
        /// live tree into that tick's ring slot.
        /// </summary>
        public void NetworkFixedUpdate()
        {
            if (Engine.IsClient)
                return;

            int serverDivisor = Engine.Config.ServerDivisor;

            // Snapshots are keyed to the tick about to be simulated, one past the authoritative
            // tick. lastTick is one server step earlier. Example: authoritative tick 9 with
            // divisor 2 gives srvTick 10 and lastTick 8. With 8 slots, slot 2 is built from slot
            // 0.
            Tick srvTick = Engine.AuthoritativeTick + 1;
            Tick lastTick = srvTick - serverDivisor;

            int maxSnapshots = Engine._config.MaxSnapshots;

            UpdateBVH(srvTick);

            //Server Snapshots
            Snaps[(srvTick % maxSnapshots)].CloneAndRefit(Snaps[(lastTick % maxSnapshots)], BVH, Colliders);
        }

        /// <summary>
        /// Runs only on clients. Poses are stored under tick 0 and the live tree is refitted; no
        /// ring slot is filled.
        /// </summary>
        public void NetworkRender()
        {
            if (Engine.IsServer)
                return;

            UpdateBVH(Tick.InvalidTick);
        }

        /// <summary>
        /// The interface versions are empty. The work is in the public methods of the same names,
        /// which are reached only through a LagCompensation reference.
        /// </summary>
        void IMeltetiaComponent.NetworkFixedUpdate() { }
        void IMeltetiaComponent.NetworkRender() { }

        /// <summary>
        /// The order matters: containers record their pose first, and Refit then reads their bounds
        /// into the tree.
        /// </summary>
        void UpdateBVH(Tick tick)
        {
            CaptureSnapshot(tick);
            Refit();
        }

        internal void CaptureSnapshot(Tick tick)
        {
            int maxSnapshots = Engine._config.MaxSnapshots;
            // Client renders pass InvalidTick, which becomes tick 0, so each container gets a
            // valid tick to store under.
            if (!tick.IsValid)
                tick = new Tick(0);

            for (int i = 0; i < Colliders.Count; i++)
                Colliders[i].CaptureSnapshot(tick, maxSnapshots);
        }

        /// <summary>
        /// Copies each container's current bounds into its leaf node as both the stretched and
        /// non-stretched volume. The tree then recomputes its parents, with swaps allowed when
        /// SwapOptimization is set.
        /// </summary>
        void Refit()
        {
            for (int i = 0; i < Colliders.Count; i++)
            {
                int node = Colliders[i].Node;
                MeltetiaBounds b = Colliders[i].GetBounds();
                BVH.Nodes[node].Volume = b;
                BVH.Nodes[node].NonStretchedVolume = b;
            }
            BVH.Refit(SwapOptimization);
        }

        #region FetchLagCompensation

        /// <summary>
        /// Returns one hit shape's world pose as the given player saw it. Rewind needs a server
        /// connection with current input, Compensate set, and a positive input tick; otherwise the
        /// container's current snapshot is used.
        /// </summary>
        public void FetchHitShapePosAndRot(LagCompShape hitShape, NetworkPlayer inputSource, out System.Numerics.Vector3 pos, out System.Numerics.Quaternion rot)
        {
            LagCompContainer container = hitShape.Container;
            ServerConnection serverConnection = inputSource as ServerConnection;
            bool doRewind = CanRewind(serverConnection) && Compensate;

            float serverDivisor = Engine.Config.ServerDivisor;

            Tick srvTickPureRtt = default;
            float snapAlpha = -1;

            List<LagCompShape> hitShapes = container.HitShapes;
            HitShapeSnapshot[] snapshots = container.Snapshots;

            int hitShapeOffsetInputSrc = -1;
            int hitShapeOffsetCurrent = -1;

            int hitShapeIndex = hitShape.Index;

            HitShapeSnapshot currentHitShapeSnapshot;

            if (doRewind)
            {
                srvTickPureRtt = serverConnection.SimulationData.CurrentInput.SrvTick;
                if (srvTickPureRtt.TickValue <= 0)
                {
                    doRewind = false;
                }
                else
                {
                    // Maps the input's alpha onto the last server step. Example: divisor 2 and
                    // alpha 0.5 give (2 - 1 + 0.5) / 2 = 0.75. With divisor 1 the alpha passes
                    // through unchanged.
                    snapAlpha = (serverDivisor - 1 + serverConnection.SimulationData.CurrentInput.Alpha) / serverDivisor;

                    int maxSnapshots = Engine.Config.MaxSnapshots;
                    // Snapshots are stored tick-major: slot times HitShapes.Count, plus the shape
                    // index. Example: input tick 10, divisor 2, 8 slots and 3 shapes give a
                    // from-offset of ((10 - 2) % 8) * 3 = 0 and a to-offset of (10 % 8) * 3 = 6.
                    hitShapeOffsetInputSrc = ((srvTickPureRtt - (int)serverDivisor) % maxSnapshots) * hitShapes.Count;
                    hitShapeOffsetCurrent = (srvTickPureRtt % maxSnapshots) * hitShapes.Count;
                }
            }

            currentHitShapeSnapshot = doRewind
                ? LagCompensationHelper.GetInterpolatedSnapshot(snapshots, hitShapeIndex, hitShapeOffsetInputSrc, hitShapeOffsetCurrent, snapAlpha)
                : container.CurrentSnapshots[hitShapeIndex];

            pos = currentHitShapeSnapshot.Pos;
            rot = currentHitShapeSnapshot.Rot;
        }


        /// <summary>
        /// Reads the pose stored in the ring slot for the given tick, with no rewind rules and no
        /// blending. The slot holds whichever tick last wrote to it.
        /// </summary>
        public void FetchHitShapePosAndRot(LagCompShape hitShape, Tick tick, out System.Numerics.Vector3 pos, out System.Numerics.Quaternion rot)
        {
            LagCompContainer container = hitShape.Container;

            List<LagCompShape> hitShapes = container.HitShapes;
            HitShapeSnapshot[] snapshots = container.Snapshots;

            int hitShapeIndex = hitShape.Index;

            int maxSnapshots = Engine.Config.MaxSnapshots;
            int hitShapeTickOffset = (tick % maxSnapshots) * hitShapes.Count;

            HitShapeSnapshot currentHitShapeSnapshot = snapshots[hitShapeIndex + hitShapeTickOffset];

            pos = currentHitShapeSnapshot.Pos;
            rot = currentHitShapeSnapshot.Rot;
        }

        #endregion

        #region RaycastFunctions
        /// <summary>
        /// Finds the first hit among containers, nearest first. With rewind it searches the tree
        /// stored for the input's tick; otherwise it searches the live tree. Candidates go into the
        /// shared _cachedHitList.
        /// </summary>
        public bool Raycast(Vector3 origin, Vector3 direction, out NetHit hitData, NetworkPlayer inputSource, float maxDistance = float.PositiveInfinity, int layerMask = ~0, bool includeInputSource = false, Predicate<LagCompContainer> filter = null)
        {
            hitData = default;

            ServerConnection serverConnection = inputSource as ServerConnection;
            bool doRewind = CanRewind(serverConnection) && Compensate;
            bool hasHit = false;

            float serverDivisor = Engine.Config.ServerDivisor;
            int maxSnapshots = Engine.Config.MaxSnapshots;

            Tick srvTickPureRtt = default;
            float snapAlpha = -1;

            BVHSnap bvh = BVH;
            if (doRewind)
            {
                srvTickPureRtt = serverConnection.SimulationData.CurrentInput.SrvTick;
                if (srvTickPureRtt.TickValue <= 0)
                {
                    doRewind = false;
                }
                else
                {
                    snapAlpha = (serverDivisor - 1 + serverConnection.SimulationData.CurrentInput.Alpha) / serverDivisor;
                    // The tree is chosen by the input tick alone; the blending by snapAlpha
                    // happens in the helper, per shape.
                    bvh = Snaps[srvTickPureRtt % maxSnapshots];
                }
            }

            bvh.RayIntersect(new MeltetiaRay(origin, direction), maxDistance, _cachedHitList);

            // Orders candidates by the distance from the ray origin to their node's box centre in
            // the tree that was searched, nearest first.
            _cachedHitList.Sort((x, y) =>
            {
                float distanceFromCenterX = Vector3.Distance(origin, bvh.Nodes[x.Node].Volume.Center);
                float distanceFromCenterY = Vector3.Distance(origin, bvh.Nodes[y.Node].Volume.Center);

                if (distanceFromCenterX == distanceFromCenterY)
                    return 0;
                return (distanceFromCenterX > distanceFromCenterY) ? 1 : -1;
            });

            for (int i = 0; i < _cachedHitList.Count; i++)
            {
                LagCompContainer container = _cachedHitList[i];
                // One bit per layer. Example: layer 3 gives 8, which any mask with bit 3 set,
                // including the default ~0, lets through.
                int containerLayer = (1 << container.UserHitShapeContainer.Layer);

                // In order, a container is skipped if it is inactive, owned by inputSource (unless
                // includeInputSource is set or inputSource is null), rejected by filter, outside
                // layerMask, or disabled. Only then is its shapes' narrow test run.
                if (container.IsActive)
                    if (includeInputSource || container.Entity.InputSource != inputSource || inputSource == null)
                        if (filter == null || filter(container))
                            if ((layerMask & containerLayer) == containerLayer)
                                if (container.UserHitShapeContainer.IsEnabled)
                                    if (LagCompensationHelper.Raycast(maxSnapshots, (int)serverDivisor, doRewind, srvTickPureRtt, snapAlpha, container, origin, direction, out hitData, maxDistance, layerMask))
                                    {
                                        // The first container with a hit ends the search, so later
                                        // candidates in the sorted order are never tested.
                                        hasHit = true;
                                        break;
                                    }
            }

            if (hasHit)
                return true;

            // Clears whatever a failed narrow-phase test left in hitData.
            hitData = default;
            return false;
        }

        /// <summary>
        /// Tests one shape directly, with no tree search and no container filters other than
        /// ownership. Rewind values are worked out the same way as in the other queries.
        /// </summary>
        public bool Raycast(LagCompShape shape, Vector3 origin, Vector3 direction, out NetHit hitData, NetworkPlayer inputSource, float maxDistance = float.PositiveInfinity, bool includeInputSource = false)
        {
            hitData = default;

            LagCompContainer container = shape.Container;

            ServerConnection serverConnection = inputSource as ServerConnection;
            bool doRewind = CanRewind(serverConnection) && Compensate;

            float serverDivisor = Engine.Config.ServerDivisor;
            int maxSnapshots = Engine.Config.MaxSnapshots;

            Tick srvTickPureRtt = default;
            float snapAlpha = -1;

            if (doRewind)
            {
                srvTickPureRtt = serverConnection.SimulationData.CurrentInput.SrvTick;
                if (srvTickPureRtt.TickValue <= 0)
                {
                    doRewind = false;
                }
                else
                {
                    snapAlpha = (serverDivisor - 1 + serverConnection.SimulationData.CurrentInput.Alpha) / serverDivisor;
                }
            }

            // Early exit if the container's entity is the input source
            if (!includeInputSource && container.Entity.InputSource == inputSource && inputSource != null)
            {
                hitData = default;
                return false;
            }

            return LagCompensationHelper.Raycast(maxSnapshots, (int)serverDivisor, doRewind, srvTickPureRtt, snapAlpha, container, shape, origin, direction, out hitData, maxDistance);
        }

        /// <summary>
        /// Collects hits from every candidate container that passes the filters, in the order the
        /// tree returned them, with no sorting. The helper appends to hits and limits itself to one
        /// hit per container when oneHitPerHitShapeContainer is set.
        /// </summary>
        public void RaycastAll(Vector3 origin, Vector3 direction, List<NetHit> hits, NetworkPlayer inputSource, float maxDistance = float.PositiveInfinity, int layerMask = ~0, bool includeInputSource = false, bool oneHitPerHitShapeContainer = false, Predicate<LagCompContainer> filter = null)
        {
            hits ??= new List<NetHit>(10);
            // The list is emptied first, so it holds only this call's results.
            hits.Clear();

            ServerConnection serverConnection = inputSource as ServerConnection;
            bool doRewind = CanRewind(serverConnection) && Compensate;

            float serverDivisor = Engine.Config.ServerDivisor;
            int maxSnapshots = Engine.Config.MaxSnapshots;

            Tick srvTickPureRtt = default;
            float snapAlpha = -1;

            BVHSnap bvh = BVH;
            if (doRewind)
            {
                srvTickPureRtt = serverConnection.SimulationData.CurrentInput.SrvTick;
                if (srvTickPureRtt.TickValue <= 0)
                {
                    doRewind = false;
                }
                else
                {
                    snapAlpha = (serverDivisor - 1 + serverConnection.SimulationData.CurrentInput.Alpha) / serverDivisor;
                    bvh = Snaps[srvTickPureRtt % maxSnapshots];
                }
            }

            bvh.RayIntersect(new MeltetiaRay(origin, direction), maxDistance, _cachedHitList);

            for (int i = 0; i < _cachedHitList.Count; i++)
            {
                LagCompContainer container = _cachedHitList[i];
                int containerLayer = (1 << container.UserHitShapeContainer.Layer);

                if (container.IsActive)
                    if (includeInputSource || container.Entity.InputSource != inputSource || inputSource == null)
                        if (filter == null || filter(container))
                            if ((layerMask & containerLayer) == containerLayer)
                                if (container.UserHitShapeContainer.IsEnabled)
                                    LagCompensationHelper.RaycastAll(
                                        maxSnapshots, (int)serverDivisor, doRewind, srvTickPureRtt, snapAlpha, container, origin, direction, hits,
                                        maxDistance, oneHitPerHitShapeContainer, layerMask);
            }
        }
        #endregion

        #region Overlap
        /// <summary>
        /// Like RaycastAll, but the broad phase is a sphere test against the chosen tree.
        /// serverDivisor is read as an int here and passed on as an int.
        /// </summary>
        public void OverlapSphere(Vector3 center, float radius, List<NetHit> hits, NetworkPlayer inputSource, int layerMask = ~0, bool includeInputSource = false, bool oneHitPerHitShapeContainer = false, Predicate<LagCompContainer> filter = null)
        {
            hits ??= new List<NetHit>(10);
            hits.Clear();

            ServerConnection serverConnection = inputSource as ServerConnection;
            bool doRewind = CanRewind(serverConnection) && Compensate;

            int serverDivisor = Engine.Config.ServerDivisor;
            int maxSnapshots = Engine.Config.MaxSnapshots;

            Tick srvTickPureRtt = default;
            float snapAlpha = -1;

            BVHSnap bvh = BVH;
            if (doRewind)
            {
                srvTickPureRtt = serverConnection.SimulationData.CurrentInput.SrvTick;
                if (srvTickPureRtt.TickValue <= 0)
                {
                    doRewind = false;
                }
                else
                {
                    snapAlpha = (serverDivisor - 1 + serverConnection.SimulationData.CurrentInput.Alpha) / serverDivisor;
                    bvh = Snaps[srvTickPureRtt % maxSnapshots];
                }
            }

            bvh.SphereIntersect(center, radius, _cachedHitList);

            for (int i = 0; i < _cachedHitList.Count; i++)
            {
                LagCompContainer container = _cachedHitList[i];
                int containerLayer = (1 << container.UserHitShapeContainer.Layer);

                if (container.IsActive)
                    if (includeInputSource || container.Entity.InputSource != inputSource || inputSource == null)
                        if (filter == null || filter(container))
                            if ((layerMask & containerLayer) == containerLayer)
                                if (container.UserHitShapeContainer.IsEnabled)
                                    LagCompensationHelper.OverlapSphere(
                                        maxSnapshots, serverDivisor, doRewind, srvTickPureRtt, snapAlpha, container, center, radius, hits, oneHitPerHitShapeContainer, layerMask);
            }
        }
        #endregion

        /// <summary>
        /// Rewind needs a connection on a server engine that is currently handling an input. A null
        /// connection, which includes any NetworkPlayer that is not a ServerConnection, gives
        /// false.
        /// </summary>
        public static bool CanRewind(ServerConnection inputSource)
        {
            if (inputSource == null)
                return false;

            return inputSource.Engine.IsServer && inputSource.SimulationData.CurrentInput != null;
        }

        /// <summary>
        /// Shared candidate buffer reused by every query on this instance. Each broad-phase call
        /// fills it before the filter loop reads it.
        /// </summary>
        internal List<LagCompContainer> _cachedHitList = new List<LagCompContainer>(256);
    }

    /// <summary>
    /// Ray origin and direction passed to the tree's ray test.
    /// </summary>
    public struct MeltetiaRay
    {
        public Vector3 Origin;
        public Vector3 Direction;

        public MeltetiaRay(Vector3 origin, Vector3 direction)
        {
            Origin = origin;
            Direction = direction;
        }
    }

    /// <summary>
    /// One hit shape's recorded state at one tick. Its world pose is kept in LocalToWorldMatrix.
    /// </summary>
    internal struct HitShapeSnapshot
    {
        public LagCompShape HitShape;

        public bool Enabled;
        public bool IsBox;
        public int Layer;
        public float Radius;
        public Matrix4x4 LocalToWorldMatrix;
        public Vector3 Center;
        public Vector3 BoxExtents;
        public Vector3 BoundsSize;
        public MeltetiaBounds Bounds;

        /// <summary>
        /// Position is the translation column of the matrix.
        /// </summary>
        public Vector3 Pos => LocalToWorldMatrix.GetColumn3D(3);
        /// <summary>
        /// Rotation is rebuilt from the matrix's forward column (2) and up column (1).
        /// </summary>
        public Quaternion Rot => LagCompensationHelper.QuaternionLookRotation(LocalToWorldMatrix.GetColumn3D(2), LocalToWorldMatrix.GetColumn3D(1));

        /// <summary>
        /// Blends two snapshots of the same shape. HitShape, Enabled, IsBox, Layer and Bounds are
        /// kept from `from`; sizes are lerped. The matrix is split into position, scale and
        /// rotation, blended (rotation by slerp), and rebuilt, so scale does not distort the
        /// rotation. Example: t = 0.75 lands three quarters of the way toward `to`.
        /// </summary>
        internal static HitShapeSnapshot Interpolate(HitShapeSnapshot from, HitShapeSnapshot to, float t)
        {
            HitShapeSnapshot result = from;

            result.Radius = MeltetiaUtils.Lerp(from.Radius, to.Radius, t);
            result.Center = Vector3.Lerp(from.Center, to.Center, t);
            result.BoxExtents = Vector3.Lerp(from.BoxExtents, to.BoxExtents, t);
            result.BoundsSize = Vector3.Lerp(from.BoundsSize, to.BoundsSize, t);

            Vector3 fromPos = from.LocalToWorldMatrix.GetColumn3D(3);
            Vector3 fromScale = GetScale(from.LocalToWorldMatrix);
            Quaternion fromRot = LagCompensationHelper.QuaternionLookRotation(
                from.LocalToWorldMatrix.GetColumn3D(2),
                from.LocalToWorldMatrix.GetColumn3D(1)
            );

            Vector3 toPos = to.LocalToWorldMatrix.GetColumn3D(3);
            Vector3 toScale = GetScale(to.LocalToWorldMatrix);
            Quaternion toRot = LagCompensationHelper.QuaternionLookRotation(
                to.LocalToWorldMatrix.GetColumn3D(2),
                to.LocalToWorldMatrix.GetColumn3D(1)
            );

            Vector3 pos = Vector3.Lerp(fromPos, toPos, t);
            Vector3 scale = Vector3.Lerp(fromScale, toScale, t);
            Quaternion rot = Quaternion.Slerp(fromRot, toRot, t);

            result.LocalToWorldMatrix = LagCompExt.GetTRSMatrix(pos, rot, scale);
            return result;
        }

        /// <summary>
        /// Per-axis scale is the length of each of the first three basis columns of the matrix.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static Vector3 GetScale(Matrix4x4 matrix)
        {
            return new Vector3(
                matrix.GetColumn4D(0).Length(),
                matrix.GetColumn4D(1).Length(),
                matrix.GetColumn4D(2).Length()
            );
        }
    }
}
