/*
 * Gives the formatter lazy, cached access to the five formatting option pages of a
 * PhalangerPackage. Create takes a language service, casts its Site to PhalangerPackage and wraps
 * it. Each Get…Page method then asks its own PageCache field for the page, which is fetched
 * through GetOptionPage on first use and reused afterwards. The nested DialogPage classes hold the
 * settings: the General and Wrapping pages carry boolean options with defaults set in their
 * constructors and show a preview window, while the other three keep the base window.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.PhalangerLanguageService.OptionPages;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	internal sealed class ReformatterOptions
	{
		private readonly PhalangerPackage _site;

		/// <summary>
		/// Private, so instances come only from Create; a null site is rejected here so the later
		/// page lookups always have a package to call.
		/// </summary>
		private ReformatterOptions(PhalangerPackage site)
		{
			if (site == null)
			{
				throw new ArgumentNullException("site");
			}

			this._site = site;
		}

		/// <summary>
		/// Initializes a new <see cref="ReformatterOptions"/> instance from specified language service.
		/// </summary>
		/// <param name="serviceProvider">
		/// A language service which has data source represented
		/// by <see cref="PhalangerPackage"/> instance.
		/// </param>
		public static ReformatterOptions Create(PhpLanguage serviceProvider)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			// The as cast yields null when Site is not a PhalangerPackage, so that case also ends
			// in the constructor's ArgumentNullException for "site".
			return new ReformatterOptions(serviceProvider.Site as PhalangerPackage);
		}

		public GeneralPage GetGeneralPage()
		{
			return _generalPage.GetPage(_site);
		}

		public IndentationPage GetIndentationPage()
		{
			return _indentationPage.GetPage(_site);
		}

		public NewLinesPage GetNewLinesPage()
		{
			return _newLinesPage.GetPage(_site);
		}


		public SpacingPage GetSpacingPage()
		{
			return _spacingPage.GetPage(_site);
		}

		public WrappingPage GetWrappingPage()
		{
			return _wrappingPage.GetPage(_site);
		}

		/// <summary>
		/// These struct fields must stay non-readonly: GetPage stores into the struct, and on a
		/// readonly field each call would work on a copy, so the page would be fetched again every
		/// time.
		/// </summary>
		private PageCache<GeneralPage> _generalPage;
		private PageCache<IndentationPage> _indentationPage;
		private PageCache<NewLinesPage> _newLinesPage;
		private PageCache<SpacingPage> _spacingPage;
		private PageCache<WrappingPage> _wrappingPage;

		private struct PageCache<T> where T : DialogPage
		{
			private T instance;

			public T GetPage(PhalangerPackage site)
			{
				T instance = this.instance;
				// The cached value is read into a local; when it is null the page is fetched from
				// the package and stored back, so a null result from GetOptionPage is simply
				// retried on the next call.
				if (instance == null)
				{
					this.instance = instance = (T)site.GetOptionPage(typeof(T));
				}

				return instance;
			}
		}

		#region Pages

		[Guid("6224EA1A-CDEA-41ED-9FB7-45C5D502F62E"), ComVisible(true)]
		public sealed class GeneralPage : DialogPage
		{
			[DisplayName("Automatically format completed statement on ;"), Description("Automatically formats line when user presses semicolon."),
			BrowseProperty(KeyName = "formatOnSemiEnabled", AltName = "formatOnSemiDisabled")]
			public bool AutomaticFormatOnSemicolon { get; set; }

			[DisplayName("Automatically format completed block on }"), Description("Automatically formats code block when user closes it by pressing }."),
			BrowseProperty(KeyName = "formatOnRightBraceEnabled", AltName = "formatOnRightBraceDisabled")]
			public bool AutomaticFormatOnRightBrace { get; set; }

			[DisplayName("Automatically format on paste"), Description("Automatically formats pasted code, including code snippets."),
			BrowseProperty(KeyName = "formatOnPasteEnabled", AltName = "formatOnPasteDisabled")]
			public bool AutomaticFormatOnPaste { get; set; }

			public GeneralPage()
			{
				// All three format triggers start enabled.
				AutomaticFormatOnPaste = AutomaticFormatOnRightBrace = AutomaticFormatOnSemicolon = true;
			}

			protected override IWin32Window Window
			{
				// A new DialogPageWithPreview is built on each get, wrapping this page with the
				// resource manager from CoreMessages.
				get { return new DialogPageWithPreview(this, CoreMessages.GetResourceManager()); }
			}

		}

		[Guid("6334EA1B-CDEA-52ED-9FB7-56C5D432F62E"), ComVisible(true)]
		public sealed class IndentationPage : DialogPage
		{

			protected override IWin32Window Window
			{
				get
				{
					// Only the base window is returned, so this page keeps the default DialogPage
					// presentation.
					return base.Window;
				}
			}
		}


		[Guid("A24F5D76-96C9-4225-A937-4033471A11DA"), ComVisible(true)]
		public sealed class NewLinesPage : DialogPage
		{

			protected override IWin32Window Window
			{
				get
				{
					return base.Window;
				}
			}
		}

		[Guid("F7CBFB48-B588-4DEB-89FF-78C34E4E1A54"), ComVisible(true)]
		public sealed class SpacingPage : DialogPage
		{

			protected override IWin32Window Window
			{
				get
				{
					return base.Window;
				}
			}
		}

		[Guid("1FCB0400-BC12-440C-951C-C989CE4E59F4"), ComVisible(true)]
		public sealed class WrappingPage : DialogPage
		{
			public WrappingPage()
			{
				// Single-line blocks are left intact unless the user unchecks the option.
				LeaveSingleLineBlock = true;
			}

			[Description("If checked, blocks declared on a single line will not be affected by formatting. If unchecked, they will be broken into multiple lines."),
			BrowseProperty(KeyName = "formatOnLeaveSingleLineBlockEnabled", AltName = "formatOnLeaveSingleLineBlockDisabled"), DisplayName("Leave block on single line")]
			public bool LeaveSingleLineBlock { get; set; }

			protected override IWin32Window Window
			{
				get { return new DialogPageWithPreview(this, CoreMessages.GetResourceManager()); }
			}
		}

		#endregion
	}
}
