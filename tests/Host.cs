using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Meltetia;
using Meltetia.Pro;
using Meltetia.Unity;
using Meltetia.Unity.Pro;
using UnityEngine;
using Xunit;

// The stand-ins' scene and the query buffers of NetworkSandboxExts are shared, as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meltetia.Tests
{
    /// <summary>
    /// Plays the host's part: the load-time registration, a new scene per test, sandboxes, and
    /// containers of HitShapes.
    /// </summary>
    public abstract class Host
    {
        /// <summary>
        /// Calls every static method marked RuntimeInitializeOnLoadMethod in the HitShape assembly
        /// once, whatever its load type, before the first test runs.
        /// </summary>
        static Host()
        {
            foreach (MethodInfo method in typeof(HitShape).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                .Where(method => method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
                method.Invoke(null, null);
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins with an empty scene, no
        /// recorded gizmos or editor fields, and isPlaying false.
        /// </summary>
        protected Host()
        {
            GameObject.ClearScene();
            Gizmos.Drawn.Clear();
            UnityEditor.EditorGUILayout.Drawn.Clear();
            Application.isPlaying = false;
        }

        protected static NetworkSandbox Server(MeltetiaConfig config = null, bool isServer = true)
        {
            // A missing config becomes a fresh MeltetiaConfig. The engine always gets a
            // LagCompensation here, so tests that need none build their own engine.
            return NetworkSandbox.StartSandbox(new MeltetiaEngine(isServer, config ?? new MeltetiaConfig(), new LagCompensation()));
        }

        protected static HitShapeContainer Container(Vector3 position, string name = "Container")
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<HitShapeContainer>();
        }

        /// <summary>Adds a listed HitShape on a child of the container.</summary>
        protected static HitShape AddShape(HitShapeContainer container, HitShapeType type, Vector3 localPosition, Vector3 size, float radius = 0.5f)
        {
            GameObject go = new GameObject(container.name + " " + type);
            // The parent is set before localPosition so that the given position is taken relative
            // to the container.
            go.transform.parent = container.transform;
            go.transform.localPosition = localPosition;
            HitShape shape = go.AddComponent<HitShape>();
            shape.Shape = type;
            shape.Size = size;
            shape.Radius = radius;
            container.HitShapes.Add(shape);
            return shape;
        }

        /// <summary>A container with a box body of Size (1,2,1) on (0,1,0) and a head of Radius 0.3 on
        /// (0,2.3,0).</summary>
        protected static HitShapeContainer Character(Vector3 position, string name = "Character")
        {
            HitShapeContainer container = Container(position, name);
            AddShape(container, HitShapeType.Box, new Vector3(0, 1, 0), new Vector3(1, 2, 1));
            AddShape(container, HitShapeType.Sphere, new Vector3(0, 2.3f, 0), Vector3.one, 0.3f);
            return container;
        }

        /// <summary>
        /// The connection gets id 1, and its current input carries the SrvTick and Alpha that the
        /// rewound queries read.
        /// </summary>
        protected static ServerConnection Player(NetworkSandbox sandbox, int srvTick, float alpha)
        {
            ServerConnection player = new ServerConnection(sandbox.Engine, 1);
            player.SimulationData.CurrentInput = new SimulationInput { SrvTick = new Tick(srvTick), Alpha = alpha };
            return player;
        }

        protected static string ErrorsOf(Action action)
        {
            // Console.Error is swapped for a StringWriter and put back in finally, so an action
            // that throws still restores it.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return captured.ToString();
        }

        protected static void Near(Vector3 expected, Vector3 actual)
        {
            Vector3 d = expected - actual;
            // Passes when the squared distance is under 1e-6, that is, when the vectors lie within
            // 0.001 of each other.
            Assert.True(d.x * d.x + d.y * d.y + d.z * d.z < 1e-6f, $"expected {expected}, got {actual}");
        }
    }
}
