/*
 * Checks that a localizer, built from an application manager or from an engine, replaces control
 * text with strings from the UI section of a language file written into a temporary TestStand
 * environment. Text that matches a key in that section is replaced, and text with no key, such as
 * Unknown and Other, is kept. The walk has to reach the form title, the main menu, nested
 * controls, context menus, tab pages, tool strip drop-downs, the list bar, and controls that
 * localize themselves through ITestStandLocalizable.
 */
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI.Ax;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    public class LocalizerTests
    {
        /// <summary>
        /// Keys are the English texts the controls start with, and the values are what the texts
        /// are expected to become; the section has no key for Unknown or Other.
        /// </summary>
        private const string LanguageFile = "[UI]\nTitle = \"Titel\"\nOpen = \"Öffnen\"\nFile = \"Datei\"\nSave = \"Speichern\"\nPage = \"Seite\"\nSteps = \"Schritte\"\nTray = \"Ablage\"\nOwn = \"Eigen\"\n";

        /// <summary>
        /// Does its own localization: it fetches the Own key from whatever category it is passed,
        /// so ending with Eigen shows the localizer called it with UI.
        /// </summary>
        private class LocalizableControl : Control, ITestStandLocalizable
        {
            public void Localize(Engine engine, string category)
            {
                object found;
                Text = engine.GetResourceString(category, "Own", "", out found);
            }
        }

        [Fact]
        public void LocalizeFormReachesEveryKindOfControlAndLeavesUnknownText()
        {
            using (new TestStandEnvironment(LanguageFile))
            {
                // The menu nests two levels deep, and Unknown has no key, so a miss deeper in the
                // menu must be left as is while its sibling is translated.
                Form form = new Form { Text = "Title", Menu = new MainMenu(new[] { new MenuItem("File", new[] { new MenuItem("Save"), new MenuItem("Unknown") }) }) };
                AxApplicationMgr applicationMgr = new AxApplicationMgr();
                Panel panel = new Panel();
                // The button sits in a panel, so its text and its context menu are reached only by
                // descending into child controls.
                Button button = new Button { Text = "Open", ContextMenuStrip = new ContextMenuStrip() };
                button.ContextMenuStrip.Items.Add("Save");
                panel.Controls.Add(button);
                TabControl tabs = new TabControl();
                tabs.TabPages.Add(new TabPage("Page"));
                ToolStrip toolStrip = new ToolStrip();
                ToolStripDropDownButton dropDown = new ToolStripDropDownButton("File");
                dropDown.DropDownItems.Add("Save");
                toolStrip.Items.Add(dropDown);
                AxListBar listBar = new AxListBar { Text = "Steps" };
                LocalizableControl own = new LocalizableControl();
                form.Controls.AddRange(new Control[] { applicationMgr, panel, tabs, toolStrip, listBar, own });

                // A single call with the UI category, which names the section in the language
                // file.
                new Localizer(applicationMgr).LocalizeForm(form, "UI", true);

                Assert.Equal("Titel", form.Text);
                Assert.Equal(new[] { "Datei", "Speichern", "Unknown" }, new[] { form.Menu.MenuItems[0].Text, form.Menu.MenuItems[0].MenuItems[0].Text, form.Menu.MenuItems[0].MenuItems[1].Text });
                Assert.Equal("Öffnen", button.Text);
                Assert.Equal("Speichern", button.ContextMenuStrip.Items[0].Text);
                Assert.Equal("Seite", tabs.TabPages[0].Text);
                Assert.Equal("Datei", dropDown.Text);
                Assert.Equal("Speichern", dropDown.DropDownItems[0].Text);
                Assert.Equal("Schritte", listBar.Text);
                Assert.Equal("Eigen", own.Text);
            }
        }

        [Fact]
        public void LocalizeNotifyIconAndItsContextMenu()
        {
            using (new TestStandEnvironment(LanguageFile))
            using (NotifyIcon icon = new NotifyIcon { Text = "Tray", ContextMenuStrip = new ContextMenuStrip() })
            {
                ToolStripMenuItem file = new ToolStripMenuItem("File");
                file.DropDownItems.Add("Save");
                icon.ContextMenuStrip.Items.Add(file);
                icon.ContextMenuStrip.Items.Add("Other");

                // Built from an engine instead of an application manager, which covers the other
                // constructor.
                new Localizer(new EngineClass()).LocalizeNotifyIcon(icon, "UI");

                Assert.Equal("Ablage", icon.Text);
                Assert.Equal("Datei", file.Text);
                // The item nested inside the File drop-down is translated too.
                Assert.Equal("Speichern", file.DropDownItems[0].Text);
                Assert.Equal("Other", icon.ContextMenuStrip.Items[1].Text);
            }
        }
    }
}
