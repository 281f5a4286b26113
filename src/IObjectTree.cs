/*
 * Defines a generic tree whose nodes carry a payload of type T and link to a parent and children.
 * Nodes report their level and whether they are a leaf or the root, and support adding, cloning
 * and predicate-based searching of children.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace syntax.ObjectFx
{
    public interface IObjectTree<T>
    {
        IObjectTreeNode<T> Root { get; set; }
    }

    /// <summary>
    /// A node can be enumerated as a sequence of nodes.
    /// </summary>
    public interface IObjectTreeNode<T> : IEnumerable<IObjectTreeNode<T>>
    {
        T Attributes { get; set; }
        ICollection<IObjectTreeNode<T>> Children { get; set; }
        bool IsLeaf { get; }
        bool IsRoot { get; }
        int Level { get; }
        IObjectTreeNode<T> Parent { get; set; }

        void RegisterChildForSearch(IObjectTreeNode<T> node);
        IObjectTreeNode<T> AddChildNode(IObjectTreeNode<T> childNode);
        IObjectTreeNode<T> CloneChildren(IObjectTreeNode<T> node, ICollection<IObjectTreeNode<T>> childNodesToClone);
        IObjectTreeNode<T> CreateChildNode(T attributes);
        IObjectTreeNode<T> FindTreeNode(Func<IObjectTreeNode<T>, bool> predicate);

        string ToString();
    }
}
