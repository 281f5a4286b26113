/*
 * Generic tree in which every node keeps a flat index of itself and the descendants registered
 * under it. FindTreeNode can therefore search a whole subtree as a single list. Adding a child
 * registers it in its new parent's index and then in each ancestor's index up to the root.
 * ObjectTree wraps a root node and can rebuild that node and its descendants as a fresh, detached
 * tree. Enumeration yields nodes depth-first in pre-order.
 */
namespace syntax.ObjectFx
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class ObjectTree<T> : IObjectTree<T>
    {
        public IObjectTreeNode<T> Root { get; set; }

        /// <summary>
        /// cloneChildren has effect only when cloneNode is true; otherwise the given node becomes
        /// Root unchanged, including its existing Parent.
        /// </summary>
        public ObjectTree(IObjectTreeNode<T> node, bool cloneNode = false, bool cloneChildren = false)
        {
            if (cloneNode)
            {
                // The copy holds the same Attributes value as the source node, and a null Parent
                // makes it IsRoot.
                IObjectTreeNode<T> newNode = new ObjectTreeNode<T>(node.Attributes)
                {
                    Parent = null
                };

                Root = newNode;

                if (cloneChildren)
                {
                    // New nodes are created through CreateChildNode, so every copied descendant is
                    // also registered in the new root's index.
                    Root.CloneChildren(Root, node.Children);
                }
            }
            else
            {
                Root = node;
            }
        }
    }

    public class ObjectTreeNode<T> : IObjectTreeNode<T>
    {
        public T Attributes { get; set; }
        public IObjectTreeNode<T> Parent { get; set; }
        public ICollection<IObjectTreeNode<T>> Children { get; set; }

        /// <summary>
        /// Holds this node, when it was built with attributes, plus every node passed to
        /// RegisterChildForSearch on this node or on its descendants.
        /// </summary>
        private ICollection<IObjectTreeNode<T>> ElementsIndex { get; set; }

        public bool IsRoot => Parent == null;

        public bool IsLeaf => Children.Count == 0;

        /// <summary>
        /// Walks the Parent chain on every read: the root is 0 and a grandchild is 2, so cost grows
        /// with depth.
        /// </summary>
        public int Level
        {
            get
            {
                if (IsRoot)
                    return 0;
                return Parent.Level + 1;
            }
        }

        public ObjectTreeNode()
        {
            Children = new LinkedList<IObjectTreeNode<T>>();
            ElementsIndex = new LinkedList<IObjectTreeNode<T>>();
        }

        public ObjectTreeNode(T attributes)
            : this()
        {
            this.Attributes = attributes;
            // Self-registration lets FindTreeNode match this node as well as its descendants.
            ElementsIndex.Add(this);
        }

        public IObjectTreeNode<T> CreateChildNode(T attributes)
        {
            var node = new ObjectTreeNode<T>(attributes)
            {
                Parent = this
            };

            Children.Add(node);

            RegisterChildForSearch(node);

            return node;
        }

        public IObjectTreeNode<T> AddChildNode(IObjectTreeNode<T> childNode)
        {
            // Only childNode itself is registered up the chain, not any descendants it already
            // has, and it is not removed from a previous parent's Children.
            childNode.Parent = this;

            Children.Add(childNode);

            RegisterChildForSearch(childNode);

            return childNode;
        }

        public IObjectTreeNode<T> CloneChildren(IObjectTreeNode<T> node, ICollection<IObjectTreeNode<T>> childNodesToClone)
        {
            // Depth-first copy: each item's Attributes becomes a new child of node, then that
            // item's children are copied under the new child.
            foreach (var item in childNodesToClone)
            {
                IObjectTreeNode<T> newNode = node.CreateChildNode(item.Attributes);
                CloneChildren(newNode, item.Children);
            }
            return node;
        }

        public override string ToString()
        {
            return Attributes is null ? "[data null]" : Attributes.ToString();
        }

        /// <summary>
        /// Adds node to this index and to every ancestor's index; adding C under B under A puts C
        /// into both B's index and A's index.
        /// </summary>
        public void RegisterChildForSearch(IObjectTreeNode<T> node)
        {
            ElementsIndex.Add(node);
            if (Parent != null)
                Parent.RegisterChildForSearch(node);
        }

        public IObjectTreeNode<T> FindTreeNode(Func<IObjectTreeNode<T>, bool> predicate)
        {
            // Returns the first match in registration order, or null when nothing matches.
            return ElementsIndex.FirstOrDefault(predicate);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public IEnumerator<IObjectTreeNode<T>> GetEnumerator()
        {
            // Pre-order: the node first, then each child's full subtree through nested iterators.
            yield return this;
            foreach (var directChild in this.Children)
            {
                foreach (var anyChild in directChild)
                    yield return anyChild;
            }
        }
    }
}
