using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Interop.UI.Ax;

namespace NationalInstruments.TestStand.Utility
{
	/// <summary>
	/// This class is used to localize the contents of a control.
	/// </summary>
	public class Localizer
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="engine">TestStand Engine object.</param>
		public Localizer(Engine engine)
		{
			// Only an engine is held, so ApplicationMgr and GetApplicationMgr return null and
			// LocalizeForm never calls LocalizeAllControls.
			mEngine = engine;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="applicationMgr">TestStand ApplicationMgr ActiveX control.</param>
		public Localizer(AxApplicationMgr applicationMgr)
		{
			mEngine = applicationMgr.GetEngine();
			// The "as" cast yields null when the OCX does not implement IApplicationMgr;
			// LocalizeForm then skips LocalizeAllControls.
			mIApplicationMgr = applicationMgr.GetOcx() as IApplicationMgr;
            mAxApplicationMgr = applicationMgr;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationMgr">TestStand ApplicationMgr object.</param>
        public Localizer(ApplicationMgr applicationMgr)
		{
			// No ActiveX wrapper exists on this path, so the ApplicationMgr property returns null
			// even though GetApplicationMgr does not.
			mEngine = ((IApplicationMgr)applicationMgr).GetEngine();
			mIApplicationMgr = (IApplicationMgr)applicationMgr;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="engine">TestStand Engine managed type object.</param>
		/// <param name="applicationMgr">TestStand ApplicationMgr ActiveX control.</param>
		public Localizer(Engine engine, AxApplicationMgr applicationMgr)
		{
			mEngine = engine;

            // A null control is accepted here; both manager fields stay null and only the engine
            // is used.
            if (applicationMgr != null)
                mIApplicationMgr = applicationMgr.GetOcx() as IApplicationMgr;

            mAxApplicationMgr = applicationMgr;
        }
        #region Properties
        public Engine Engine
        {
            get { return mEngine; }
        }

        public AxApplicationMgr ApplicationMgr
        {
            get { return mAxApplicationMgr; }
        }
        #endregion

        /// <summary>Returns the IApplicationMgr object used in a localizer object.</summary>
        public IApplicationMgr GetApplicationMgr() 
		 { 
			 return mIApplicationMgr; 
		 }

		/// <summary>
		/// Walks a tool strip item and, depth first, every item in its drop-downs. A null item is
		/// ignored.
		/// </summary>
		private void LocalizeToolStripItem(ToolStripItem toolStripItem, string category)
		{
			if (toolStripItem == null)
				return;

            if (toolStripItem.Text != null && toolStripItem.Text.Length > 0)
            {
                object found;
                // The current text is itself the lookup key in the category. Text is replaced only
                // when the key is found, so unmatched text is left as designed.
                string localizedText = mEngine.GetResourceString(category, toolStripItem.Text, "", out found);
                if ((bool)found)
                {
                    toolStripItem.Text = localizedText;
                }
            }
			if (toolStripItem is ToolStripDropDownItem)
			{
				ToolStripDropDownItem toolStripDropDownItem = toolStripItem as ToolStripDropDownItem;
				foreach (ToolStripItem item in toolStripDropDownItem.DropDownItems)
					LocalizeToolStripItem( item, category );
			}
        }

		private void LocalizeToolStrip(ToolStrip toolStrip, string category)
		{
			if (toolStrip == null)
				return;
			foreach (ToolStripItem item in toolStrip.Items)
				LocalizeToolStripItem( item, category);
		}

		/// <summary>
		/// Order per control: own text, then tab pages or tool strip content,
		/// ITestStandLocalizable, its context menu, and finally its children.
		/// </summary>
		private void LocalizeControl(Control control, string category)
		{
			if (control == null)
				return;
			
			//Handle controls which don't normally have text to localize, such as TabPage.
			if (control.Text != null && control.Text.Length > 0)
			{
				object found;
				string localizedText = mEngine.GetResourceString(category, control.Text, "", out found);
				if ((bool)found)
				{
					control.Text = localizedText;
				}
			}
			//Special handling for the TabControls.
			if (control is TabControl)
			{
				TabControl tc = (TabControl) control;
				for (int i = 0; i < tc.TabPages.Count; ++i)
					LocalizeControl(tc.TabPages[i], category);
				// TabPages are also the TabControl's child controls, so walking Controls as well
				// would look each page up a second time, keyed by its already translated text.
				// This return also skips the TabControl's own context menu and
				// ITestStandLocalizable.
				return;			
			}
			
			//Special handling for ToolStripContainer.
			if (control is ToolStripContainer)
			{
				ToolStripContainer cnt = control as ToolStripContainer;
				// Each edge panel is walked so that tool strips docked in it are reached.
				LocalizeControl(cnt.TopToolStripPanel, category);
				LocalizeControl(cnt.LeftToolStripPanel, category);
				LocalizeControl(cnt.RightToolStripPanel, category);
				LocalizeControl(cnt.BottomToolStripPanel, category);
			}

			// Tool strip items are not controls, so they are reached only through Items, never
			// through Controls.
			if (control is ToolStrip)
				LocalizeToolStrip(control as ToolStrip, category);

			
			//Special handling for controls with the ITestStandLocalizable interface.
			if (control is ITestStandLocalizable)
			{
				(control as ITestStandLocalizable).Localize(mEngine, category);
			}

			// Null is accepted here, because LocalizeToolStrip returns early when there is no
			// context menu.
			LocalizeToolStrip(control.ContextMenuStrip, category);
			LocalizeControls(control.Controls, category);
		}

		/// <summary>Localizes any controls in the Controls collection by using the supplied category string.</summary>
		/// <param name="controls">Controls.Collection of controls</param>
		/// <param name="category">The category of text being localized that resides in the language DLL. This is the "Group in LabelAndText Language File" field from the "Localized Text" Plug-In.</param>
		public void LocalizeControls(Control.ControlCollection controls, string category)
		{
			// The collection must not be null; each element may still be null.
			for (int i=0; i<controls.Count; ++i)
				LocalizeControl(controls[i], category);
		}

		/// <summary>Localizes a form with the specified category. Also calls the ApplicationMgr.LocalizeAllControls method if initialized with a TestStand.ApplicationMgr object.</summary>
		/// <param name="localizeMenu">Parameter to automatically localize the form's menu bar. Set to false if the form
		/// localizes its own menu items.</param>
		/// <param name="form">form to localize.</param>
		/// <param name="category">The category of text being localized that resides in the language DLL. This is the "Group in LabelAndText Language File" field from the "Localized Text" Plug-In.</param>
		public void LocalizeForm(Form form, string category, bool localizeMenu)
		{
			// form.Menu may be null, since LocalizeMenu ignores it. form must not be null, and
			// form.Text is read without a null check.
			if (localizeMenu)
				LocalizeMenu(form.Menu, category);
		
			if (form.Text.Length > 0)
			{
				object found;
				string localizedText = mEngine.GetResourceString(category, form.Text, "", out found);
				if ((bool)found)
				{
					form.Text = localizedText;
				}
			}

			LocalizeControls(form.Controls, category);
			
			// Runs only after all managed controls are done, and only when an IApplicationMgr was
			// obtained at construction.
			if (mIApplicationMgr != null)
				mIApplicationMgr.LocalizeAllControls(category);
		}	

		/// <summary>Localizes a menu by using the specified category string.</summary>
		/// <param name="menu">menu to localize.</param>
		/// <param name="category">The category of text being localized that resides in the language DLL. This is the "Group in LabelAndText Language File" field from the "Localized Text" Plug-In.</param>
		public void LocalizeMenu(System.Windows.Forms.Menu menu,string category)
		{
			// MenuItem derives from Menu, so the recursive call reaches submenus at any depth.
			// Items with empty text are not looked up, but their submenus still are.
			if (menu != null)
			{
				for (int j = 0; j < menu.MenuItems.Count; ++j)
				{

					if (menu.MenuItems[j].Text.Length != 0)
					{
						object found;
						string localizedText = mEngine.GetResourceString(category, menu.MenuItems[j].Text, "", out found);
						if ((bool)found)
						{
							menu.MenuItems[j].Text = localizedText;
						}
					}
					LocalizeMenu(menu.MenuItems[j], category);
				}
			}
		}		

		/// <summary>
		/// Unlike LocalizeToolStripItem, menuItem and its Text must be non-null, and only
		/// ToolStripMenuItem children are visited.
		/// </summary>
		private void LocalizeMenuItem(ToolStripItem menuItem, string category)
		{
			if (menuItem.Text.Length != 0)
			{
				object found;
				string localizedText = mEngine.GetResourceString(category, menuItem.Text, "", out found);
				if ((bool)found)
				{
					menuItem.Text = localizedText;
				}
			}
			if (menuItem is ToolStripMenuItem)
			{
				ToolStripMenuItem mi = (ToolStripMenuItem)menuItem;
				foreach (ToolStripItem item in mi.DropDownItems)
					LocalizeMenuItem( item, category );
			}
		}

		/// <summary>Localizes a context menu by using the specified category string.</summary>
		/// <param name="menu">ContextMenu to localize.</param>
		/// <param name="category">The category of text being localized that resides in the language DLL. This is the "Group in LabelAndText Language File" field from the "Localized Text" Plug-In.</param>
		public void LocalizeContextMenu(ContextMenuStrip menu, string category)
		{
			// A null menu is ignored.
			if (menu != null)
			{
				foreach (ToolStripItem item in menu.Items)
					LocalizeMenuItem( item, category );
			}
		}	
		
		/// <summary>Localizes a NotifyIcon by using the specified category string. This method will also localize the NotifyIcon's context menu.</summary>
		/// <param name="icon">The NotifyIcon to localize.</param>
		/// <param name="category">The category of text being localized that resides in the language DLL. This is the "Group in LabelAndText Language File" field from the "Localized Text" Plug-In.</param>
		public void LocalizeNotifyIcon(NotifyIcon icon, string category)
		{
			// A null icon is ignored. The tooltip text and the context menu are localized
			// independently.
			if (icon != null)
			{
                if (icon.Text != null && icon.Text.Length > 0)
                {
                    object found;
                    string localizedText = mEngine.GetResourceString(category, icon.Text, "", out found);
                    if ((bool)found)
                    {
                        icon.Text = localizedText;
                    }
                }
				
				LocalizeContextMenu(icon.ContextMenuStrip, category);
			}
		}

		NationalInstruments.TestStand.Interop.API.Engine mEngine;
        AxApplicationMgr mAxApplicationMgr = null;
        IApplicationMgr mIApplicationMgr = null;
	}
}
