/*
 * Draws the inspector for HitShape components: Shape, then Size for Box shapes or Radius for any
 * other shape, then Center. While playing, these fields are greyed out when the shape's sandbox is
 * a client.
 */
using UnityEditor;
using UnityEngine;
using Meltetia.Unity.Pro;
using Meltetia.Unity;
using Meltetia;

namespace MeltetiaEditor
{
    [CustomEditor(typeof(HitShape), editorForChildClasses: true)]
    [CanEditMultipleObjects]
    public class HitShapeEditor : UnityEditor.Editor
    {
        SerializedProperty ShapeProperty;
        SerializedProperty SizeProperty;
        SerializedProperty RadiusProperty;
        SerializedProperty CenterProperty;
        HitShape HitShape;
        private void OnEnable()
        {
            // Find the 'size' property by its name
            SizeProperty = serializedObject.FindProperty("Size");
            RadiusProperty = serializedObject.FindProperty("Radius");
            ShapeProperty = serializedObject.FindProperty("Shape");
            CenterProperty = serializedObject.FindProperty("Center");

            // Only the first selected object is kept here, so with several selected the client
            // check looks at that one alone.
            HitShape = (HitShape)target;
        }
        public override void OnInspectorGUI()
        {
            serializedObject.Update();

            Color c = GUI.color;
            GUI.color = Color.yellow;
            GUI.color = c;

            bool disable = false;
            // A shape with no sandbox yet stays editable.
            if (HitShape.LagCompShape.Sandbox != null && HitShape.LagCompShape.Sandbox.IsClient)
            {
                disable = true;
            }

            // Outside play mode the fields stay editable even for a client sandbox.
            EditorGUI.BeginDisabledGroup(Application.isPlaying & disable);
            EditorGUILayout.PropertyField(ShapeProperty);
            if (ShapeProperty.enumValueIndex == (int)Meltetia.Pro.HitShapeType.Box)
            {
                EditorGUILayout.PropertyField(SizeProperty);
            }
            else
            {
                EditorGUILayout.PropertyField(RadiusProperty);
            }
            EditorGUILayout.PropertyField(CenterProperty);
            EditorGUI.EndDisabledGroup();

            // Writes edits from the property fields back to all selected objects.
            serializedObject.ApplyModifiedProperties();
        }
    }

}
