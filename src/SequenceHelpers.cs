/*
 * Joins several sequences into one lazily read sequence. ConcatEnumerable keeps a list of sources
 * and serves as its own first enumerator on the creating thread. Each MoveNext moves on to the
 * next source when the current one runs out. Exact T[] arrays and IList sources are read by index
 * through two reusable enumerators held on the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal static class SequenceHelpers
{
	internal sealed class ConcatEnumerable<T> : IEnumerator<T>, IEnumerable<T>, IEnumerable, IEnumerator, IDisposable
	{
		private IEnumerator<T> inner;
		private int index;
		private T current;
		private List<IEnumerable<T>> sequences;
		private int threadId;
		private ListEnumerator listEnumerator;
		private ArrayEnumerator arrayEnumerator;

		public ConcatEnumerable()
			: this(new List<IEnumerable<T>>(16))
		{
		}

		private ConcatEnumerable(List<IEnumerable<T>> sequences)
		{
			// -2 means not yet handed out as an enumerator; -1 means the next read starts at the
			// first source.
			index = -2;
			this.sequences = sequences;
			threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
		}

		public void Append(IEnumerable<T> enumerable)
		{
			AppendSequence(enumerable);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			// Later calls, or calls from other threads, get a new instance sharing the same
			// sequences list, so later appends are seen by all of them.
			if (threadId == System.Threading.Thread.CurrentThread.ManagedThreadId && index == -2)
			{
				index = -1;
				return this;
			}
			return new ConcatEnumerable<T>(sequences)
			{
				index = -1
			};
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<T>)this).GetEnumerator();
		}

		void IDisposable.Dispose()
		{
			DisposeInner();
		}

		private void DisposeInner()
		{
			if (inner != null)
			{
				inner.Dispose();
				inner = null;
				current = default(T);
			}
		}

		T IEnumerator<T>.Current
		{
			get
			{
				return current;
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return ((IEnumerator<T>)this).Current;
			}
		}

		bool IEnumerator.MoveNext()
		{
			// For sources {1,2}, {} and {3}, calls yield 1 and 2, pass over the empty source,
			// yield 3, then return false once index+1 reaches the count of 3.
			while (inner == null || !inner.MoveNext())
			{
				if (!MoveToNextSequence())
				{
					return false;
				}
			}
			current = inner.Current;
			return true;
		}

		private bool MoveToNextSequence()
		{
			int next = index + 1;
			if (next >= sequences.Count)
			{
				return false;
			}
			DisposeInner();
			IEnumerable<T> sequence = sequences[index = next];
			// Only an exact T[] takes the array path; an array of a derived element type goes to
			// the IList path and casts each item.
			if (sequence.GetType() == typeof(T[]))
			{
				inner = GetArrayEnumerator().BeginArray((T[])sequence);
			}
			else if (sequence is IList)
			{
				inner = GetListEnumerator().BeginList((IList)sequence);
			}
			else
			{
				inner = sequence.GetEnumerator();
			}
			return true;
		}

		void IEnumerator.Reset()
		{
			DisposeInner();
			index = -1;
		}

		internal IEnumerable<T> AppendSequence(IEnumerable<T> enumerable)
		{
			if (enumerable.GetType() == typeof(ConcatEnumerable<T>))
			{
				// The other instance's sources are copied in at this moment, so later appends to
				// it do not reach this one.
				sequences.AddRange(((ConcatEnumerable<T>)enumerable).sequences);
			}
			else
			{
				sequences.Add(enumerable);
			}
			return this;
		}

		internal IEnumerable<T> PrependSequence(IEnumerable<T> enumerable)
		{
			if (enumerable.GetType() == typeof(ConcatEnumerable<T>))
			{
				sequences.InsertRange(0, ((ConcatEnumerable<T>)enumerable).sequences);
			}
			else
			{
				sequences.Insert(0, enumerable);
			}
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

		internal sealed class ArrayEnumerator : IEnumerator<T>, IEnumerator, IDisposable
		{
			private T[] items;
			private int position;

			public IEnumerator<T> BeginArray(T[] array)
			{
				items = array;
				position = -1;
				return this;
			}

			public T Current
			{
				get
				{
					return items[position];
				}
			}

			public void Dispose()
			{
				items = null;
			}

			object IEnumerator.Current
			{
				get
				{
					return ((IEnumerator<T>)this).Current;
				}
			}

			public bool MoveNext()
			{
				return (position = position + 1) < items.Length;
			}

			public void Reset()
			{
				position = -1;
			}
		}

		internal sealed class ListEnumerator : IEnumerator<T>, IEnumerator, IDisposable
		{
			private IList items;
			private int position;

			public IEnumerator<T> BeginList(IList list)
			{
				items = list;
				position = -1;
				return this;
			}

			public T Current
			{
				get
				{
					return (T)items[position];
				}
			}

			public void Dispose()
			{
				items = null;
			}

			object IEnumerator.Current
			{
				get
				{
					return ((IEnumerator<T>)this).Current;
				}
			}

			public bool MoveNext()
			{
				// Count is read on every step, unlike the array's fixed length, so items added
				// while reading are reached.
				return (position = position + 1) < items.Count;
			}

			public void Reset()
			{
				position = -1;
			}
		}
	}
}
