/*
 * Opens the settings window through doSettings and works its controls as a user would, then reads
 * back what each one stored in the registry or changed in the static logger. Each test starts from
 * an emptied registry key, an enabled logger at level 2 and a plug-in given a fake server. Every
 * window a test opened is unhooked from the logger and disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RALLADEX.Tests
{
    /// <summary>
    /// Drives the settings window as doSettings shows it, finding the form and its controls by name.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private iPlugin plug = new plugin();
        /// <summary>
        /// Every window Show returned, so Dispose can unhook and dispose each one.
        /// </summary>
        private List<Form> shown = new List<Form>();

        public SettingsTests()
        {
            store.Clear();
            pl_logger.Enabled = true;
            pl_logger.Level = 2;
            object server = new fake_server();
            plug.doReference(ref server);
        }

        public void Dispose()
        {
            foreach (brultechSettings form in shown)
            {
                // Each window's UpdateLog is removed from the static logger so later lines do not
                // reach a disposed window.
                pl_logger.RemoveClient(form.UpdateLog);
                form.Dispose();
            }
        }

        private Form Show()
        {
            plug.doSettings();
            // doSettings returns nothing, so the window is found among the open forms by its name.
            Form form = Application.OpenForms["brultechSettings"];
            shown.Add(form);
            return form;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested containers as well; Single throws unless exactly one control has the
            // name.
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void Window_shows_version_and_status_close_hides_it_and_a_disposed_one_is_made_again()
        {
            Form form = Show();
            Assert.Contains(plugin.Version, Find<Label>(form, "Version").Text);
            Assert.Equal("Disconnected", Find<Label>(form, "ConnectionStatus").Text);

            // button1 only hides the window, so the same one is shown again until it is disposed;
            // after that, doSettings makes a new one.
            Find<Button>(form, "button1").PerformClick();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            Assert.Same(form, Show());
            Assert.True(form.Visible);

            form.Dispose();
            Form again = Show();
            Assert.NotSame(form, again);
            Assert.True(again.Visible);
        }

        [Fact]
        public void Apply_stores_host_and_port_or_the_host_alone()
        {
            Form form = Show();
            Find<TextBox>(form, "IPAddressTB").Text = "localhost";
            Find<TextBox>(form, "PortNumTB").Text = "4321";
            // button2 joins host and port with a colon, and stores the host alone when the port
            // box is empty.
            Find<Button>(form, "button2").PerformClick();
            Assert.Equal("localhost:4321", store.Get("ip_address"));

            Find<TextBox>(form, "PortNumTB").Text = "";
            Find<Button>(form, "button2").PerformClick();
            Assert.Equal("localhost", store.Get("ip_address"));
        }

        [Fact]
        public void Interval_list_shows_the_stored_interval_and_stores_seconds()
        {
            ((plugin)plug).SetInterval(120);
            ComboBox list = Find<ComboBox>(Show(), "intervalCB");
            Assert.Equal("120 seconds", list.SelectedItem);
            // Setting SelectedIndex from code does not raise SelectionChangeCommitted, so its
            // handler is invoked by reflection; the seventh entry stores 45 seconds.
            list.SelectedIndex = 6;
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(list, new object[] { EventArgs.Empty });
            Assert.Equal(45, store.Get("dl_interval"));
        }

        [Fact]
        public void Net_metering_radios_store_the_generator_channel()
        {
            Form form = Show();
            Find<RadioButton>(form, "radioButton2").PerformClick();
            Assert.Equal("ch1", store.Get("generator_channel"));
            Find<RadioButton>(form, "radioButton1").PerformClick();
            Assert.Equal("ch2", store.Get("generator_channel"));
        }

        [Fact]
        public void Enable_data_logging_stores_on_and_off()
        {
            CheckBox box = Find<CheckBox>(Show(), "checkBox1");
            // Each change of the box is stored at once as on or off.
            box.Checked = true;
            Assert.Equal("on", store.Get("data_logging"));
            box.Checked = false;
            Assert.Equal("off", store.Get("data_logging"));
        }

        [Fact]
        public void Log_tab_shows_the_log_and_new_lines_while_enabled_and_sets_level_and_clears()
        {
            pl_logger.WriteEntry("written before the window");
            Form form = Show();
            ListBox lines = Find<ListBox>(form, "LogLB");
            Assert.Contains(lines.Items.Cast<string>(), l => l.EndsWith("written before the window"));
            // The entry written before the window opened is listed, and index 2 matches the logger
            // level 2 set in the constructor.
            Assert.Equal(2, Find<ComboBox>(form, "LevelcomboBox").SelectedIndex);

            pl_logger.WriteEntry("written while shown");
            Assert.EndsWith("written while shown", (string)lines.Items[lines.Items.Count - 1]);

            CheckBox enabled = Find<CheckBox>(form, "LogEnabled");
            enabled.Checked = false;
            Assert.False(pl_logger.Enabled);
            enabled.Checked = true;
            Assert.True(pl_logger.Enabled);

            // Index 3 becomes logger level 3, the same index-to-level mapping.
            Find<ComboBox>(form, "LevelcomboBox").SelectedIndex = 3;
            Assert.Equal(3, pl_logger.Level);

            Find<TabControl>(form, "TabControl1").SelectedIndex = 1;
            string file = Path.GetTempFileName();
            ((brultechSettings)form).SaveFileDialog1.FileName = file;
            // A Windows Forms timer ticks on the UI thread, also while a modal loop runs, and
            // cancels every modal form after half a second so PerformClick can return.
            Timer cancel = new Timer { Interval = 500 };
            cancel.Tick += delegate {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    open.DialogResult = DialogResult.Cancel;
                }
            };
            cancel.Start();
            Find<Button>(form, "Save").PerformClick();
            cancel.Stop();
            // The temp file starts empty, so an empty file shows that the cancelled save wrote
            // nothing.
            Assert.Equal("", File.ReadAllText(file));
            File.Delete(file);

            // clear empties both the logger's events and the list.
            Find<Button>(form, "clear").PerformClick();
            Assert.Empty(pl_logger.Events);
            Assert.Equal(0, lines.Items.Count);
        }
    }
}
