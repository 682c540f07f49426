/*
 * Multicast callback lists for zero to three arguments. Each list keeps its delegates in a linked
 * list in the order they were added, plus a dictionary mapping each delegate to its node. Add uses
 * the dictionary to ignore duplicates, Remove uses it to find the node without walking the list,
 * and Call invokes every delegate from first to last.
 */
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction
    {
        private LinkedList<System.Action> delegates = new LinkedList<System.Action>();
        private Dictionary<System.Action, LinkedListNode<System.Action>> lookup = new Dictionary<System.Action, LinkedListNode<System.Action>>();

        public void Add(System.Action rhs)
        {
            // Delegates compare by target and method, so adding the same handler twice leaves a
            // single entry. A null rhs throws from the dictionary lookup.
            if (lookup.ContainsKey(rhs))
                return;
            // AddLast returns the new node, which is stored so Remove can unlink it directly.
            lookup[rhs] = delegates.AddLast(rhs);
        }

        public void Remove(System.Action rhs)
        {
            LinkedListNode<System.Action> node;
            // Removing a delegate that was never added does nothing.
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }

        public void Call()
        {
            // The walk follows Next at each step, so a delegate appended during a call is also
            // invoked in the same pass.
            for (var current = delegates.First; current != null; current = current.Next)
                current.Value();
        }
    }

    /// <summary>
    /// Same scheme as the parameterless list, for callbacks that take one argument.
    /// </summary>
    public class FastAction<A>
    {
        private LinkedList<System.Action<A>> delegates = new LinkedList<System.Action<A>>();
        private Dictionary<System.Action<A>, LinkedListNode<System.Action<A>>> lookup = new Dictionary<System.Action<A>, LinkedListNode<System.Action<A>>>();

        public void Add(System.Action<A> rhs)
        {
            if (lookup.ContainsKey(rhs))
                return;
            lookup[rhs] = delegates.AddLast(rhs);
        }

        public void Remove(System.Action<A> rhs)
        {
            LinkedListNode<System.Action<A>> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }

        public void Call(A a)
        {
            for (var current = delegates.First; current != null; current = current.Next)
                current.Value(a);
        }
    }

    /// <summary>
    /// Same scheme, for callbacks that take two arguments passed through unchanged by Call.
    /// </summary>
    public class FastAction<A, B>
    {
        private LinkedList<System.Action<A, B>> delegates = new LinkedList<System.Action<A, B>>();
        private Dictionary<System.Action<A, B>, LinkedListNode<System.Action<A, B>>> lookup = new Dictionary<System.Action<A, B>, LinkedListNode<System.Action<A, B>>>();

        public void Add(System.Action<A, B> rhs)
        {
            if (lookup.ContainsKey(rhs))
                return;
            lookup[rhs] = delegates.AddLast(rhs);
        }

        public void Remove(System.Action<A, B> rhs)
        {
            LinkedListNode<System.Action<A, B>> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }

        public void Call(A a, B b)
        {
            for (var current = delegates.First; current != null; current = current.Next)
                current.Value(a, b);
        }
    }

    /// <summary>
    /// Same scheme, for callbacks that take three arguments.
    /// </summary>
    public class FastAction<A, B, C>
    {
        private LinkedList<System.Action<A, B, C>> delegates = new LinkedList<System.Action<A, B, C>>();
        private Dictionary<System.Action<A, B, C>, LinkedListNode<System.Action<A, B, C>>> lookup = new Dictionary<System.Action<A, B, C>, LinkedListNode<System.Action<A, B, C>>>();

        public void Add(System.Action<A, B, C> rhs)
        {
            if (lookup.ContainsKey(rhs))
                return;
            lookup[rhs] = delegates.AddLast(rhs);
        }

        public void Remove(System.Action<A, B, C> rhs)
        {
            LinkedListNode<System.Action<A, B, C>> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }

        public void Call(A a, B b, C c)
        {
            for (var current = delegates.First; current != null; current = current.Next)
                current.Value(a, b, c);
        }
    }
}
