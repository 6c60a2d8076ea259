using Meltetia.Pro;
using Meltetia.Unity;
using Meltetia.Unity.Pro;
using UnityEngine;
using Xunit;

namespace Meltetia.Tests
{
    public class ComponentTests : Host
    {
        [Fact]
        public void ResetSizesANewShapeFromTheRenderersAndKeepsAnEditedOne()
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.transform.localScale = new Vector3(2, 3, 4);
            HitShape fromRenderer = cube.AddComponent<HitShape>();
            cube.transform.position = new Vector3(5, 0, 0);
            HitShape bare = new GameObject("Bare").AddComponent<HitShape>();
            HitShape edited = new GameObject("Edited").AddComponent<HitShape>();
            // Bare has no renderer and is expected to end at Vector3.one. Edited had its Size set
            // to 7s before Reset, and Reset must leave that Size unchanged.
            edited.Size = new Vector3(7, 7, 7);

            foreach (HitShape shape in new[] { fromRenderer, bare, edited })
                shape.SendMessage("Reset");

            Assert.Equal(new Vector3(2, 3, 4), fromRenderer.Size);
            Assert.Equal(Vector3.one, bare.Size);
            Assert.Equal(new Vector3(7, 7, 7), edited.Size);
        }

        [Fact]
        public void GizmosDrawTheShapesAtTheirCentresAndTheContainersBox()
        {
            HitShapeContainer container = Character(new Vector3(2, 0, 0));
            container.BoundsSize = new Vector3(3, 3, 3);
            // Moving the body's Center to (0,0,1) puts its gizmo at the container's x = 2 plus its
            // local (0,1,0) plus that centre, which is (2,1,1).
            container.HitShapes[0].Center = new Vector3(0, 0, 1);
            HitShape body = container.HitShapes[0], head = container.HitShapes[1];

            body.SendMessage("OnDrawGizmos");
            head.SendMessage("OnDrawGizmos");
            container.SendMessage("OnDrawGizmos");
            // Gizmos.Drawn keeps the order of the three calls. The sphere's entry carries Radius
            // 0.3 as its size, and the container's cube is its BoundsSize at its own position.
            Assert.Equal(("Cube", new Vector3(2, 1, 1), new Vector3(1, 2, 1)), (Gizmos.Drawn[0].Shape, Gizmos.Drawn[0].Center, Gizmos.Drawn[0].Size));
            Assert.Equal(("Sphere", new Vector3(2, 2.3f, 0), new Vector3(0.3f, 0.3f, 0.3f)), (Gizmos.Drawn[1].Shape, Gizmos.Drawn[1].Center, Gizmos.Drawn[1].Size));
            Assert.Equal(("Cube", new Vector3(2, 0, 0), new Vector3(3, 3, 3)), (Gizmos.Drawn[2].Shape, Gizmos.Drawn[2].Center, Gizmos.Drawn[2].Size));

            NetworkSandbox sandbox = Server();
            sandbox.NetworkObject(container.gameObject);
            // Once the sandbox owns the container and has ticked, the gizmo box is worked out from
            // the shapes instead of from BoundsSize.
            sandbox.FixedTick();
            Gizmos.Drawn.Clear();
            container.SendMessage("OnDrawGizmos");
            // The computed bounds: the body spans y 0 to 2 and z 0.5 to 1.5, the head y 2 to 2.6 and z -0.3 to 0.3.
            Near(new Vector3(2, 1.3f, 0.6f), Gizmos.Drawn[0].Center);
            // In x, the body's 1.5 to 2.5 encloses the head's 1.7 to 2.3, which gives width 1
            // around x = 2.
            Near(new Vector3(1, 2.6f, 1.8f), Gizmos.Drawn[0].Size);

            sandbox.IsVisible = false;
            Gizmos.Drawn.Clear();
            body.SendMessage("OnDrawGizmos");
            container.SendMessage("OnDrawGizmos");
            Assert.Empty(Gizmos.Drawn);
        }

        [Fact]
        public void NetworkStartRegistersTheShapesAndNetworkDestroyTakesThemOut()
        {
            HitShapeContainer container = Character(new Vector3(0, 0, 5));
            NetworkSandbox sandbox = Server();
            sandbox.NetworkObject(container.gameObject);
            // The ray along +Z at y = 1 passes below the head and meets the body, whose near face
            // is at z = 4.5.
            sandbox.FixedTick();

            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(i, container.HitShapes[i].Index);
                Assert.Same(container, container.HitShapes[i].Container);
                Assert.Same(sandbox, container.HitShapes[i].Sandbox);
            }
            Assert.True(sandbox.Raycast(new Vector3(0, 1, 0), new Vector3(0, 0, 1), out LagCompHit hit, null));
            Assert.Same(container.HitShapes[0], hit.HitShape);

            sandbox.DestroyNetworkObject(container.gameObject);
            Assert.False(sandbox.Raycast(new Vector3(0, 1, 0), new Vector3(0, 0, 1), out _, null));

            NetworkSandbox withoutLagCompensation = NetworkSandbox.StartSandbox(new MeltetiaEngine(true, new MeltetiaConfig(), null));
            HitShapeContainer other = Character(Vector3.zero);
            // With no lag compensation in the engine, NetworkObject writes its complaint to
            // Console.Error and leaves the shapes without a Container.
            string errors = ErrorsOf(() => withoutLagCompensation.NetworkObject(other.gameObject));
            Assert.Contains("Enable Lag Compensation", errors);
            Assert.Null(other.HitShapes[0].Container);
        }

        [Fact]
        public void TheStepRegisteredAtLoadCapturesServerTicksAndUpdatesClientFrames()
        {
            // The Host static constructor has already run the load-time methods, one of which sets
            // this step type.
            Assert.Equal(typeof(LagCompensationStep), NetworkSandbox.LagCompStep);

            NetworkSandbox server = Server();
            HitShapeContainer container = Character(Vector3.zero);
            server.NetworkObject(container.gameObject);
            for (int x = 0; x < 3; x++)
            {
                container.transform.position = new Vector3(x, 0, 0);
                // Each tick records the position set just before it, so tick t finds the body at x
                // = t - 1 and at its local y of 1.
                server.FixedTick();
            }
            LagCompensation lagCompensation = (LagCompensation)server.Engine.LagCompensation;
            for (int tick = 1; tick <= 3; tick++)
            {
                lagCompensation.FetchHitShapePosAndRot(container.HitShapes[0].LagCompShape, new Tick(tick), out System.Numerics.Vector3 pos, out _);
                Assert.Equal(new System.Numerics.Vector3(tick - 1, 1, 0), pos);
            }

            NetworkSandbox client = Server(isServer: false);
            HitShapeContainer seen = Character(Vector3.zero);
            client.NetworkObject(seen.gameObject);
            client.FixedTick();
            // On a client, a FixedTick alone leaves the shapes unplaced for queries, but after
            // Render they are placed. From z = -5, the body's face at z = -0.5 lies 4.5 away.
            Assert.False(client.Raycast(new Vector3(0, 1, -5), new Vector3(0, 0, 1), out _, null));
            client.Render();
            Assert.True(client.Raycast(new Vector3(0, 1, -5), new Vector3(0, 0, 1), out LagCompHit hit, null));
            Assert.Equal(4.5f, hit.Distance);
        }
    }
}
