using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.utilities
{
    public static class TransformExtensions
    {
        /// <summary>
        /// Moves all children to newParent (null: the scene root) and returns them.
        /// </summary>
        public static List<Transform> ReparentChildren(this Transform parent, Transform newParent, bool worldPositionStays)
        {
            var children = new List<Transform>();
            foreach (Transform child in parent)
            {
                children.Add(child);
            }

            foreach (var child in children)
            {
                child.SetParent(newParent, worldPositionStays);
            }

            return children;
        }

        /// <summary>
        /// Makes the given transforms children of parent, and returns them.
        /// </summary>
        public static List<Transform> ReparentChildren(this Transform parent, List<Transform> children, bool worldPositionStays)
        {
            foreach (var child in children)
            {
                child.SetParent(parent, worldPositionStays);
            }

            return children;
        }
    }

    public static class GameObjectExtension
    {
        /// <summary>
        /// Visits the root and everything under it, depth first, with each node's id (its child
        /// indices from the root, e.g. "0/2/1"), its parent's id and transform, and its renderer
        /// (null when it has none). The ids stay the same for every load of the same model.
        /// </summary>
        public static void RunThroughRendererHierarchy(Transform root, Action<string, string, Transform, Transform, Renderer> onNode)
        {
            Visit(root, "0", null, null, onNode);
        }

        private static void Visit(Transform node, string id, string parentId, Transform parent, Action<string, string, Transform, Transform, Renderer> onNode)
        {
            onNode(id, parentId, parent, node, node.GetComponent<Renderer>());
            for (int i = 0; i < node.childCount; i++)
            {
                Visit(node.GetChild(i), id + "/" + i, id, node, onNode);
            }
        }
    }
}
