/*
 * Runs the sandbox's lag-compensated queries against a target character moving along X, a standing
 * shooter owned by the player, and plain Unity colliders. The queries cover 3D and 2D raycasts,
 * hit-all raycasts, overlaps, single-shape raycasts and pose lookups. The expected numbers follow
 * from the ten ticks that the constructor records and from the shape sizes set by Character.
 */
using System.Collections.Generic;
using System.Linq;
using Meltetia.Pro;
using Meltetia.Unity;
using Meltetia.Unity.Pro;
using UnityEngine;
using Xunit;

namespace Meltetia.Tests
{
    /// <summary>
    /// The queries on a server where a character steps one unit along X after each tick, from x = 0,
    /// so tick k holds it at x = k - 1; the rewound queries are for a player who saw tick 5 half way
    /// to tick 6 (x = 3.5).
    /// </summary>
    public class QueryTests : Host
    {
        readonly NetworkSandbox sandbox = Server();
        readonly HitShapeContainer target = Character(new Vector3(0, 0, 10), "Target");
        readonly HitShapeContainer shooter = Character(Vector3.zero, "Shooter");
        readonly ServerConnection player;

        public QueryTests()
        {
            // Tick 1 records the target at x = 0 and each later tick one unit further, so ticks 4
            // and 5 hold x = 3 and 4. SrvTick 5 with Alpha 0.5 gives x = 3.5 in the asserts below.
            // After the loop, the transform sits at x = 10 while tick 10 holds x = 9.
            player = Player(sandbox, 5, 0.5f);
            sandbox.NetworkObject(shooter.gameObject, player);
            sandbox.NetworkObject(target.gameObject);
            for (int i = 0; i < 10; i++)
            {
                sandbox.FixedTick();
                target.transform.position += new Vector3(1, 0, 0);
            }
        }

        static Collider Wall(Vector3 position, Vector3 scale)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.transform.position = position;
            wall.transform.localScale = scale;
            // A cube primitive carries a MeshRenderer and an enabled BoxCollider, and the collider
            // is returned.
            return wall.GetComponent<Collider>();
        }

        [Fact]
        public void RaycastRewindsForThePlayerAndTakesTheNearerOfHitShapeAndCollider()
        {
            Vector3 origin = new Vector3(3.5f, 1, 1), forward = new Vector3(0, 0, 1);
            Assert.True(sandbox.Raycast(origin, forward, out LagCompHit hit, player));
            Assert.Equal((NetHitType.Meltetia, target.HitShapes[0].gameObject), (hit.Type, hit.GameObject));
            Near(new Vector3(3.5f, 1, 9.5f), hit.Point);
            // The rewound body spans z 9.5 to 10.5, so from z = 1 its face is 8.5 away. Without
            // the player, the target is at x = 9 and the ray misses.
            Assert.Equal(8.5f, hit.Distance, 4);
            Assert.False(sandbox.Raycast(origin, forward, out _, null, includeUnityColliders: false));

            Collider wall = Wall(new Vector3(3.5f, 1, 5), new Vector3(4, 4, 1));
            Assert.True(sandbox.Raycast(origin, forward, out hit, player));
            // The wall's near face at z = 4.5 is only 3.5 away, so the Unity hit wins unless Unity
            // colliders are left out.
            Assert.Equal((NetHitType.Unity, wall, 3.5f), (hit.Type, hit.Collider, hit.Distance));
            Assert.True(sandbox.Raycast(origin, forward, out hit, player, includeUnityColliders: false));
            Assert.Equal(NetHitType.Meltetia, hit.Type);
        }

        [Fact]
        public void RaycastExcludesByFilterLayerAndThePlayersOwnShapes()
        {
            Vector3 origin = new Vector3(3.5f, 1, 1), forward = new Vector3(0, 0, 1);
            // The filter sees each candidate container and the querying player, and rejecting the
            // target leaves nothing to hit.
            Assert.False(sandbox.Raycast(origin, forward, out _, player, filter: data => data.Candidate != target));
            Assert.True(sandbox.Raycast(origin, forward, out _, player, filter: data => data.Candidate == target && data.Player.Id == 1));

            target.gameObject.layer = 8;
            target.HitShapes[0].gameObject.layer = 8;
            // The extra tick, 11, records the new layers and the target's current x = 10, which
            // queries without a player use.
            sandbox.FixedTick();
            Vector3 atTarget = new Vector3(10, 1, 1);
            Assert.False(sandbox.Raycast(atTarget, forward, out _, null, layerMask: ~(1 << 8)));
            Assert.True(sandbox.Raycast(atTarget, forward, out _, null, layerMask: 1 << 8));
            // The head stays on layer 0.
            Assert.False(sandbox.Raycast(atTarget + new Vector3(0, 1.3f, 0), forward, out _, null, layerMask: 1 << 8));

            Vector3 fromBehind = new Vector3(0, 1, -5);
            // The shooter's body, 4.5 ahead, belongs to the querying player and counts only with
            // includeInputSource.
            Assert.False(sandbox.Raycast(fromBehind, forward, out _, player, maxDistance: 8));
            Assert.True(sandbox.Raycast(fromBehind, forward, out LagCompHit own, player, maxDistance: 8, includeInputSource: true));
            Assert.Same(shooter.HitShapes[0], own.HitShape);
        }

