/*
 * Resolves a doc-data file name by asking each subscribed resolver in subscription order and
 * returning the first non-empty answer, or null when none gives one. Adding and removing handlers
 * lock on the instance.
 */
using System;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;
using System.Threading;

sealed class DocDataFileResolver : SDocDataProvider, IDocDataProvider
{
	public DocDataFileResolver()
	{

	}

	/// <summary>
	/// Lock this object...
	/// </summary>
	public event Func<string, string> DocDataResolver
	{
		add
		{
			lock (this)
			{
				docDataResolver += value;
			}
		}
		remove
		{
			lock (this)
			{
				docDataResolver -= value;
			}
		}
	}

	Func<string, string> docDataResolver;

	public string GetDocDataFileName(string name)
	{
		if (docDataResolver != null)
		{
			foreach (Func<string, string> dlg in docDataResolver.GetInvocationList())
			{
				string s = dlg(name);
				if (!string.IsNullOrEmpty(s))
					return s;
			}
		}

		return null;
	}
}
