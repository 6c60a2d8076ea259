/*
 * Keeps a bounding volume hierarchy of LagCompContainer objects for one snapshot, stored as
 * BVHNode structs in a growable array with a queue of free slot indices. Node 0 is the root, and
 * children are linked by index, with -1 meaning none. Add descends by the smallest growth in
 * surface area and splits an occupied leaf; Remove frees a leaf and collapses branches left empty.
 * Allocate grows this snapshot and every snapshot in Root.Snaps together, so CloneAndRefit can
 * copy one snapshot and stretch its leaf boxes by the previous one. Init must run first: ray and
 * sphere queries and Add all start from node 0.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meltetia.Pro
{
    internal class BVHSnap
    {
        /// <summary>
        /// Owner whose Snaps array is grown alongside this snapshot whenever Allocate runs out of
        /// free slots.
        /// </summary>
        public LagCompensation Root;
        /// <summary>
        /// Each node holds its own reference to this array, so any replacement must also update
        /// each node's Nodes field, as GrowNodesArray does.
        /// </summary>
        public BVHNode[] Nodes;
        /// <summary>
        /// Indices of blank slots, handed out first in, first out; when arrays grow, only the
        /// allocating snapshot receives the new indices.
        /// </summary>
        public Queue<int> Free;
        /// <summary>
        /// Starting length only: Nodes.Length doubles past it on growth, and Capacity is not
        /// updated.
        /// </summary>
        public readonly int Capacity;

        /// <summary>
        /// Only sizes the array and the queue; the slots stay default until Init fills them.
        /// </summary>
        public BVHSnap(LagCompensation root, int initialCapacity)
        {
            Root = root;

            Capacity = initialCapacity;
            Nodes = new BVHNode[Capacity];
            Free = new Queue<int>(Capacity);
        }

        /// <summary>
        /// Fills every slot with a blank node and queues all the indices in order. With a Capacity
        /// of at least three, the three Allocate calls then return 0, 1 and 2, so the root lands on
        /// index 0, where queries and Add begin.
        /// </summary>
        public void Init()
        {
            for (int i = 0; i < Capacity; i++)
            {
                Nodes[i] = new BVHNode(this, Nodes, -1, -1, null, 0);
                Free.Enqueue(i);
            }

            int parent = Allocate();
            int left = Allocate();
            int right = Allocate();

            Nodes[parent] = new BVHNode(this, Nodes, parent, -1, null, 0);
            Nodes[parent].Left = left;
            Nodes[parent].Right = right;

            Nodes[left] = new BVHNode(this, Nodes, left, 0, null, 0);
            Nodes[right] = new BVHNode(this, Nodes, right, 0, null, 0);

            // Marking the children Freed makes them empty slots that Add fills directly with
            // SetLeafObject; the root itself stays a branch, so Add never stops on node 0.
            Nodes[left].Freed = true;
            Nodes[right].Freed = true;
        }

        /// <summary>
        /// Grows the Nodes array.
        /// </summary>
        public void GrowNodesArray(bool growQueue)
        {
            // Doubling a zero-length array yields zero, so growth needs at least one slot to start
            // from.
            int size = Nodes.Length * 2;
            BVHNode[] grown = new BVHNode[size];

            for (int i = 0; i < Nodes.Length; i++)
            {
                grown[i] = Nodes[i];
                // BVHNode is a struct, so this writes the copied element in the new array and
                // repoints its _Left and _Right lookups at that array.
                grown[i].Nodes = grown;
            }

            for (int i = Nodes.Length; i < size; i++)
            {
                grown[i] = new BVHNode(this, grown, -1, -1, null, 0);
                // Only the allocating snapshot queues the new indices; the others just lengthen
                // their arrays so the index ranges stay equal across snapshots.
                if (growQueue)
                    Free.Enqueue(i);
            }

            Nodes = grown;
        }

        /// <summary>
        /// Clones the nodes of current and refits the tree.
        /// </summary>
        public void CloneAndRefit(BVHSnap previous, BVHSnap current, List<LagCompContainer> objs)
        {
            // Copies the whole live array; Allocate grows every snapshot alike, so the lengths match.
            Array.Copy(current.Nodes, Nodes, current.Nodes.Length);

            // For each container still at the same leaf slot as in the previous snapshot, Volume
            // widens to also cover the previous non-stretched box, so it spans the motion between
            // the two snapshots while NonStretchedVolume stays the exact current box. Example: a
            // box at x 0..1 now and at x 2..3 before gets a Volume from 0 to 3.
            for (int i = 0; i < objs.Count; i++)
            {
                int node = objs[i].Node;
                ref BVHNode previousNode = ref previous.Nodes[node];
                // Reference comparison: if the slot now holds another collider, the old box
                // belongs to a different object and is not merged.
                if (Nodes[node].Collider == previousNode.Collider)
                {
                    Nodes[node].Volume.Encapsulate(previousNode.NonStretchedVolume);
                }
            }

            // Bottom-up pass without rotations, so branch volumes grow to hold the stretched
            // leaves while the tree shape stays identical to current.
            Refit(false);
        }

        /// <summary>
        /// Fills hits with the active colliders whose leaf Volume the ray enters within rayLen.
        /// These are box-level candidates in tree order, left before right, not sorted by distance.
        /// </summary>
        public void RayIntersect(MeltetiaRay ray, float rayLen, List<LagCompContainer> hits)
        {
            hits.Clear();
            _RayIntersect(Nodes, ray, rayLen, 0, hits);
        }

        /// <summary>
        /// Same walk as the ray query but with a sphere test; the list is cleared first, so it
        /// holds only this query's results.
        /// </summary>
        public void SphereIntersect(Vector3 center, float radius, List<LagCompContainer> hits)
        {
            hits.Clear();
            _SphereIntersect(Nodes, center, radius, 0, hits);
        }

        private static void _SphereIntersect(BVHNode[] nodes, Vector3 center, float radius, int parent, List<LagCompContainer> hits)
        {
            BVHNode node = nodes[parent];
            MeltetiaBounds b = node.Volume;
            // A missed box prunes its whole subtree, since every branch Volume encloses its
            // children's.
            if (LagCompensationHelper.IntersectSphereAABox(center, radius, b.Min, b.Max))
            {
                if (node.IsLeaf)
                {
                    // Inactive colliders stay in the tree but are filtered out here.
                    if (node.Collider.IsActive)
                        hits.Add(node.Collider);
                    return;
                }

                // Freed slots have no collider and no children, so they fall through both child
                // checks and add nothing.
                if (node.Left != -1) _SphereIntersect(nodes, center, radius, node.Left, hits);
                if (node.Right != -1) _SphereIntersect(nodes, center, radius, node.Right, hits);
            }
        }

        private static void _RayIntersect(BVHNode[] nodes, MeltetiaRay ray, float rayLen, int parent, List<LagCompContainer> hits)
        {
            BVHNode node = nodes[parent];
            MeltetiaBounds b = node.Volume;
            if (LagCompensationHelper.IntersectRayAABox(ray.Origin, ray.Direction, b.Min, b.Max, out float nearDistance))
            {
                // nearDistance is the entry distance along Direction, and a box entered beyond
                // rayLen is cut off with its subtree; example: with rayLen 10, a box entered at 12
                // stops the descent there.
                if (nearDistance > rayLen)
                {
                    return;
                }

                if (node.IsLeaf)
                {
                    if (node.Collider.IsActive)
                        hits.Add(node.Collider);
                    return;
                }

                if (node.Left != -1) _RayIntersect(nodes, ray, rayLen, node.Left, hits);
                if (node.Right != -1) _RayIntersect(nodes, ray, rayLen, node.Right, hits);
            }
        }

        /// <summary>
        /// When the queue is empty, this snapshot doubles with its new indices queued, and every
        /// snapshot in Root.Snaps doubles without queuing. Growth replaces Nodes, so callers must
        /// not hold a ref into Nodes across this call.
        /// </summary>
        public int Allocate()
        {
            if (Free.Count == 0)
            {
                GrowNodesArray(true);

                for (int i = 0; i < Root.Snaps.Length; i++)
                {
                    Root.Snaps[i].GrowNodesArray(false);
                }
            }

            return Free.Dequeue();
        }

        /// <summary>
        /// Unlinks id from its parent on the side named by isRight, which must match the real side.
        /// The parent link is read before the slot is blanked (index and parent -1) and queued for
        /// reuse.
        /// </summary>
        public void Deallocate(int id, bool isRight)
        {
            if (isRight)
                Nodes[Nodes[id].Parent].Right = -1;
            else
                Nodes[Nodes[id].Parent].Left = -1;

            Nodes[id] = new BVHNode(this, Nodes, -1, -1, null, 0);

            Free.Enqueue(id);
        }


        /// <summary>
        /// Post-order: both subtrees are rotated before this node, so each Swap sees children
        /// already rearranged; a node with fewer than two children skips the recursion, and Swap
        /// returns at once for it.
        /// </summary>
        public void _Swap(int parent)
        {
            BVHNode[] nodes = Nodes;

            if (nodes[parent].Left != -1 && nodes[parent].Right != -1)
            {
                _Swap(nodes[parent].Left);
                _Swap(nodes[parent].Right);
            }

            nodes[parent].Swap();
        }

        /// <summary>
        /// Rebuilds every branch box from node 0; with rotate set, each node may also be rotated
        /// just before its own box is rebuilt.
        /// </summary>
        public void Refit(bool rotate)
        {
            _Refit(Nodes[0], Nodes, rotate);
        }

        private void _Refit(BVHNode node, BVHNode[] nodes, bool rotate)
        {
            // Children are handled before the parent, so RefitNode unions boxes that are already
            // up to date.
            if (node.Left != -1) _Refit(node._Left, nodes, rotate);
            if (node.Right != -1) _Refit(node._Right, nodes, rotate);

            // Called on the array element rather than on the copy in node, so the rotation sticks.
            if (rotate)
                nodes[node.Index].Swap();

            RefitNode(node.Index);
        }

        /// <summary>
        /// Walks parent links from id to the root, whose parent is -1, rebuilding each branch box
        /// on the way; RefitNode skips any leaves and freed slots it meets.
        /// </summary>
        public void RefitUp(int id)
        {
            int index = id;
            while (index != -1)
            {
                RefitNode(index);
                index = Nodes[index].Parent;
            }
        }

        /// <summary>
        /// A branch's Volume and NonStretchedVolume become the unions of its two children's boxes,
        /// so both children must exist. Example: children spanning x 0..1 and 3..4 give a parent
        /// spanning 0..4.
        /// </summary>
        public void RefitNode(int id)
        {
            ref BVHNode node = ref Nodes[id];
            if (node.IsLeafOrFree)
                return;

            MeltetiaBounds v = Nodes[node.Left].Volume;
            v.Encapsulate(Nodes[node.Right].Volume);
            Nodes[id].Volume = v;

            MeltetiaBounds nonStretched = Nodes[node.Left].NonStretchedVolume;
            nonStretched.Encapsulate(Nodes[node.Right].NonStretchedVolume);
            Nodes[id].NonStretchedVolume = nonStretched;
        }

        /// <summary>
        /// A collider whose Node is -1 is not in this tree and is ignored. Otherwise its leaf
        /// becomes a Freed slot holding a unit box at the old center, the ancestors are refit, and
        /// RemoveUp collapses branches left empty or with one live child.
        /// </summary>
        public void Remove(LagCompContainer collider)
        {
            int node = collider.Node;

            if (node != -1)
            {
                Nodes[node].RemoveLeafObjectAndRecycle();
                RefitUp(node);
                RemoveUp(node);
            }
        }

        /// <summary>
        /// The root's direct children are never collapsed, so node 0 keeps two slots that Add can
        /// refill.
        /// </summary>
        private void RemoveUp(int node)
        {
            if (node == -1 || Nodes[node].Parent == 0 || Nodes[node].Parent == -1)
                return;

            BVHNode parentRef = Nodes[Nodes[node].Parent];
            BVHNode left = Nodes[parentRef.Left];
            BVHNode right = Nodes[parentRef.Right];

            // Both children empty: the parent becomes a Freed slot itself, both children go back
            // to the free queue, and the check repeats one level up with the parent as the freed
            // node.
            if (left.Freed && right.Freed)
            {
                if (Nodes[node].Parent != 0)
                    Nodes[parentRef.Index].Freed = true;

                Deallocate(left.Index, false);
                Deallocate(right.Index, true);

                if (parentRef.Index != 0 && parentRef.Index != -1)
                    RemoveUp(parentRef.Index);
            }
            else if (right.Freed || left.Freed)
            {
                // Exactly one child is empty, so the live sibling takes the parent's place.
                // Example: grandparent G has P on its right, and P holds freed L and live S; L and
                // P are freed, and S becomes G's right child with G as its parent.
                if (parentRef.Parent == -1 || parentRef.Index == 0)
                    return;

                int grandParent = parentRef.Parent;
                int sibling = -1;
                // The side is read before Deallocate clears the grandparent's link, and AssignLeaf
                // reuses it to put the sibling in the same place.
                bool isRight = Nodes[parentRef.Parent].Right == parentRef.Index;

                if (right.Freed)
                {
                    sibling = left.Index;
                    Deallocate(right.Index, true);
                }
                else if (left.Freed)
                {
                    sibling = right.Index;
                    Deallocate(left.Index, false);
                }

                Deallocate(parentRef.Index, isRight);

                Nodes[sibling].Parent = grandParent;
                AssignLeaf(grandParent, isRight, sibling);

                if (Nodes[node].Parent != 0 && Nodes[node].Parent != -1)
                    RemoveUp(Nodes[node].Parent);
            }
        }

        /// <summary>
        /// Descends from node 0, at each branch choosing the child whose Volume would have the
        /// smaller surface area after taking in the new bounds; ties go right. It stops at the
        /// first leaf or Freed slot: a Freed slot is filled directly, while an occupied leaf is
        /// split so that both leaves share a new branch.
        /// </summary>
        public void Add(LagCompContainer collider)
        {
            int parent = 0;
            MeltetiaBounds volume = collider.GetBounds();

            bool right = false;

            while (!Nodes[parent].IsLeafOrFree)
            {
                BVHNode parentRef = Nodes[parent];

                // Example: a left child that is a unit cube at x 0..1, with new bounds at x 1..2,
                // gives a 2x1x1 union of area 10; a far-off right child gives a larger union, so
                // the left path is taken.
                float leftSA = BVHNode.SA(Nodes[parentRef.Left], volume);
                float rightSA = BVHNode.SA(Nodes[parentRef.Right], volume);

                if (leftSA < rightSA)
                {
                    right = false;
                    parent = parentRef.Left;
                }
                else
                {
                    right = true;
                    parent = parentRef.Right;
                }
            }

            // Ending on node 0 means the root itself counted as a leaf or Freed slot, which Add
            // refuses to fill.
            if (parent == 0)
            {
                throw new Exception("ZERO NODE INSERT");
            }

            if (Nodes[parent].Freed)
            {
                Nodes[parent].SetLeafObject(collider);
                return;
            }

            SplitNodeToTwoLeafs(parent, right, collider, 0);
        }

        /// <summary>
        /// Splits a node into two LeafObject objects.
        /// The first LeafObject object is splitNode.
        /// </summary>
        public void SplitNodeToTwoLeafs(int splitNode, bool splitNodeIsRight, LagCompContainer newSplitCollider,
            int depth)
        {
            // Allocate comes first because it may replace Nodes; the new leaf's constructor also
            // points the collider's Node at it.
            int newLeaf = Allocate();

            Nodes[newLeaf] = new BVHNode(this, Nodes, newLeaf, -1, newSplitCollider, depth);

            int newBranch = SplitNode(splitNode, splitNodeIsRight, newLeaf, depth);

            // SetLeafObject reloads the bounds and clears Freed on the new leaf after SplitNode
            // has linked it.
            Nodes[newLeaf].SetLeafObject(newSplitCollider);

            // Refitting from the new branch carries the added bounds up to the root.
            RefitUp(newBranch);
        }

        /// <summary>
        /// Writes value into parent's right or left link; the child's own Parent must be set
        /// separately.
        /// </summary>
        public void AssignLeaf(int parent, bool right, int value)
        {
            if (right)
                Nodes[parent].Right = value;
            else Nodes[parent].Left = value;
        }

        /// <summary>
        /// Inserts a new branch where splitNode sat under its parent, on the side given by
        /// originalDir; splitNode keeps that side under the branch and newSplit takes the other.
        /// Example: splitting a left child puts the branch on its parent's left, with splitNode on
        /// the left and newSplit on the right. Returns the branch index.
        /// </summary>
        public int SplitNode(int splitNode, bool originalDir, int newSplit, int depth)
        {
            int oldParent = Nodes[splitNode].Parent;

            int newParent = Allocate();

            Nodes[newParent] = new BVHNode(this, Nodes, newParent, oldParent, null, depth);

            AssignLeaf(oldParent, originalDir, newParent);

            Nodes[splitNode].Parent = newParent;
            AssignLeaf(newParent, originalDir, splitNode);

            Nodes[newSplit].Parent = newParent;
            AssignLeaf(newParent, !originalDir, newSplit);

            RefitNode(newParent);

            return newParent;
        }
    }

    /// <summary>
    /// One tree slot, held by value in BVHSnap.Nodes, so its methods must be called on the array
    /// element, because changes made to a copy are lost. A slot is a branch (children and no
    /// collider), a leaf (Collider set) or Freed (an empty, reusable slot).
    /// </summary>
    internal struct BVHNode
    {
        public BVHSnap BVH;
        /// <summary>
        /// Array read by _Left, _Right and ApplySwap; GrowNodesArray repoints it on growth.
        /// </summary>
        public BVHNode[] Nodes;
        public int Depth;
        public MeltetiaBounds Volume;
        /// <summary>
        /// Exact bounds, without the stretch that CloneAndRefit adds to Volume.
        /// </summary>
        public MeltetiaBounds NonStretchedVolume;

        public LagCompContainer Collider;

        public bool Freed;

        public int Index;
        public int Parent;
        public int Left;
        public int Right;

        /// <summary>
        /// These return copies, so writes through them do not reach the array.
        /// </summary>
        public BVHNode _Left => Nodes[Left];
        public BVHNode _Right => Nodes[Right];

        public bool IsLeaf => Collider != null;
        public bool IsLeafOrFree => Freed || Collider != null;

        /// <summary>
        /// With a non-null leaf, the collider's Node is pointed at index and both volumes come from
        /// its bounds; otherwise the volumes are default. Freed always starts false, so empty slots
        /// must be flagged by the caller.
        /// </summary>
        public BVHNode(BVHSnap bvh, BVHNode[] nodes, int index, int parent, LagCompContainer leaf, int depth)
        {
            BVH = bvh;
            Index = index;
            Nodes = nodes;
            Parent = parent;
            Left = -1;
            Right = -1;
            Volume = new MeltetiaBounds();
            Collider = null;

            Depth = depth;
            NonStretchedVolume = new MeltetiaBounds();

            if (leaf != null)
            {
                Collider = leaf;
                Collider.Node = Index;
                Volume = Collider.GetBounds();
                NonStretchedVolume = Volume;
            }

            Freed = false;
        }

        /// <summary>
        /// Collider must be non-null. Clearing the collider's Node makes Remove treat it as absent,
        /// and the slot keeps a box of Vector3.One at the old center.
        /// </summary>
        public void RemoveLeafObjectAndRecycle()
        {
            Collider.Node = -1;
            Collider = null;
            Volume = new MeltetiaBounds(Volume.Center, Vector3.One);
            NonStretchedVolume = new MeltetiaBounds(Volume.Center, Vector3.One);
            Freed = true;
        }

        /// <summary>
        /// Fills a slot in place, reading bounds from the collider and clearing Freed.
        /// </summary>
        public void SetLeafObject(LagCompContainer collider)
        {
            Collider = collider;
            Collider.Node = Index;
            Volume = Collider.GetBounds();
            NonStretchedVolume = Volume;
            Freed = false;
        }

        /// <summary>
        /// A rotation needs at least one child with children of its own, and none is tried next to
        /// a Freed slot. ApplySwap is called through Nodes[Index] so that the rewiring lands in the
        /// array.
        /// </summary>
        public void Swap()
        {
            if (Left == -1 || Right == -1)
                return;

            if (_Left.IsLeafOrFree && _Right.IsLeafOrFree)
                return;

            if (_Left.Freed || _Right.Freed)
                return;

            SWAP s = ComputeBestSwap();

            if (s != SWAP.NONE)
                Nodes[Index].ApplySwap(s);
        }

        /// <summary>
        /// Each case exchanges a child or grandchild of this node with a grandchild on the other
        /// side, fixes both Parent links, and refits each child that gained a new subtree. This
        /// node's own box is not refit: the leaves below it are unchanged, so their union stays the
        /// same.
        /// </summary>
        private void ApplySwap(SWAP swap)
        {
            /************ https://box2d.org/files/ErinCatto_DynamicBVH_GDC2019.pdf **************\
            *                                                                                    *
            *  A          A                        A               A                           *
            *  |          |                        |               |                           *
            *  B  C  <=>  C  B      where C is a leaf or a branch  B D  <=>  D C  B            *
            *     |              or                and more                  |    |              *
            *     D                                                         B    C              *
            *                                                                                    *
            \************************************************************************************/
            switch (swap)
            {
                case SWAP.R_LL:
                {
                    int right = Right;
                    Nodes[Index].Right = Nodes[Left].Left;
                    Nodes[Right].Parent = Index;
                    Nodes[Left].Left = right;
                    Nodes[right].Parent = Left;
                    BVH.RefitNode(Left);

                    break;
                }

                case SWAP.R_LR:
                {
                    int right = Right;
                    Nodes[Index].Right = Nodes[Left].Right;
                    Nodes[Right].Parent = Index;
                    Nodes[Left].Right = right;
                    Nodes[right].Parent = Left;
                    BVH.RefitNode(Left);
                    break;
                }

                case SWAP.L_RL:
                {
                    int left = Left;
                    Nodes[Index].Left = Nodes[Right].Left;
                    Nodes[Left].Parent = Index;
                    Nodes[Right].Left = left;
                    Nodes[left].Parent = Right;
                    BVH.RefitNode(Right);
                    break;
                }

                case SWAP.L_RR:
                {
                    int left = Left;
                    Nodes[Index].Left = Nodes[Right].Right;
                    Nodes[Left].Parent = Index;
                    Nodes[Right].Right = left;
                    Nodes[left].Parent = Right;
                    BVH.RefitNode(Right);
                    break;
                }

                case SWAP.LL_RR:
                {
                    // Swaps the left child's left grandchild with the right child's right
                    // grandchild; both children change, so both are refit.
                    int lLeft = Nodes[Left].Left;

                    Nodes[Left].Left = Nodes[Right].Right;
                    Nodes[Right].Right = lLeft;

                    Nodes[Left].Nodes[Nodes[Left].Left].Parent = Left;
                    Nodes[lLeft].Parent = Right;

                    BVH.RefitNode(Left);
                    BVH.RefitNode(Right);

                    break;
                }

                case SWAP.LL_RL:
                {
                    int lLeft = Nodes[Left].Left;

                    Nodes[Left].Left = Nodes[Right].Left;
                    Nodes[Right].Left = lLeft;

                    Nodes[Left].Nodes[Nodes[Left].Left].Parent = Left;
                    Nodes[lLeft].Parent = Right;

                    BVH.RefitNode(Left);
                    BVH.RefitNode(Right);

                    break;
                }
            }
        }

        /// <summary>
        /// Scores each rotation by the summed surface area of this node's two children after it,
        /// against the current pair, and keeps the strictly smallest, so ties keep the earlier
        /// choice or NONE. A rotation that needs grandchildren on one side is skipped when that
        /// child is a leaf.
        /// </summary>
        private SWAP ComputeBestSwap()
        {
            float best_area = SA(_Left) + SA(_Right);
            SWAP bestSwap = SWAP.NONE;

            for (int i = 1; i < 7; i++)
            {
                SWAP swap = (SWAP)i;

                switch (swap)
                {
                    case SWAP.R_LL:
                    {
                        if (_Left.IsLeaf)
                            continue;

                        // R_LL: the left child's left grandchild moves up with its own box, and
                        // the left child would then hold the old right child plus the left-right
                        // grandchild.
                        float newArea = SA(_Left._Left) + SA(_Right, _Left._Right);

                        if (newArea < best_area)
                        {
                            best_area = newArea;
                            bestSwap = swap;
                        }

                        break;
                    }

                    case SWAP.R_LR:
                    {
                        if (_Left.IsLeaf)
                            continue;

                        float newArea = SA(_Left._Right) + SA(_Right, _Left._Left);

                        if (newArea < best_area)
                        {
                            best_area = newArea;
                            bestSwap = swap;
                        }

                        break;
                    }

                    case SWAP.L_RL:
                    {
                        if (_Right.IsLeaf)
                            continue;

                        float newArea = SA(_Right._Left) + SA(_Left, _Right._Right);

                        if (newArea < best_area)
                        {
                            best_area = newArea;
                            bestSwap = swap;
                        }

                        break;
                    }

                    case SWAP.L_RR:
                    {
                        if (_Right.IsLeaf)
                            continue;

                        float newArea = SA(_Right._Right) + SA(_Left, _Right._Left);

                        if (newArea < best_area)
                        {
                            best_area = newArea;
                            bestSwap = swap;
                        }

                        break;
                    }

                    case SWAP.LL_RR:
                    {
                        if (_Left.IsLeaf)
                            continue;
                        if (_Right.IsLeaf)
                            continue;

                        // LL_RR: the left child would hold the left-right and right-right
                        // grandchildren, and the right child the right-left and left-left ones.
                        float newArea = SA(_Right._Right, _Left._Right) + SA(_Right._Left, _Left._Left);

                        if (newArea < best_area)
                        {
                            best_area = newArea;
                            bestSwap = swap;
                        }

                        break;
                    }

                    case SWAP.LL_RL:
                    {
                        if (_Left.IsLeaf)
                            continue;
                        if (_Right.IsLeaf)
                            continue;

                        float newArea = SA(_Right._Left, _Left._Right) + SA(_Left._Left, _Right._Right);

                        if (newArea < best_area)
                        {
                            best_area = newArea;
                            bestSwap = swap;
                        }

                        break;
                    }
                }
            }

            return bestSwap;
        }

        /// <summary>
        /// Surface area of the box, 2(xy + xz + yz); example: a 2x1x1 box gives 2(2 + 2 + 1) = 10.
        /// </summary>
        public static float SA(MeltetiaBounds bounds)
        {
            return 2.0f * (bounds.Size.X * bounds.Size.Y +
                           bounds.Size.X * bounds.Size.Z +
                           bounds.Size.Y * bounds.Size.Z);
        }

        public static float SA(BVHNode node)
        {
            return SA(node.Volume);
        }

        /// <summary>
        /// Area of the box that would enclose both nodes' Volumes, without changing either node.
        /// </summary>
        public static float SA(BVHNode a, BVHNode b)
        {
            MeltetiaBounds x = a.Volume;
            x.Encapsulate(b.Volume);
            return SA(x);
        }

        public static float SA(BVHNode a, MeltetiaBounds newChild)
        {
            MeltetiaBounds x = a.Volume;
            x.Encapsulate(newChild);
            return SA(x);
        }
    }

    /// <summary>
    /// The tree rotations that BVHNode.Swap can apply; ComputeBestSwap tries the values 1 to 6 in
    /// this order.
    /// </summary>
    internal enum SWAP
    {
        NONE,
        R_LL,
        R_LR,
        L_RL,
        L_RR,
        LL_RR,
        LL_RL
    }
}
