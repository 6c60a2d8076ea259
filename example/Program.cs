// The start: plays the host's part, Unity's and the Meltetia netcode core's, on their stand-ins, and
// runs one lag-compensated shot through the Pro module.
using System;
using System.Linq;
using System.Reflection;
using Meltetia;
using Meltetia.Unity;
using Meltetia.Unity.Pro;
using MeltetiaEditor;
using UnityEditor;
using UnityEngine;

// 1. Unity calls the [RuntimeInitializeOnLoadMethod] methods before the first scene loads.
foreach (MethodInfo method in typeof(HitShape).Assembly.GetTypes()
    .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
    .Where(method => method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
    method.Invoke(null, null);

// 2. The scene: two characters, and a wall behind the second one.
GameObject shooter = Character("Shooter", new Vector3(0, 0, 0));
GameObject target = Character("Target", new Vector3(0, 0, 10));
GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
wall.name = "Wall";
wall.transform.position = new Vector3(0, 1, 20);
wall.transform.localScale = new Vector3(40, 4, 1);

// 3. Each container's inspector: "Find all HitShapes", then "Calculate Bounds".
foreach (GameObject character in new[] { shooter, target })
{
    HitShapeContainer container = character.GetComponent<HitShapeContainer>();
    Editor inspector = Editor.CreateEditor(container, typeof(HitShapeContainerEditor));
    foreach (string button in new[] { "Find all HitShapes", "Calculate Bounds" })
    {
        GUILayout.Click = button;
        inspector.OnInspectorGUI();
    }
    Console.WriteLine($"{character.name}: {container.HitShapes.Count} HitShapes, BoundsSize {container.BoundsSize}");
}
GUILayout.Click = null;

// 4. A server with lag compensation; player 1 controls the shooter.
Application.isPlaying = true;
MeltetiaEngine engine = new MeltetiaEngine(true, new MeltetiaConfig(), new Meltetia.Pro.LagCompensation());
NetworkSandbox sandbox = NetworkSandbox.StartSandbox(engine);
ServerConnection player1 = new ServerConnection(engine, 1);
sandbox.NetworkObject(shooter, player1);
sandbox.NetworkObject(target);

// 5. Ten ticks; the target steps one unit along X after each.
for (int i = 0; i < 10; i++)
{
    sandbox.FixedTick();
    target.transform.position += new Vector3(1, 0, 0);
}
Console.WriteLine($"Tick {engine.AuthoritativeTick}: target at {target.transform.position}");

// 6. Player 1 shot while seeing tick 5, half way to tick 6: the target stood at x = 3.5.
player1.SimulationData.CurrentInput = new SimulationInput { SrvTick = new Tick(5), Alpha = 0.5f };
Vector3 origin = new Vector3(0, 1, 1);
Vector3 direction = new Vector3(3.5f, 1, 10) - origin;
Shot("Rewound to player 1's view", player1);
Shot("Not rewound", null);

void Shot(string label, NetworkPlayer inputSource)
{
    if (sandbox.Raycast(origin, direction, out LagCompHit hit, inputSource))
        Console.WriteLine($"{label}: {hit.Type} hit on {hit.GameObject.name} at {hit.Point}, distance {hit.Distance:F2}");
    else
        Console.WriteLine($"{label}: no hit");
}

static GameObject Character(string name, Vector3 position)
{
    GameObject character = new GameObject(name);
    character.transform.position = position;
    character.AddComponent<HitShapeContainer>();

    GameObject body = new GameObject(name + " Body");
    body.transform.parent = character.transform;
    body.transform.localPosition = new Vector3(0, 1, 0);
    HitShape bodyShape = body.AddComponent<HitShape>();
    bodyShape.Size = new Vector3(1, 2, 1);

    GameObject head = new GameObject(name + " Head");
    head.transform.parent = character.transform;
    head.transform.localPosition = new Vector3(0, 2.3f, 0);
    HitShape headShape = head.AddComponent<HitShape>();
    headShape.Shape = Meltetia.Pro.HitShapeType.Sphere;
    headShape.Radius = 0.3f;
    return character;
}
