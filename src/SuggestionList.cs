/*
 * A growable list of strings backed by an array plus a count, where only the first Count slots are
 * live. GetItems returns the backing array itself, which may be longer than Count and may hold
 * stale entries past it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PHP.Core;

internal sealed class SuggestionList:IList<string> {
	int count;
	/// <summary>
	/// The list starts on a shared empty array. The first Add calls EnsureCapacity(1), which
	/// allocates 2 slots.
	/// </summary>
	string[] items=ArrayUtils.EmptyStrings;
	public SuggestionList() {
	}
	public string[] GetItems() {
		return this.items;
	}
	public int Capacity() {
		return this.items.Length;
	}
	public void SetCapacity(int capacity) {
		// The new capacity must exceed Count, so a value equal to Count throws.
		if (capacity>this.count) {
			if (capacity!=this.items.Length) {
				string[] newItems=new string[capacity];
				Array.Copy(this.items, newItems, this.count);
				this.items=newItems;
			}
		} else {
			throw new ArgumentException();
		}
	}
	void EnsureCapacity(int required) {
		if (required>this.Capacity()) {
			// Growth doubles the required size. A full list of 2 needing 3 grows to 6.
			this.SetCapacity(required*2);
		}
	}
	public int IndexOf(string item) {
		string[] array=this.items;
		for (int len=this.count, i=0; i<len; i++) {
			// Comparison uses string equality, which is ordinal and case-sensitive, and a null
			// item matches a null entry.
			if (array[i]==item) {
				return i;
			}
		}
		return -1;
	}
	public void Insert(int index, string item) {
		if (index<0 || index>this.count) {
			throw new ArgumentException();
		}
		// Inserting at Count appends instead.
		if (index==this.count) {
			this.Add(item);
			return;
		}
		this.EnsureCapacity(this.count+1);
		Array.Copy(this.items, index, this.items, index+1, this.count-index);
		this.items[index]=item;
		this.count++;
	}
	public void RemoveAt(int index) {
		// An out-of-range index is silently ignored.
		if (index<0 || index>=this.count) {
			return;
		}
		if (index<this.count-1 && this.count>0) {
			Array.Copy(this.items, index+1, this.items, index, this.count-index-1);
		}
		// Only the count shrinks, so the old last slot keeps its reference.
		this.count--;
	}
	public string this[int index] {
		get {
			// Bounds are checked against the backing array, not Count.
			return this.items[index];
		}
		set {
			this.items[index]=value;
		}
	}
	public void Add(string item) {
		if (this.items.Length==this.count) {
			this.EnsureCapacity(this.count+1);
		}
		this.items[this.count++]=item;
	}
	public void Clear() {
		// Only the count is reset, so capacity and old references remain.
		this.count=0;
	}
	public bool Contains(string item) {
		return this.IndexOf(item)>=0;
	}
	public void CopyTo(string[] array, int arrayIndex) {
		Array.Copy(this.items, 0, array, arrayIndex, this.count);
	}
	public int Count {
		get {
			return this.count;
		}
	}
	public bool IsReadOnly {
		get {
			return false;
		}
	}
	public bool Remove(string item) {
		int index=this.IndexOf(item);
		if (index<0) {
			return false;
		}
		this.RemoveAt(index);
		return true;
	}
	public IEnumerator<string> GetEnumerator() {
		// The array and count are captured on the first MoveNext. A later regrowth is not seen,
		// but in-place writes within the captured range are.
		string[] snapshot=this.items;
		int snapshotCount=this.count;
		for (int index=0; index<snapshotCount; index++) {
			yield return snapshot[index];
		}
	}
	IEnumerator IEnumerable.GetEnumerator() {
		return ((IEnumerable<string>)this).GetEnumerator();
	}
}
