/*
 * Concatenates sequences lazily. Sources are collected by Add, Append and Prepend, and one object
 * serves as both the sequence and its first enumerator. MoveNext drains the current source and
 * then opens the next, reading arrays and IList sources through reusable ArrayEnumerator and
 * ListEnumerator instances. sourceIndex holds the state: -2 before the object is handed out, -1
 * before the first source, and otherwise the index of the source being read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;

internal static partial class EnumerableExtensions
{
    /// <summary>
    /// Enumerates several sequences one after another.
    /// </summary>
    internal sealed class ChainedEnumerable<T> : IEnumerable<T>, IEnumerator<T>
    {
        private IEnumerator<T> currentSource;
        private int sourceIndex;
        private T current;
        private readonly List<IEnumerable<T>> sources;
        private readonly int ownerThreadId;
        private ListEnumerator listEnumerator;
        private ArrayEnumerator arrayEnumerator;

        public ChainedEnumerable()
            : this(new List<IEnumerable<T>>(16))
        {
        }

        private ChainedEnumerable(List<IEnumerable<T>> sources)
        {
            this.sourceIndex = -2;
            this.sources = sources;
            this.ownerThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public void Add(IEnumerable<T> source)
        {
            Append(source);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            // The first call on the creating thread reuses this object. Later calls, or calls from
            // other threads, get a new instance that shares the same source list, so sources added
            // afterwards appear in all of them.
            if (ownerThreadId == Thread.CurrentThread.ManagedThreadId && sourceIndex == -2)
            {
                sourceIndex = -1;
                return this;
            }

            return new ChainedEnumerable<T>(sources) { sourceIndex = -1 };
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>)this).GetEnumerator();
        }

        void System.IDisposable.Dispose()
        {
            DisposeCurrent();
        }

        private void DisposeCurrent()
        {
            if (currentSource == null) return;

            currentSource.Dispose();
            currentSource = null;
            current = default(T);
        }

        T IEnumerator<T>.Current
        {
            get { return current; }
        }

        object IEnumerator.Current
        {
            get { return current; }
        }

        bool IEnumerator.MoveNext()
        {
            // Loops so that empty sources are skipped: a source whose first MoveNext fails moves
            // straight on to the next one.
            while (currentSource == null || !currentSource.MoveNext())
            {
                if (!AdvanceSource())
                    return false;
            }

            current = currentSource.Current;
            return true;
        }

        private bool AdvanceSource()
        {
            int nextIndex = sourceIndex + 1;
            if (nextIndex >= sources.Count)
                return false;

            // Disposes the previous source's enumerator before replacing it; for a reused
            // ArrayEnumerator or ListEnumerator this clears its items before Bind sets the new
            // ones.
            DisposeCurrent();

            sourceIndex = nextIndex;
            IEnumerable<T> source = sources[nextIndex];

            // Only an exact T[] takes the array path; a List of T is indexed through the
            // non-generic IList, and each item is cast to T when read.
            if (source.GetType() == typeof(T[]))
                currentSource = GetArrayEnumerator().Bind((T[])source);
            else if (source is IList)
                currentSource = GetListEnumerator().Bind((IList)source);
            else
                currentSource = source.GetEnumerator();

            return true;
        }

        void IEnumerator.Reset()
        {
            DisposeCurrent();
            // Reset returns to -1 rather than -2, so a reset instance is not handed out again by
            // GetEnumerator.
            sourceIndex = -1;
        }

        internal IEnumerable<T> Append(IEnumerable<T> source)
        {
            // Appending another ChainedEnumerable copies its present sources, flattening instead
            // of nesting; sources added to it later are not seen here.
            if (source.GetType() == typeof(ChainedEnumerable<T>))
                sources.AddRange(((ChainedEnumerable<T>)source).sources);
            else
                sources.Add(source);

            return this;
        }

        internal IEnumerable<T> Prepend(IEnumerable<T> source)
        {
            // InsertRange puts the inserted chain's sources ahead of the existing ones, keeping
            // their order.
            if (source.GetType() == typeof(ChainedEnumerable<T>))
                sources.InsertRange(0, ((ChainedEnumerable<T>)source).sources);
            else
                sources.Insert(0, source);

            return this;
        }

        private ListEnumerator GetListEnumerator()
        {
            return listEnumerator ?? (listEnumerator = new ListEnumerator());
        }

        private ArrayEnumerator GetArrayEnumerator()
        {
            return arrayEnumerator ?? (arrayEnumerator = new ArrayEnumerator());
        }

        /// <summary>
        /// Reusable enumerator over an array.
        /// </summary>
        internal sealed class ArrayEnumerator : IEnumerator<T>
        {
            private T[] items;
            private int index;

            /// <summary>
            /// Bind resets index to -1 so that the first MoveNext lands on item 0, and it returns
            /// the same instance each time.
            /// </summary>
            public IEnumerator<T> Bind(T[] items)
            {
                this.items = items;
                this.index = -1;
                return this;
            }

            public T Current
            {
                get { return items[index]; }
            }

            public void Dispose()
            {
                items = null;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                index++;
                return index < items.Length;
            }

            public void Reset()
            {
                index = -1;
            }
        }

        /// <summary>
        /// Reusable enumerator over a list.
        /// </summary>
        internal sealed class ListEnumerator : IEnumerator<T>
        {
            private IList items;
            private int index;

            /// <summary>
            /// Same binding as the array case; Count is read on every MoveNext, so the list's
            /// current length decides the end.
            /// </summary>
            public IEnumerator<T> Bind(IList items)
            {
                this.items = items;
                this.index = -1;
                return this;
            }

            public T Current
            {
                get { return (T)items[index]; }
            }

            public void Dispose()
            {
                items = null;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                index++;
                return index < items.Count;
            }

            public void Reset()
            {
                index = -1;
            }
        }
    }
}
