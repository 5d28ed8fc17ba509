using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	/// <summary>
	/// An item of a hierarchy, as a dictionary key: the same hierarchy object and the same item id.
	/// </summary>
	internal sealed class HierarchyItemKey
	{
		private readonly IVsHierarchy hierarchy;
		private readonly uint itemId;

		public HierarchyItemKey(IVsHierarchy hierarchy, uint itemId)
		{
			this.hierarchy = hierarchy;
			this.itemId = itemId;
		}

		public override bool Equals(object obj)
		{
			var other = obj as HierarchyItemKey;
			return other != null && other.itemId == itemId && ReferenceEquals(other.hierarchy, hierarchy);
		}

		public override int GetHashCode()
		{
			return (hierarchy != null ? hierarchy.GetHashCode() : 0) ^ (int)itemId;
		}
	}
}