        [Fact]
        public void RaycastWithLagCompensationDebugMakesAMarkerAtTheHit()
        {
            sandbox.Engine.Config.EnableLagCompensationDebug = true;
            Assert.True(sandbox.Raycast(new Vector3(3.5f, 1, 1), new Vector3(0, 0, 1), out _, player));

            // The marker is the only MeshRenderer in the scene. It sits at the hit point, names
            // tick 5 and has its collider disabled.
            GameObject marker = Object.FindObjectsOfType<MeshRenderer>().Single().gameObject;
            Assert.StartsWith("LagComp-Server -- | 5 |", marker.name);
            Near(new Vector3(3.5f, 1, 9.5f), marker.transform.position);
            Assert.False(marker.GetComponent<Collider>().enabled);
        }

        [Fact]
        public void Raycast2DRunsOnTheZeroPlane()
        {
            HitShapeContainer flat = Character(new Vector3(5, 0, 0), "Flat");
            sandbox.NetworkObject(flat.gameObject);
            sandbox.FixedTick();

            // From (1,1) along +X, Flat's body at x = 5 has its near side at 4.5, which is 3.5
            // away.
            Assert.True(sandbox.Raycast2D(new Vector2(1, 1), new Vector2(1, 0), out LagCompHit2D hit, null));
            Assert.Equal((NetHitType.Meltetia, flat.HitShapes[0], 3.5f), (hit.Type, hit.HitShape, hit.Distance));

            GameObject wall = new GameObject("Wall2D");
            wall.transform.position = new Vector3(2.5f, 1, 7);
            BoxCollider2D collider = wall.AddComponent<BoxCollider2D>();
            Assert.True(sandbox.Raycast2D(new Vector2(1, 1), new Vector2(1, 0), out hit, null));
            Assert.Equal((NetHitType.Unity, collider, 1f), (hit.Type, hit.Collider, hit.Distance));
        }

        [Fact]
        public void RaycastAllReportsEveryShapeOrOnePerContainerThenTheColliders()
        {
            HitShapeContainer flat = Character(new Vector3(5, 0, 0), "Flat");
            sandbox.NetworkObject(flat.gameObject);
            sandbox.FixedTick();
            Collider wall = Wall(new Vector3(5, -2, 0), new Vector3(1, 1, 1));
            var hits = new List<LagCompHit>();

            sandbox.RaycastAll(new Vector3(5, 5, 0), new Vector3(0, -1, 0), hits, null);
            Assert.Equal(new object[] { flat.HitShapes[0], flat.HitShapes[1], wall }, hits.Select(hit => (object)hit.HitShape ?? hit.Collider).ToArray());
            // Going down from y = 5, the head's top at 2.6 is 2.4 away, the body's top 3 away and
            // the wall's top at -1.5 is 6.5 away. The shapes come in list order, then the
            // colliders.
            Assert.Equal(new[] { 3f, 2.4f, 6.5f }, hits.Select(hit => (float)System.Math.Round(hit.Distance, 4)).ToArray());
            sandbox.RaycastAll(new Vector3(5, 5, 0), new Vector3(0, -1, 0), hits, null, oneHitPerHitShapeContainer: true, includeUnityColliders: false);
            // With one hit per container, the nearer head stands for Flat.
            Assert.Same(flat.HitShapes[1], hits.Single().HitShape);

            var hits2D = new List<LagCompHit2D>();
            sandbox.RaycastAll2D(new Vector2(1, 1), new Vector2(1, 0), hits2D, null);
            // Only Flat's body is reported. The target also lies on y = 1 but stands at z = 10,
            // off the zero plane.
            Assert.Equal(new[] { flat.HitShapes[0] }, hits2D.Select(hit => hit.HitShape).ToArray());
            sandbox.RaycastAll2D(new Vector2(5, 5), new Vector2(0, -1), hits2D, null, oneHitPerHitShapeContainer: true);
            Assert.Single(hits2D);
        }

