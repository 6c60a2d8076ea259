/*
 * Tests drive a server-side NetworkSandbox through fixed ticks and check lag-compensated raycasts
 * and overlaps against hit-shape containers. Each test builds containers, registers their game
 * objects with the sandbox, ticks, then asserts query results. FoundFromAbove is the shared check
 * that a container is what a downward ray hits first. The cases cover containers through adds,
 * moves, removals and re-adds, turned box and sphere geometry with a distance limit, blending a
 * rewound position, fixed bounds, and a rewound query over a long row of containers.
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
    public class RuleTests : Host
    {
        /// <summary>
        /// Casts straight down from 10 units above the container's origin. It is true only if the
        /// ray hits something and that first hit's shape belongs to this container, so another
        /// container stacked above would make it fail.
        /// </summary>
        static bool FoundFromAbove(NetworkSandbox sandbox, HitShapeContainer container, NetworkPlayer inputSource = null)
        {
            return sandbox.Raycast(container.transform.position + new Vector3(0, 10, 0), new Vector3(0, -1, 0), out LagCompHit hit, inputSource)
                && hit.HitShape.Container == container;
        }

        [Fact]
        public void TheTreeKeepsEveryContainerFindableThroughAddsMovesRemovesAndReAdds()
        {
            NetworkSandbox sandbox = Server();
            // Since 37 and 100 share no factor, i * 37 % 100 visits each of 0..99 once for i in
            // 0..99. The 100 containers therefore fill a 10 by 10 grid 3 units apart in scrambled
            // order; i = 3 gives 11, so x = 3 and z = 3.
            Vector3 Cell(int i) => new Vector3(i * 37 % 100 % 10 * 3, 0, i * 37 % 100 / 10 * 3);
            List<HitShapeContainer> containers = Enumerable.Range(0, 100).Select(i => Character(Cell(i))).ToList();
            foreach (HitShapeContainer container in containers)
                sandbox.NetworkObject(container.gameObject);
            sandbox.FixedTick();
            Assert.All(containers, container => Assert.True(FoundFromAbove(sandbox, container)));

            // Cell(i + 31) is the same permutation shifted, so every container lands on a distinct
            // cell, and i % 3 lifts it to height 0, 1 or 2; i = 0 maps to 47, that is (21, 0, 12).
            for (int i = 0; i < containers.Count; i++)
                containers[i].transform.position = Cell(i + 31) + new Vector3(0, i % 3, 0);
            sandbox.FixedTick();
            Assert.All(containers, container => Assert.True(FoundFromAbove(sandbox, container)));

            // Selects the 66 containers whose index is not a multiple of 3, keeping 34.
            List<HitShapeContainer> removed = containers.Where((_, i) => i % 3 != 0).ToList();
            foreach (HitShapeContainer container in removed)
                sandbox.DestroyNetworkObject(container.gameObject);
            sandbox.FixedTick();
            Assert.All(containers, container => Assert.Equal(!removed.Contains(container), FoundFromAbove(sandbox, container)));

            foreach (HitShapeContainer container in removed)
                sandbox.NetworkObject(container.gameObject);
            sandbox.FixedTick();
            Assert.All(containers, container => Assert.True(FoundFromAbove(sandbox, container)));
        }

        [Fact]
        public void TheNarrowPhaseTurnsBoxesAndKeepsToMaxDistance()
        {
            NetworkSandbox sandbox = Server();
            // A box 4 long on x, turned 90 degrees about y so its long side runs along z; it then
            // spans x 9..11 and z -2..2.
            HitShapeContainer box = Container(new Vector3(10, 0, 0));
            AddShape(box, HitShapeType.Box, Vector3.zero, new Vector3(4, 2, 2));
            box.transform.rotation = Quaternion.Euler(0, 90, 0);
            HitShapeContainer ball = Container(new Vector3(0, 0, 5));
            AddShape(ball, HitShapeType.Sphere, Vector3.zero, Vector3.one, 0.5f);
            sandbox.NetworkObject(box.gameObject);
            sandbox.NetworkObject(ball.gameObject);
            sandbox.FixedTick();
            // Every overlap call gets this same list, so the expected counts rely on each call
            // leaving only that query's hits in it.
            var hits = new List<LagCompHit>();
            int Overlaps(Vector3 center)
            {
                sandbox.OverlapSphere(center, 0.5f, hits, null);
                return hits.Count;
            }

            Assert.True(sandbox.Raycast(Vector3.zero, new Vector3(1, 0, 0), out LagCompHit hit, null));
            Assert.Equal(9f, hit.Distance, 4);
            Near(new Vector3(-1, 0, 0), hit.Normal);
            // The radius 0.5 query at z = 2.4 reaches down to z = 1.9, inside the turned box's z
            // range.
            Assert.Equal(1, Overlaps(new Vector3(10, 0, 2.4f)));
            Assert.True(sandbox.Raycast(Vector3.zero, new Vector3(0, 0, 2), out hit, null));
            // The direction is not unit length, yet the distance is 4.5, the sphere's near surface
            // (centre 5, radius 0.5).
            Assert.Equal(4.5f, hit.Distance, 4);
            Assert.False(sandbox.Raycast(Vector3.zero, new Vector3(0, 0, 1), out _, null, maxDistance: 4));
            // Centres 0.9 apart are under the summed radii of 1; at 1.1 apart they are over it.
            Assert.Equal(1, Overlaps(new Vector3(0, 0, 5.9f)));
            Assert.Equal(0, Overlaps(new Vector3(0, 0, 6.1f)));

            box.transform.rotation = Quaternion.identity;
            sandbox.FixedTick();
            // Unturned, the box spans x 8..12 and z -1..1, so the ray meets it at 8 and the query
            // at z = 2.4 is 1.4 from it.
            Assert.True(sandbox.Raycast(Vector3.zero, new Vector3(1, 0, 0), out hit, null));
            Assert.Equal(8f, hit.Distance, 4);
            Assert.Equal(0, Overlaps(new Vector3(10, 0, 2.4f)));
        }

        [Fact]
        public void RewindingWithServerDivisorTwoBlendsFromTwoTicksBefore()
        {
            NetworkSandbox sandbox = Server(new MeltetiaConfig { ServerDivisor = 2 });
            HitShapeContainer container = Character(Vector3.zero);
            sandbox.NetworkObject(container.gameObject);
            // The position captured for each tick; tick 8 at x = 0, tick 9 at x = 10, tick 10 at x = 2.
            foreach (float x in new float[] { 0, 0, 0, 0, 0, 0, 0, 0, 10, 2 })
            {
                container.transform.position = new Vector3(x, 0, 0);
                sandbox.FixedTick();
            }

            // SrvTick 10 with Alpha 0.5: from tick 8 to tick 10 at (2 - 1 + 0.5) / 2 = 0.75.
            ServerConnection player = Player(sandbox, 10, 0.5f);
            // Tick 9, at x = 10, is not part of the blend; using it would pull the result far from
            // 1.5.
            sandbox.FetchHitShapePosAndRot(container.HitShapes[0], player, out Vector3 pos, out _);
            // x = 0 + 0.75 * (2 - 0) = 1.5; y = 1 shows the shape sits 1 unit above the container
            // origin.
            Near(new Vector3(1.5f, 1, 0), pos);
            // At x = 1.2 the ray passes 0.3 from the rewound shape centre but 0.8 from its current
            // centre at x = 2, so only the rewound query hits.
            Assert.True(sandbox.Raycast(new Vector3(1.2f, 1, -5), new Vector3(0, 0, 1), out _, player));
            Assert.False(sandbox.Raycast(new Vector3(1.2f, 1, -5), new Vector3(0, 0, 1), out _, null));
        }

        [Fact]
        public void AFixedBoundsSizeStaysAsSetTickAfterTick()
        {
            NetworkSandbox sandbox = Server();
            HitShapeContainer container = Character(Vector3.zero);
            // With recalculation off, the 6 unit cube set here must stay unchanged through 200
            // ticks while the container is still found from above.
            container.RecalculateBounds = false;
            container.BoundsSize = new Vector3(6, 6, 6);
            sandbox.NetworkObject(container.gameObject);

            for (int i = 0; i < 200; i++)
                sandbox.FixedTick();

            Assert.Equal(new Vector3(6, 6, 6), container.BoundsSize);
            Assert.True(FoundFromAbove(sandbox, container));
        }

        [Fact]
        public void ARewoundQueryFindsContainersPastTheTreesStartingCapacity()
        {
            NetworkSandbox sandbox = Server();
            // 300 containers 3 units apart along x; the last sits at x = 897.
            List<HitShapeContainer> row = Enumerable.Range(0, 300).Select(i => Character(new Vector3(i * 3, 0, 0))).ToList();
            foreach (HitShapeContainer container in row)
                sandbox.NetworkObject(container.gameObject);
            for (int i = 0; i < 3; i++)
                sandbox.FixedTick();

            // A rewound query at tick 2 with alpha 0.5 must still reach the last container added.
            Assert.True(FoundFromAbove(sandbox, row[^1], Player(sandbox, 2, 0.5f)));
        }
    }
}
