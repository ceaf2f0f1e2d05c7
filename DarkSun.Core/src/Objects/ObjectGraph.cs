using System;

namespace DarkSun.Core.Objects;

/// <summary>
/// An edge walk over objects on a bounded visit stack.
/// </summary>
public static class ObjectGraph
{
    /// <summary>The visit stack's capacity.</summary>
    private const int StackSize = 32;

    /// <summary>Pushes <paramref name="obj"/>'s children onto <paramref name="stack"/>.</summary>
    /// <remarks>Enumeration walks the edges downward to edge 0, starting at the highest edge when
    /// <paramref name="pathMode"/> is zero or less and at edge 1 otherwise. An edge of 0 is skipped,
    /// and so is a field that reads <c>9999</c>.</remarks>
    public static void PushChildren(ObjectStore store, int obj, int pathMode, Stack stack, int tag)
    {
        (ObjectKind kind, _) = store.Entry(obj);
        // With a positive pathMode only edges 1 and 0 are visited.
        for (int slot = pathMode <= 0 ? store.Layout.HighestEdge(kind) : 1;
             slot >= 0;
             slot--)
        {
            int child = store.Layout.Edge(kind, slot);
            if (child != 0)
            {
                // The field is read as a short; 9999 means the edge has no child.
                short value = (short)store.ReadField(obj, child);
                if (value != 9999)
                {
                    // Higher edges are pushed first, so lower edges pop first.
                    stack.Push(value, child, tag);
                }
            }
        }
    }

    /// <summary>The visit stack.</summary>
    public sealed class Stack
    {
        private ObjectStore store;
        private readonly int[] _objects = new int[StackSize];
        private readonly int[] _fields = new int[StackSize];
        private readonly int[] _tags = new int[StackSize];
        private readonly (ObjectKind Kind, int Offset)[] _saved = new (ObjectKind, int)[StackSize];
        private int _count;

        public Stack(ObjectStore store)
        {
            this.store = store;
        }

        /// <summary>The pending entries, for the mutation check.</summary>
        internal int Count => _count;

        internal (int Object, int Field, int Tag) At(int index) =>
            (_objects[index], _fields[index], _tags[index]);

        /// <summary>Pushes an entry; a push of object 520 also saves its record. When the stack is full
        /// the top entry is overwritten and the store is marked as overflowed.</summary>
        public void Push(int obj, int field, int tag)
        {
            _objects[_count] = obj;
            _fields[_count] = field;
            _tags[_count] = tag;
            // Object 520's entry is saved here and written back when it is popped, undoing any
            // change to it in between.
            if (obj == 520)
            {
                _saved[_count] = store.Entry(obj);
            }
            // The count stops at 31. A push with 31 pending writes slot 31 without counting it and
            // sets the overflow flag, so the next push writes slot 31 again.
            if (_count < StackSize - 1)
            {
                _count++;
            }
            else
            {
                store.TraversalOverflowed = true;
            }
        }

        /// <returns>The popped object, or 9999 when the stack is empty; popping object 520
        /// restores its saved record.</returns>
        public int Pop(out int field, out int tag)
        {
            int obj = 9999;
            if (_count > 0)
            {
                _count--;
                obj = _objects[_count];
                if (obj == 520)
                {
                    store.SetEntry(obj, _saved[_count].Kind, _saved[_count].Offset);
                }
            }
            // On an empty stack, field and tag are whatever is left in slot 0.
            field = _fields[_count];
            tag = _tags[_count];
            return obj;
        }
    }
}
