using System.Linq;
using Meltetia.Pro;
using Meltetia.Unity.Pro;
using MeltetiaEditor;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace Meltetia.Tests
{
    public class InspectorTests : Host
    {
        static void Click(HitShapeContainer container, string button)
        {
            // Click names the button to press for this one OnInspectorGUI pass. It is cleared
            // afterwards so later draws press nothing.
            GUILayout.Click = button;
            Editor.CreateEditor(container, typeof(HitShapeContainerEditor)).OnInspectorGUI();
            GUILayout.Click = null;
        }

        [Fact]
        public void FindAllHitShapesListsTheObjectsAndTheChildrensShapes()
        {
            HitShapeContainer container = Container(Vector3.zero);
            HitShape own = container.gameObject.AddComponent<HitShape>();
            GameObject child = new GameObject("Child");
            child.transform.parent = container.transform;
            GameObject grandChild = new GameObject("GrandChild");
            grandChild.transform.parent = child.transform;
            // The expected order is depth first: the container's own shape, then the child's, then
            // the grandchild's.
            HitShape[] shapes = { own, child.AddComponent<HitShape>(), grandChild.AddComponent<HitShape>() };

            Click(container, "Find all HitShapes");

            Assert.Equal(shapes, container.HitShapes);
        }

        [Fact]
        public void CalculateBoundsDoublesTheSizeCoveringThePositionAndTheListedShapes()
        {
            HitShapeContainer container = Container(new Vector3(1, 0, 0));
            AddShape(container, HitShapeType.Box, new Vector3(3, 0, 0), new Vector3(2, 2, 2));
            // This child shape is not in HitShapes, and the expected bounds leave it out.
            new GameObject("Unlisted").AddComponent<HitShape>().transform.parent = container.transform;

            Click(container, "Calculate Bounds");

            // From the container's x = 1 to the box's far side at x = 5, and the box's 2 in y and z.
            Assert.Equal(new Vector3(8, 4, 4), container.BoundsSize);
        }

        [Fact]
        public void HitShapeInspectorDrawsTheShapesFieldsAndLocksThemWhilePlayingOnAClient()
        {
            HitShapeContainer container = Character(Vector3.zero);
            HitShape box = container.HitShapes[0], sphere = container.HitShapes[1];
            string[] Draw(HitShape shape)
            {
                EditorGUILayout.Drawn.Clear();
                Editor.CreateEditor(shape, typeof(HitShapeEditor)).OnInspectorGUI();
                return EditorGUILayout.Drawn.Select(field => field.Name + (field.Disabled ? " disabled" : "")).ToArray();
            }

            Assert.Equal(new[] { "Shape", "Size", "Center" }, Draw(box));
            Assert.Equal(new[] { "Shape", "Radius", "Center" }, Draw(sphere));

            // While playing, a server still draws the fields as editable, but a client disables
            // every field. A sphere shows Radius where a box shows Size.
            Application.isPlaying = true;
            Server().NetworkObject(container.gameObject);
            Assert.Equal(new[] { "Shape", "Size", "Center" }, Draw(box));

            Server(isServer: false).NetworkObject(container.gameObject);
            Assert.Equal(new[] { "Shape disabled", "Radius disabled", "Center disabled" }, Draw(sphere));
        }
    }
}
