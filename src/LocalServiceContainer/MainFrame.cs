/*
 * Builds the container's window. ServicePannel is a read-only console that posts each append to
 * the thread that created it, so process output and log events from any thread can feed it.
 * MainFrame keeps one list row per instance, keyed by name and holding the ServiceInstance in Tag,
 * and adds that instance's tab the first time UpdateServiceInfo sees it. Selecting a row rebuilds
 * the Commands menu. Log.Logged lines go into the first tab, coloured by level, until the form
 * closes, which also closes the manager.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LocalServiceContainer
{
    /// <summary>A console view: lines come from any thread, and SaveFile writes them to a log file named after it.</summary>
    class ServicePannel : RichTextBox
    {
        readonly SynchronizationContext _ui;

        public ServicePannel()
        {
            _ui = SynchronizationContext.Current;
            ReadOnly = true;
            Dock = DockStyle.Fill;
        }

        public void AppendLine(string line, Color color)
        {
            // Post returns at once; the append runs later on the captured thread, in posting
            // order.
            _ui.Post(_ =>
            {
                // Putting the caret at the end and setting its colour first makes the appended
                // text take that colour.
                SelectionStart = TextLength;
                SelectionColor = color;
                AppendText(line + Environment.NewLine);
            }, null);
        }

        public void SaveFile()
        {
            File.WriteAllText(Name + ".log", Text);
        }
    }

    /// <summary>The main window: launch sets, the instances with their status and metrics, their commands, their
    /// consoles and the container's own log.</summary>
    class MainFrame : Form
    {
        readonly ServiceManager _manager;
        readonly ListView _list = new ListView { Dock = DockStyle.Top, Height = 200, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly ToolStripMenuItem _commands = new ToolStripMenuItem("Commands");

        public MainFrame(ServiceManager manager)
        {
            _manager = manager;
            Text = "LocalServiceContainer";
            Size = new Size(1000, 700);
            // Subitem 0 is the name, so Status is subitem 1 and Metrics is subitem 5;
            // UpdateServiceInfo and the tests rely on these indices.
            foreach (var column in new[] { "Name", "Status", "IP", "Start time", "Custom info", "Metrics" })
                _list.Columns.Add(column, column == "Metrics" ? 250 : 130);
            _list.SelectedIndexChanged += (s, e) => ListCommands();
            var launch = new ToolStripMenuItem("Launch");
            foreach (var name in manager.AllConfigNames)
                launch.DropDownItems.Add(name, null, (s, e) => LaunchConfig(name));
            var menu = new MenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { launch, _commands, new ToolStripMenuItem("Close all", null, (s, e) => CloseAllServices()) });
            var log = new ServicePannel { Name = "LocalServiceContainer" };
            AddPannel("Log", log);
            // The tab control comes first in z-order, so it is docked last and its Fill takes the
            // space left below the menu and the list.
            Controls.AddRange(new Control[] { _tabs, _list, menu });
            MainMenuStrip = menu;

            var colors = EasyGame.Configuration<AppSetting>.AppSettings.LogCategoryColors;
            // colors is indexed by the level's int value, so LogCategoryColors needs an entry for
            // each of the five levels, in LogLevel order.
            Action<EasyGame.LogLevel, string> logged = (level, line) => log.AppendLine(line, colors[(int)level]);
            EasyGame.Log.Logged += logged;
            FormClosed += (s, e) =>
            {
                EasyGame.Log.Logged -= logged;
                manager.Close();
            };
        }

        void AddPannel(string name, ServicePannel pannel)
        {
            // Giving the page a Name lets TabPages[name] find an instance's console.
            var page = new TabPage(name) { Name = name };
            page.Controls.Add(pannel);
            _tabs.TabPages.Add(page);
        }

        internal void LaunchConfig(string name)
        {
            try
            {
                _manager.LaunchConfig(name);
            }
            catch (Exception ex)
            {
                // A failed launch, such as launching the same set twice, is logged instead of
                // being thrown to the menu.
                EasyGame.Log.Error("Launch {0} failed: {1}", name, ex.Message);
            }
        }

        internal void CloseAllServices()
        {
            _manager.CloseAllServices();
            _list.Items.Clear();
            while (_tabs.TabPages.Count > 1) _tabs.TabPages.RemoveAt(1);
        }

        void ListCommands()
        {
            _commands.DropDownItems.Clear();
            if (_list.SelectedItems.Count == 0) return;
            var instance = (ServiceInstance)_list.SelectedItems[0].Tag;
            foreach (var command in instance.ClassData.Commands)
                _commands.DropDownItems.Add(command.Name, null, (s, e) => RunCommand(instance.Name, command));
        }

        /// <summary>Sends the command, asking first for the values of its parameters.</summary>
        void RunCommand(string serviceName, EasyGame.CommandData command)
        {
            var cmd = command.Name;
            if (command.Parameters.Length > 0)
            {
                using (var dlg = new InputParamDlg())
                {
                    dlg.CreateParamters(command.Parameters);
                    // Cancelling the dialog sends nothing.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // Inputs are joined with single spaces, so broadcast with greeting and hello
                    // sends "broadcast greeting hello"; a value that contains spaces becomes
                    // several words.
                    cmd += " " + string.Join(" ", dlg.Inputs.Select(input => input.Text));
                }
            }
            _manager.SendCmd(serviceName, cmd);
        }

        internal void ResetService(string name)
        {
            var instance = _list.Items[name]?.Tag as ServiceInstance;
            if (instance == null) return;
            // Close kills the process, then Start launches a new one with a new session id,
            // reusing the same row and panel.
            instance.Close();
            instance.Start();
        }

        internal void UpdateServiceStatus(string name, string status)
        {
            var row = _list.Items[name];
            if (row != null) row.SubItems[1].Text = status;
        }

        internal void ServiceDisconnect(string name)
        {
            UpdateServiceStatus(name, "Disconnected");
        }

        internal void UpdateServiceInfo(ServiceInstance instance)
        {
            var row = _list.Items[instance.Name];
            if (row == null)
            {
                row = _list.Items.Add(instance.Name, instance.Name, 0);
                row.SubItems.AddRange(new[] { "", "", "", "", "" });
                AddPannel(instance.Name, instance.Pannel);
            }
            row.Tag = instance;
            // A sample is labelled with its registered description when there is one, so item 1
            // described as uptime with value 12 shows uptime=12; without a description it shows
            // 1=12.
            var metrics = (instance.MetricSamples ?? new EasyGame.MetricSampleData[0]).Select(sample =>
                (instance.MetricDesc != null && instance.MetricDesc.ContainsKey(sample.Item) ? instance.MetricDesc[sample.Item].Name : sample.Item.ToString()) + "=" + sample.Value);
            var startTime = instance.StartTime == default(DateTime) ? "" : instance.StartTime.ToString();
            var cells = new[] { instance.Status.ToString(), instance.IP, startTime, instance.CustomInfo, string.Join(", ", metrics) };
            // The cells start at subitem 1 because subitem 0 holds the name.
            for (int i = 0; i < cells.Length; i++) row.SubItems[i + 1].Text = cells[i];
        }
    }
}
