/*
 * Runs lag-compensated hit queries (single raycast, raycast-all, sphere and circle overlap) and a
 * pose fetch from a NetworkSandbox against the Pro LagCompensation, and can also run the sandbox's
 * own Unity physics scene and merge both kinds of result into LagCompHit or LagCompHit2D values.
 * Each query first casts the engine's LagCompensation to the Pro type; when that cast fails it
 * logs an error and returns false or leaves the caller's list empty. A user filter reaches the lag
 * compensation through static fields and one cached delegate, FilterHelper. Each query sets those
 * fields just before its lag-compensation call and clears the predicate right after it. The 2D
 * variants reuse the 3D lag-compensation queries with z set to 0, and static buffers are shared by
 * every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Meltetia.Pro;
using System.Runtime.CompilerServices;

namespace Meltetia.Unity.Pro
{
    [UnityEngine.Scripting.Preserve]
    public static class NetworkSandboxExts
    {
        /// <summary>
        /// Shared result buffers for Unity's array-filling queries. Their length of 500 caps how
        /// many Unity hits one call can report. Entries past the returned count keep data from
        /// earlier calls, so only the first count entries are read.
        /// </summary>
        private static Collider2D[]    _cachedUnityHits2D      = new Collider2D[500];
        private static Collider[]      _cachedUnityHits        = new Collider[500];
        /// <summary>
        /// Cleared at the start of every multi-hit query and then refilled by LagCompensation, so
        /// its contents only belong to the call in progress. The 500 is initial capacity only; the
        /// list can still grow.
        /// </summary>
        private static List<NetHit>    _cachedMeltetiaHits       = new List<NetHit>(500);
        private static RaycastHit[]    _cachedRaycastAllHits   = new RaycastHit[500];
        private static RaycastHit2D[]  _cachedRaycastAll2DHits = new RaycastHit2D[500];

        /// <summary>
        /// Used as a performance enhancement to avoid delegate allocs in filtered raycasts
        /// </summary>
        static private Predicate<LagCompFilterData> _currentPredicate         = null;
        /// <summary>
        /// Player id handed to the user filter together with each container. It is default when the
        /// query had no input source. It is not reset after a query, but FilterHelper only reads it
        /// while _currentPredicate is set.
        /// </summary>
        static private NetworkPlayerId              _currentFilterPlayer      = default;
        /// <summary>
        /// Built once from FilterHelper and passed as the internal predicate by every query that
        /// has a filter.
        /// </summary>
        static private Predicate<LagCompContainer>  _filterHelperDelegate     = new Predicate<LagCompContainer>(FilterHelper);

        /// <summary>
        /// Turns the container-level predicate that LagCompensation expects into the user's
        /// LagCompFilterData predicate. It wraps the container's user hit shape container, cast to
        /// HitShapeContainer and null if it is another type, with the stored player id. It is only
        /// meaningful during a query that has set _currentPredicate, because it invokes that field
        /// directly.
        /// </summary>
        private static bool FilterHelper(LagCompContainer container)
        {
            return _currentPredicate(new LagCompFilterData(container.UserHitShapeContainer as HitShapeContainer, _currentFilterPlayer));
        }

        /// <summary>
        /// Lag compensation. <br /> Returns Position and Rotation of this HitShape from the specified input source's point of view. <br /> Will return current position if this HitShape does not exist from the specified
        /// input source's point of view.
        /// </summary>
        public static void FetchHitShapePosAndRot(this NetworkSandbox sandbox, HitShape hitShape, NetworkPlayer inputSource, out Vector3 pos, out Quaternion rot)
        {
            System.Numerics.Vector3     outPos      = default;
            System.Numerics.Quaternion  outRot      = default;
            LagCompensation             lagCompensation;

            // Without the Pro LagCompensation the call logs an error and leaves pos and rot default.
            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");
            else
                lagCompensation.FetchHitShapePosAndRot(hitShape.LagCompShape, inputSource, out outPos, out outRot);

            // System.Numerics values are converted to Unity types here, so the error path returns
            // the converted zero defaults rather than the HitShape's current pose.
            pos = outPos.FromNumerics();
            rot = outRot.FromNumerics();
        }

        /// <summary>
        /// Filtered Raycast. <br />
        /// Returns true if a collider/HitShape is hit, otherwise returns false. <br />
        /// True will be returned due to a HitShape, if there were any registered HitShapes between the origin and maxDistance. only if they pass the provided filter. <br />
        /// True will be returned due to a regular Unity collider, if there was a regular Unity collider between the origin and maxDistance.
        /// </summary>
        /// <param name="filter">Pass a function to filter results. Function is run on every hit container. If this function passed data.IsLocal = true AND data.IsRewound = false, the
        /// hit container will be discarded/ignored/skipped. Used loosely for example to skip collision checks with local player.</param>
        [UnityEngine.Scripting.Preserve]
        public static bool Raycast(this NetworkSandbox sandbox, Vector3 origin, Vector3 direction, out LagCompHit hitData, NetworkPlayer inputSource, float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal, bool includeUnityColliders = true, bool includeInputSource = false, Predicate<LagCompFilterData> filter = null)
        {
            RaycastHit                  unityHit            = default;
            NetHit                      meltetiaHit           = default;
            LagCompensation             lagCompensation;
            bool                        bUseUnityHit        = false;
            // Stays null when no filter is given, so LagCompensation runs without any filtering.
            Predicate<LagCompContainer> internalPredicate   = null;

            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
            {
                hitData = default;
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");

                return false;
            }

            // The user filter goes through static fields so the cached delegate can reach it; the
            // lag-compensation call below must come after this setup.
            if (filter != null)
            {
                _currentPredicate       = filter;
                _currentFilterPlayer    = inputSource != null ? inputSource.PlayerId : default;
                internalPredicate       = _filterHelperDelegate;
            }

            // HitShapes are tested first, from the input source's point of view. bHitHitShape
            // alone says whether meltetiaHit holds real data.
            bool bHitHitShape = lagCompensation.Raycast(origin.ToNumerics(), direction.ToNumerics(), out meltetiaHit, inputSource, maxDistance, layerMask, includeInputSource, internalPredicate);

            // Cleared at once so the static field stops referencing the caller's delegate, and a
            // later FilterHelper call cannot reuse this filter.
            _currentPredicate = null;

            // With includeUnityColliders false, the && skips the Unity query entirely, and the
            // result can only come from a HitShape.
            if (includeUnityColliders && sandbox.Physics.Raycast(origin, direction, out unityHit, maxDistance, layerMask, queryTriggerInteraction))
            {
                float unityDistance       = unityHit.distance;
                // When no HitShape was hit, meltetiaHit is still default and its Distance means
                // nothing. The bHitHitShape check below keeps it out of the decision.
                float meltetiaDistance      = meltetiaHit.Distance;

                // The Unity hit wins unless a HitShape was hit strictly closer. For example, a
                // HitShape at 4.0 and a collider at 6.5 selects the HitShape, while both at 5.0
                // selects the Unity collider.
                bUseUnityHit = true;

                if (bHitHitShape && meltetiaDistance < unityDistance)
                    bUseUnityHit = false;
            }

            // The Unity hit fills Collider and leaves HitShape unset. The HitShape branch does the
            // reverse, so callers can tell the source from Type.
            if (bUseUnityHit)
            {
                hitData = new LagCompHit()
                {
                    Type            = NetHitType.Unity,
                    GameObject      = unityHit.collider.gameObject,
                    Collider        = unityHit.collider,
                    Point           = unityHit.point,
                    Normal          = unityHit.normal,
                    Distance        = unityHit.distance,
                };
            }
            else if (bHitHitShape)
            {
                // The lag-compensation hit carries the user hit shape object; casting it back to
                // HitShape gives the component and its GameObject.
                HitShape hitShape = meltetiaHit.HitShape.UserHitShape as HitShape;

                hitData = new LagCompHit()
                {
                    Type            = NetHitType.Meltetia,
                    GameObject      = hitShape.gameObject,
                    HitShape        = hitShape,
                    Point           = meltetiaHit.Point.FromNumerics(),
                    Normal          = meltetiaHit.Normal.FromNumerics(),
                    Distance        = meltetiaHit.Distance,
                };
            }
            else
                hitData = default;

            // A debug marker is spawned only when something was hit and lag-compensation debugging
            // is on in the engine config.
            if ((bUseUnityHit || bHitHitShape) && sandbox.Engine.Config.EnableLagCompensationDebug)
            {
                // This is null when inputSource is not a ServerConnection; the calls below then
                // rely on CanRewind and the null-conditional access.
                ServerConnection inputConnection    = inputSource as ServerConnection;
                bool isLocal                        = Meltetia.Pro.LagCompensation.CanRewind(inputConnection);
                float alpha                         = -1.0f;
                float divisor                       = sandbox.Engine.Config.ServerDivisor;

                // Alpha is the input's alpha placed inside the last of divisor sub-steps. For
                // example, divisor 3 and input alpha 0.5 give (2 + 0.5) / 3 ≈ 0.833. When
                // rewinding is not possible, it stays at -1 as a marker.
                if (isLocal)
                    alpha = ((divisor - 1) + inputConnection.SimulationData.CurrentInput.Alpha) / divisor;

                // The server labels the marker with the shooter's current input. A client uses its
                // own simulation input and that input's alpha, or 0 when it has no current input.
                if (sandbox.IsServer)
                    SpawnLagCompHit(sandbox.Engine, hitData, inputConnection?.SimulationData.CurrentInput, alpha);
                else
                    SpawnLagCompHit(sandbox.Engine, hitData, sandbox.Engine.ClientSimulation.CurrentInput, sandbox.Engine.ClientSimulation.CurrentInput?.Alpha ?? 0.0f);
            }

            // Both operands are plain bools, so | gives the same result as ||: true when either a
            // HitShape or a Unity collider was selected.
            return bHitHitShape | bUseUnityHit;
        }

        /// <summary>
        /// Filtered Raycast. <br />
        /// Returns true if a collider/HitShape is hit, otherwise returns false. <br />
        /// True will be returned due to a HitShape, if there were any registered HitShapes between the origin and maxDistance. only if they pass the provided filter. <br />
        /// True will be returned due to a regular Unity collider, if there was a regular Unity collider between the origin and maxDistance.
        /// </summary>
        /// <param name="filter">Pass a function to filter results. Function is run on every hit container. If this function passed data.IsLocal = true AND data.IsRewound = false, the
        /// hit container will be discarded/ignored/skipped. Used loosely for example to skip collision checks with local player.</param>
        [UnityEngine.Scripting.Preserve]
        public static bool Raycast2D(this NetworkSandbox sandbox, Vector2 origin, Vector2 direction, out LagCompHit2D hitData, NetworkPlayer inputSource, float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, bool includeUnityColliders = true, bool includeInputSource = false, Predicate<LagCompFilterData> filter = null)
        {
            RaycastHit2D                unityHit            = default;
            NetHit                      meltetiaHit           = default;
            LagCompensation             lagCompensation;
            bool                        bUseUnityHit        = false;
            // Stays null without a filter, as in Raycast.
            Predicate<LagCompContainer> internalPredicate   = null;

            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
            {
                hitData = default;
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");

                return false;
            }

            // Same static filter hand-off as in Raycast; it must happen before the
            // lag-compensation call.
            if (filter != null)
            {
                _currentPredicate       = filter;
                _currentFilterPlayer    = inputSource != null ? inputSource.PlayerId : default;
                internalPredicate       = _filterHelperDelegate;
            }

            // The 2D ray is run as a 3D ray in the z = 0 plane, so HitShapes are tested where that
            // plane crosses them.
            bool bHitHitShape = lagCompensation.Raycast(new System.Numerics.Vector3(origin.x, origin.y, 0.0f), new System.Numerics.Vector3(direction.x, direction.y, 0.0f), out meltetiaHit, inputSource, maxDistance, layerMask, includeInputSource, internalPredicate);

            // Cleared straight after the query so no stale filter remains in the static field.
            _currentPredicate = null;

            if (includeUnityColliders)
            {
                // Physics2D.Raycast returns a struct instead of a bool; a miss shows up as a null
                // collider, which the next check tests.
                unityHit = sandbox.Physics2D.Raycast(origin, direction, maxDistance, layerMask);

                if (unityHit.collider != null)
                {
                    float unityDistance       = unityHit.distance;
                    // As in Raycast, this value only counts when bHitHitShape is true.
                    float meltetiaDistance      = meltetiaHit.Distance;

                    bUseUnityHit = true;

                    // A tie at equal distance again goes to the Unity collider.
                    if (bHitHitShape && meltetiaDistance < unityDistance)
                        bUseUnityHit = false;

                }
            }

            // Unlike Raycast, the 2D path never spawns a debug marker.
            if (bUseUnityHit)
            {
                hitData = new LagCompHit2D()
                {
                    Type            = NetHitType.Unity,
                    GameObject      = unityHit.collider.gameObject,
                    Collider        = unityHit.collider,
                    Point           = unityHit.point,
                    Normal          = unityHit.normal,
                    Distance        = unityHit.distance,
                };
            }
            else if (bHitHitShape)
            {
                HitShape hitShape = meltetiaHit.HitShape.UserHitShape as HitShape;

                hitData = new LagCompHit2D()
                {
                    Type            = NetHitType.Meltetia,
                    GameObject      = hitShape.gameObject,
                    HitShape        = hitShape,
                    Point           = meltetiaHit.Point.FromNumerics(),
                    Normal          = meltetiaHit.Normal.FromNumerics(),
                    Distance        = meltetiaHit.Distance,
                };
            }
            else
                hitData = default;

            // True when either source produced the selected hit.
            return bHitHitShape | bUseUnityHit;
        }

        /// <summary>
        /// Returns all the hits from raycast. Meltetia and Unity hits.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public static void RaycastAll(this NetworkSandbox sandbox, Vector3 origin, Vector3 direction, List<LagCompHit> hits,NetworkPlayer inputSource, float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal, bool includeUnityColliders = true, bool includeInputSource = false, bool oneHitPerHitShapeContainer = false, Predicate<LagCompFilterData> filter = null)
        {
            // The caller's list is cleared before the lag-compensation check, so it is empty on
            // the error path.
            hits.Clear();
            _cachedMeltetiaHits.Clear();

            LagCompensation lagCompensation;

            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
            {
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");
                return;
            }

            Predicate<LagCompContainer> internalPredicate = null;

            if (filter!= null)
            {
                _currentPredicate    = filter;
                _currentFilterPlayer = inputSource != null ? inputSource.PlayerId : default;
                internalPredicate    = _filterHelperDelegate;
            }

            // Every HitShape hit lands in the shared buffer. With oneHitPerHitShapeContainer set,
            // the flag is forwarded to LagCompensation.
            lagCompensation.RaycastAll(origin.ToNumerics(), direction.ToNumerics(), _cachedMeltetiaHits, inputSource, maxDistance, layerMask, includeInputSource, oneHitPerHitShapeContainer, internalPredicate);

            _currentPredicate = null;

            // HitShape hits are appended first and Unity hits after them. Neither group is merged
            // or sorted by distance here, so each keeps the order its own query returned.
            for (int i = 0; i < _cachedMeltetiaHits.Count; i++)
            {
                HitShape shape = _cachedMeltetiaHits[i].HitShape.UserHitShape as HitShape;

                hits.Add(new LagCompHit()
                {
                    GameObject  = shape.gameObject,
                    Point       = _cachedMeltetiaHits[i].Point.FromNumerics(),
                    Normal      = _cachedMeltetiaHits[i].Normal.FromNumerics(),
                    Distance    = _cachedMeltetiaHits[i].Distance,
                    HitShape    = shape,
                    Type        = NetHitType.Meltetia,
                });
            }

            if (includeUnityColliders)
            {
                // At most 500 Unity hits, the buffer length, can be returned.
                int hitscount = sandbox.Physics.Raycast(origin, direction, _cachedRaycastAllHits, maxDistance, layerMask, queryTriggerInteraction);

                for (int i = 0; i < hitscount; i++)
                {
                    hits.Add(new LagCompHit()
                    {
                        GameObject  = _cachedRaycastAllHits[i].collider.gameObject,
                        Point       = _cachedRaycastAllHits[i].point,
                        Normal      = _cachedRaycastAllHits[i].normal,
                        Distance    = _cachedRaycastAllHits[i].distance,
                        Collider    = _cachedRaycastAllHits[i].collider,
                        Type        = NetHitType.Unity,
                    });
                }
            }
        }

        /// <summary>
        /// Returns all the hits from raycast. Meltetia and Unity hits.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public static void RaycastAll2D(this NetworkSandbox sandbox, Vector2 origin, Vector2 direction, List<LagCompHit2D> hits, NetworkPlayer inputSource, float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, bool includeUnityColliders = true, bool includeInputSource = false, bool oneHitPerHitShapeContainer = false, Predicate<LagCompFilterData> filter = null)
        {
            // Cleared before the lag-compensation check, so the caller sees an empty list if Pro
            // lag compensation is missing.
            hits.Clear();
            _cachedMeltetiaHits.Clear();

            LagCompensation lagCompensation;

            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
            {
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");
                return;
            }

            Predicate<LagCompContainer> internalPredicate = null;

            if (filter!= null)
            {
                _currentPredicate    = filter;
                _currentFilterPlayer = inputSource != null ? inputSource.PlayerId : default;
                internalPredicate    = _filterHelperDelegate;
            }

            // The 2D ray is mapped into the z = 0 plane of the 3D lag-compensation query.
            lagCompensation.RaycastAll(new System.Numerics.Vector3(origin.x, origin.y, 0.0f), new System.Numerics.Vector3(direction.x, direction.y, 0.0f), _cachedMeltetiaHits, inputSource, maxDistance, layerMask, includeInputSource, oneHitPerHitShapeContainer, internalPredicate);

            _currentPredicate = null;

            // HitShape hits come first, then Unity 2D hits, with no distance sort.
            for (int i = 0; i < _cachedMeltetiaHits.Count; i++)
            {
                HitShape shape = _cachedMeltetiaHits[i].HitShape.UserHitShape as HitShape;

                hits.Add(new LagCompHit2D()
                {
                    Type        = NetHitType.Meltetia,
                    HitShape    = shape,
                    GameObject  = shape.gameObject,
                    Point       = _cachedMeltetiaHits[i].Point.FromNumerics(),
                    Normal      = _cachedMeltetiaHits[i].Normal.FromNumerics(),
                    Distance    = _cachedMeltetiaHits[i].Distance,
                });
            }

            if (includeUnityColliders)
            {
                // Physics2D fills the shared 2D buffer and returns a count capped by its length of
                // 500.
                int hitscount = sandbox.Physics2D.Raycast(origin, direction, maxDistance, _cachedRaycastAll2DHits, layerMask);

                for (int i = 0; i < hitscount; i++)
                {
                    hits.Add(new LagCompHit2D()
                    {
                        Type        = NetHitType.Unity,
                        Collider    = _cachedRaycastAll2DHits[i].collider,
                        GameObject  = _cachedRaycastAll2DHits[i].collider.gameObject,
                        Point       = _cachedRaycastAll2DHits[i].point,
                        Normal      = _cachedRaycastAll2DHits[i].normal,
                        Distance    = _cachedRaycastAll2DHits[i].distance,
                    });
                }
            }
        }

        /// <summary>
        /// Returns all Meltetia HitShapes and Unity colliders which overlap the sphere at this specific center.
        /// </summary>
        /// <param name="hits">Cannot be null. Avoids memory allocations by not creating a new list on every call. Will be cleared automatically, no need to manually clear this list.</param>
        [UnityEngine.Scripting.Preserve]
        public static void OverlapSphere(this NetworkSandbox sandbox, Vector3 center, float radius, List<LagCompHit> hits, NetworkPlayer inputSource, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal, bool includeUnityColliders = true, bool includeInputSource = false, bool oneHitPerHitShapeContainer = false, Predicate<LagCompFilterData> filter = null)
        {
            // Clearing comes first, so the list is empty on the error path too.
            hits.Clear();
            _cachedMeltetiaHits.Clear();

            LagCompensation lagCompensation;

            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
            {
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");
                return;
            }

            Predicate<LagCompContainer> internalPredicate = null;

            if (filter!= null)
            {
                _currentPredicate    = filter;
                _currentFilterPlayer = inputSource != null ? inputSource.PlayerId : default;
                internalPredicate    = _filterHelperDelegate;
            }

            // The overlap uses no direction or distance; only HitShapes overlapping the sphere, as
            // rewound for inputSource, are returned.
            lagCompensation.OverlapSphere(center.ToNumerics(), radius, _cachedMeltetiaHits, inputSource, layerMask, includeInputSource, oneHitPerHitShapeContainer, internalPredicate);

            _currentPredicate = null;

            for (int i = 0; i < _cachedMeltetiaHits.Count; i++)
            {
                HitShape shape = _cachedMeltetiaHits[i].HitShape.UserHitShape as HitShape;

                // Overlap hits fill only Type, HitShape, GameObject and Point; Normal and Distance
                // keep their default values.
                hits.Add(new LagCompHit()
                {
                    Type        = NetHitType.Meltetia,
                    HitShape    = shape,
                    GameObject  = shape.gameObject,
                    Point       = _cachedMeltetiaHits[i].Point.FromNumerics(),
                });
            }

            if (includeUnityColliders)
            {
                // The count is capped by the 500-entry collider buffer.
                int hitscount = sandbox.Physics.OverlapSphere(center, radius, _cachedUnityHits, layerMask, queryTriggerInteraction);

                for (int i = 0; i < hitscount; i++)
                {
                    // The Unity overlap gives only colliders, so Point is the collider's transform
                    // position rather than a contact point.
                    hits.Add(new LagCompHit()
                    {
                        Type        = NetHitType.Unity,
                        GameObject  = _cachedUnityHits[i].gameObject,
                        Collider    =_cachedUnityHits[i],
                        Point       = _cachedUnityHits[i].transform.position,
                    });
                }
            }
        }

        /// <summary>
        /// Returns all Meltetia HitShapes and Unity colliders which overlap the circle at this specific center.
        /// </summary>
        /// <param name="hits">Cannot be null. Avoids memory allocations by not creating a new list on every call. Will be cleared automatically, no need to manually clear this list.</param>
        [UnityEngine.Scripting.Preserve]
        public static void OverlapCircle(this NetworkSandbox sandbox, Vector2 center, float radius, List<LagCompHit2D> hits, NetworkPlayer inputSource, int layerMask = Physics.DefaultRaycastLayers, bool includeUnityColliders = true, bool includeInputSource = false, bool oneHitPerHitShapeContainer = false, Predicate<LagCompFilterData> filter = null)
        {
            hits.Clear();
            _cachedMeltetiaHits.Clear();

            LagCompensation lagCompensation;

            if ((lagCompensation = sandbox.Engine.LagCompensation as Meltetia.Pro.LagCompensation) == null)
            {
                sandbox.LogError($"Enable Lag Compensation in Meltetia Settings to be able to use this method.");
                return;
            }

            Predicate<LagCompContainer> internalPredicate = null;

            if (filter!= null)
            {
                _currentPredicate    = filter;
                _currentFilterPlayer = inputSource != null ? inputSource.PlayerId : default;
                internalPredicate    = _filterHelperDelegate;
            }

            // The circle is tested as a sphere of the same radius centred in the z = 0 plane.
            lagCompensation.OverlapSphere(new System.Numerics.Vector3(center.x, center.y, 0.0f), radius, _cachedMeltetiaHits, inputSource, layerMask, includeInputSource, oneHitPerHitShapeContainer, internalPredicate);

            _currentPredicate = null;

            for (int i = 0; i < _cachedMeltetiaHits.Count; i++)
            {
                HitShape shape = _cachedMeltetiaHits[i].HitShape.UserHitShape as HitShape;

                // As with OverlapSphere, Normal and Distance are left at their defaults.
                hits.Add(new LagCompHit2D()
                {
                    Type        = NetHitType.Meltetia,
                    HitShape    = shape,
                    GameObject  = shape.gameObject,
                    Point       = _cachedMeltetiaHits[i].Point.FromNumerics(),
                });
            }

            if (includeUnityColliders)
            {
                // Fills the shared 2D collider buffer; the count is capped at 500.
                int hitscount = sandbox.Physics2D.OverlapCircle(center, radius, _cachedUnityHits2D, layerMask);

                for (int i = 0; i < hitscount; i++)
                {
                    // Point is the collider's transform position, since the overlap gives no
                    // contact point.
                    hits.Add(new LagCompHit2D()
                    {
                        Type        = NetHitType.Unity,
                        GameObject  = _cachedUnityHits2D[i].gameObject,
                        Point       = _cachedUnityHits2D[i].transform.position,
                        Collider    =_cachedUnityHits2D[i]
                    });
                }
            }
        }

        /// <summary>
        /// Marks a hit in the scene for debugging by creating a small cube at the hit point. Its
        /// name records the side, the server tick, the point, and the alpha for HitShape hits. The
        /// marker is not destroyed here, so one object remains per debug hit.
        /// </summary>
        private static void SpawnLagCompHit(MeltetiaEngine engine, LagCompHit hitInfo, SimulationInput input, float alpha)
        {
            // Tick.InvalidTick is used when there is no input, such as a server query whose input
            // source is not a ServerConnection.
            Tick                    srvTick = input?.SrvTick ?? Tick.InvalidTick;
            UnityEngine.Vector3     point   = hitInfo.Point;
            // The null test uses Unity's equality, so a destroyed HitShape also counts as missing.
            // The name starts with "NoLagComp-" for Unity collider hits.
            string                  name    = (hitInfo.HitShape == null ? "NoLagComp-" : "LagComp-") + (engine.IsServer ? "Server" : "Client ") + $" -- | {srvTick} | {point} ";

            if (hitInfo.HitShape != null)
            {
                NetworkTransform trans  = hitInfo.HitShape.GetComponent<NetworkTransform>();

                // For HitShape hits the name also gets the alpha and point, plus "NONE" after
                // "Rot" when the shape has a NetworkTransform.
                name += $"Prec {alpha} | {point} | Rot " + (trans != null ? "NONE" : "");
            }

            GameObject go   = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is disabled so the marker does not block or show up in later physics
            // queries.
            go.GetComponent<Collider>().enabled = false;
            go.name                     = name;
            // The cube is shrunk to 0.1 units so it marks the point without hiding the target.
            go.transform.localScale     = Vector3.one * 0.1f;
            go.transform.position       = point;
        }
    }
}