        [Fact]
        public void OverlapSphereAndCircleFindTheShapesAndColliders()
        {
            var hits = new List<LagCompHit>();
            // Rewound, the body's face at z = 9.5 lies 1.5 from the centre, inside radius 1.6. The
            // reported point is the body's centre.
            sandbox.OverlapSphere(new Vector3(3.5f, 1, 8), 1.6f, hits, player);
            Assert.Equal(new[] { (target.HitShapes[0], new Vector3(3.5f, 1, 10)) }, hits.Select(hit => (hit.HitShape, hit.Point)).ToArray());
            sandbox.OverlapSphere(new Vector3(3.5f, 1, 8), 1.6f, hits, null);
            Assert.Empty(hits);

            Collider wall = Wall(new Vector3(10, 2, 10), Vector3.one);
            // Without the player the target is at x = 9. The sphere touches the body 0.5 away, the
            // head about 0.74 away, and the wall it sits in.
            sandbox.OverlapSphere(new Vector3(10, 2, 10), 1f, hits, null);
            Assert.Equal(new object[] { target.HitShapes[0], target.HitShapes[1], wall }, hits.Select(hit => (object)hit.HitShape ?? hit.Collider).ToArray());
            sandbox.OverlapSphere(new Vector3(10, 2, 10), 1f, hits, null, oneHitPerHitShapeContainer: true, includeUnityColliders: false);
            Assert.Single(hits);

            GameObject flatWall = new GameObject("Wall2D");
            BoxCollider2D collider = flatWall.AddComponent<BoxCollider2D>();
            var hits2D = new List<LagCompHit2D>();
            // The circle reaches the shooter's body and the 2D wall's unit box around the origin,
            // but not the head 1.3 above.
            sandbox.OverlapCircle(new Vector2(0, 1), 0.6f, hits2D, null);
            Assert.Equal(new object[] { shooter.HitShapes[0], collider }, hits2D.Select(hit => (object)hit.HitShape ?? hit.Collider).ToArray());
        }

        [Fact]
        public void HitShapeRaycastTestsThatShapeAlone()
        {
            HitShape head = target.HitShapes[1];
            // The rewound head at z = 10 with Radius 0.3 is met at z = 9.7, which is 8.7 from the
            // origin. At y = 1 the head alone is missed, even though the body lies on that line.
            Assert.True(head.Raycast(new Vector3(3.5f, 2.3f, 1), new Vector3(0, 0, 1), out LagCompHit hit, player));
            Assert.Equal((NetHitType.Meltetia, head), (hit.Type, hit.HitShape));
            Assert.Equal(8.7f, hit.Distance, 4);
            Assert.False(head.Raycast(new Vector3(3.5f, 1, 1), new Vector3(0, 0, 1), out _, player));
            // The shooter's own body lies on this ray but is not reported for its player.
            Assert.False(shooter.HitShapes[0].Raycast(new Vector3(0, 1, -5), new Vector3(0, 0, 1), out _, player));

            HitShapeContainer flat = Character(new Vector3(5, 0, 0), "Flat");
            sandbox.NetworkObject(flat.gameObject);
            sandbox.FixedTick();
            // The Z parts are dropped, so from x = 0 the head of Radius 0.3 at x = 5 is met 4.7
            // away.
            Assert.True(flat.HitShapes[1].Raycast2D(new Vector3(0, 2.3f, 4), new Vector3(1, 0, 4), out LagCompHit2D hit2D, null));
            Assert.Same(flat.HitShapes[1], hit2D.HitShape);
            Assert.Equal(4.7f, hit2D.Distance, 4);
        }

        [Fact]
        public void FetchHitShapePosAndRotGivesTheRewoundPose()
        {
            sandbox.FetchHitShapePosAndRot(target.HitShapes[0], player, out Vector3 pos, out Quaternion rot);
            Near(new Vector3(3.5f, 1, 10), pos);
            Assert.Equal(Quaternion.identity, rot);

            // Without a player, tick 10 gives x = 9 rather than the transform's current 10. Tick
            // 3, read directly, holds x = 2.
            sandbox.FetchHitShapePosAndRot(target.HitShapes[0], null, out pos, out _);
            Near(new Vector3(9, 1, 10), pos);

            ((LagCompensation)sandbox.Engine.LagCompensation).FetchHitShapePosAndRot(target.HitShapes[0].LagCompShape, new Tick(3), out System.Numerics.Vector3 atTick3, out _);
            Assert.Equal(new System.Numerics.Vector3(2, 1, 10), atTick3);
        }

        [Fact]
        public void QueriesWithoutProLagCompensationLogAndReportNothing()
        {
            // With no lag compensation in the engine, Raycast returns false and logs the advice to
            // enable it.
            NetworkSandbox plain = NetworkSandbox.StartSandbox(new MeltetiaEngine(true, new MeltetiaConfig(), null));
            bool hit = true;
            string errors = ErrorsOf(() => hit = plain.Raycast(new Vector3(3.5f, 1, 1), new Vector3(0, 0, 1), out _, null));
            Assert.False(hit);
            Assert.Contains("Enable Lag Compensation", errors);
        }
    }
}
