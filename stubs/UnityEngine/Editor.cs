// Stand-in of the Unity editor (UnityEditor): inspectors over a target's public fields; nothing is
// drawn, and the fields drawn are recorded with whether they were drawn disabled.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomEditor : Attribute
    {
        public CustomEditor(Type inspectedType, bool editorForChildClasses = false) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CanEditMultipleObjects : Attribute
    {
    }

    public class Editor : UnityEngine.Object
    {
        public UnityEngine.Object target { get; private set; }
        /// <summary>The inspected objects; an inspector made here has the one target.</summary>
        public UnityEngine.Object[] targets => new[] { target };
        public SerializedObject serializedObject { get; private set; }

        public virtual void OnInspectorGUI() => DrawDefaultInspector();

        public bool DrawDefaultInspector()
        {
            // Unity's default inspector draws every serialised field, including private ones
            // marked for serialisation and inherited ones, and returns true when one changed; this
            // stub takes only public fields declared on the target's own class and always returns
            // false.
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                EditorGUILayout.PropertyField(serializedObject.FindProperty(field.Name));
            return false;
        }

        /// <summary>Makes the inspector and calls its OnEnable, as Unity does.</summary>
        public static Editor CreateEditor(UnityEngine.Object targetObject, Type editorType)
        {
            Editor editor = (Editor)Activator.CreateInstance(editorType);
            editor.target = targetObject;
            editor.serializedObject = new SerializedObject(targetObject);
            editorType.GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(editor, null);
            return editor;
        }
    }

    public class SerializedObject
    {
        public UnityEngine.Object targetObject { get; }

        public SerializedObject(UnityEngine.Object obj) { targetObject = obj; }

        public void Update() { }

        public SerializedProperty FindProperty(string propertyPath)
        {
            FieldInfo field = targetObject.GetType().GetField(propertyPath);
            return field == null ? null : new SerializedProperty(targetObject, field);
        }

        public bool ApplyModifiedProperties() => false;
    }

    public class SerializedProperty
    {
        readonly object _target;
        readonly FieldInfo _field;

        internal SerializedProperty(object target, FieldInfo field)
        {
            _target = target;
            _field = field;
        }

        public string name => _field.Name;
        public int enumValueIndex => Convert.ToInt32(_field.GetValue(_target));
    }

    public static class EditorGUI
    {
        internal static readonly Stack<bool> DisabledGroups = new Stack<bool>();

        public static void BeginDisabledGroup(bool disabled) => DisabledGroups.Push(disabled);

        public static void EndDisabledGroup() => DisabledGroups.Pop();
    }

    public static class EditorGUILayout
    {
        /// <summary>Each field drawn, and whether it was drawn disabled.</summary>
        public static readonly List<(string Name, bool Disabled)> Drawn = new List<(string, bool)>();

        public static bool PropertyField(SerializedProperty property)
        {
            Drawn.Add((property.name, EditorGUI.DisabledGroups.Contains(true)));
            return false;
        }
    }

    public static class EditorUtility
    {
        /// <summary>
        /// This stub does nothing, whereas Unity marks the object as changed so that it gets saved.
        /// </summary>
        public static void SetDirty(UnityEngine.Object target) { }
    }
}
