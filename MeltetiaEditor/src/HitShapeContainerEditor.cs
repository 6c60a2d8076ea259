/*
 * Adds two buttons above the default inspector of HitShapeContainer components, each acting on
 * every selected object. One fills the container's HitShapes list from HitShape components on the
 * object and its children. The other builds bounds around the shapes already in that list, so it
 * uses whatever list is stored at the time.
 */
using UnityEditor;
using Meltetia.Unity.Pro;
using System.Linq;
using Meltetia.Unity;
using UnityEngine;

namespace MeltetiaEditor
{

    [CustomEditor(typeof(HitShapeContainer), editorForChildClasses: true)]
    [CanEditMultipleObjects]
    public class HitShapeContainerEditor : UnityEditor.Editor
    {
        public override void OnInspectorGUI()
        {

            serializedObject.Update();

            if (GUILayout.Button("Find all HitShapes"))
            {
                foreach (HitShapeContainer hitShapeContainer in targets)
                {
                    hitShapeContainer.HitShapes = hitShapeContainer.GetComponentsInChildren<HitShape>().ToList();
                    // The list is set on the component directly rather than through
                    // serializedObject, so the object is marked dirty to have the change kept.
                    EditorUtility.SetDirty(hitShapeContainer);
                }
            }

            if (GUILayout.Button("Calculate Bounds"))
            {
                foreach (HitShapeContainer hitShapeContainer in targets)
                {
                    Bounds bounds = new Bounds(hitShapeContainer.transform.position, Vector3.zero);

                    foreach (HitShape hitShape in hitShapeContainer.HitShapes)
                    {
                        bounds.Encapsulate(hitShape.LagCompShape.GetBounds().ToUnityBounds());
                    }

                    // The bounds start as a point at the container position, so that point is
                    // always inside; e.g. an origin container plus a shape box reaching x=3 gives
                    // size.x 3, stored as 6.
                    hitShapeContainer.BoundsSize = bounds.size * 2F;

                    EditorUtility.SetDirty(hitShapeContainer);
                }
            }

            DrawDefaultInspector();

            serializedObject.ApplyModifiedProperties();

        }

        public float GetRadius(Bounds encapsulatingBounds)
        {
            // This is the largest of the three half-extents, so extents (1, 4, 2) give 4.
            return Mathf.Max(Mathf.Max(encapsulatingBounds.extents.x, encapsulatingBounds.extents.y), encapsulatingBounds.extents.z);
        }
    }
}
