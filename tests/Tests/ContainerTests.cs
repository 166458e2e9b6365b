/*
 * Drives the real container in process. The constructor finds a free loopback port and points the
 * shared settings at it. It then builds the manager and window as Program.Main does, launches
 * Samples, and waits until both samples run and their first metrics show. Until polls while
 * pumping Windows messages so that posted updates reach the window, and it fails after 20 seconds.
 * Register talks to the manager's port directly in the wire format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EasyGame;
using LocalServiceContainer;
using Xunit;

/// <summary>The container as Program joins it, on a loopback port, launching the shipped launch set of stand-ins.</summary>
public class ContainerTests : IDisposable
{
	readonly ServiceManager _manager;
	readonly MainFrame _frame;
	readonly List<string> _log = new List<string>();
	readonly int _port;

	public ContainerTests()
	{
		// Port 0 lets the system pick a free port, which is read and then released so the manager
		// can bind it.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		_port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		Configuration<AppSetting>.AppSettings.ServerManagerPort = _port;
		// The settings object is shared by the whole process, so each test puts the timeout back
		// after HeartbeatMarksBusyAndResets raises it.
		Configuration<AppSetting>.AppSettings.AutoResetServiceTimeout = 0;
		Log.Logged += OnLog;
		_manager = new ServiceManager(new WindowsFormsSynchronizationContext());
		_manager.Load();
		_frame = new MainFrame(_manager);
		_manager.Start(_frame);
		_frame.Show();
		_frame.LaunchConfig("Samples");
		Until(() => Status("Sample1") == "Running" && Status("Sample2") == "Running" && Row("Sample1").SubItems[5].Text.StartsWith("uptime="));
	}

	public void Dispose()
	{
		_frame.Close();
		Log.Logged -= OnLog;
	}

	void OnLog(LogLevel level, string line) { lock (_log) _log.Add(line); }

	static void Until(Func<bool> condition)
	{
		for (var end = DateTime.Now.AddSeconds(20); !condition(); Thread.Sleep(20))
		{
			Assert.True(DateTime.Now < end, "timed out");
			// DoEvents runs the callbacks that were posted to this thread's context.
			Application.DoEvents();
		}
	}

	ListViewItem Row(string name) { return _frame.Controls.OfType<ListView>().Single().Items[name]; }
	string Status(string name) { return Row(name)?.SubItems[1].Text; }
	string Pannel(string name) { return _frame.Controls.OfType<TabControl>().Single().TabPages[name].Controls[0].Text; }

	int Register(string sessionId)
	{
		var connection = new Connection("127.0.0.1", _port);
		var writer = new BinaryStreamWriter();
		// Sends stub 1, method 1 and rpcId 7, then the session id and a null metric array written
		// as length -1. The reply opens with -1 and 7, and the int that follows is returned as the
		// code.
		foreach (var field in new[] { 1, 1, 7 }) writer.Write(field);
		writer.Write(sessionId);
		writer.Write((MetricSampleDescData[])null);
		connection.Write(writer.Buffer, writer.Position);
		var reply = connection.ReadFrame();
		Assert.Equal(new[] { -1, 7 }, new[] { reply.ReadInt(), reply.ReadInt() });
		connection.Close();
		return reply.ReadInt();
	}

	[Fact]
	public void RegistersAndShowsUpdates()
	{
		Assert.Equal("127.0.0.1", Row("Sample1").SubItems[2].Text);
		_manager.SendCmd("Sample1", "custom ready");
		// The sample counts each accepted command, so after custom the metrics end with
		// commands=1.
		Until(() => Row("Sample1").SubItems[4].Text == "ready" && Row("Sample1").SubItems[5].Text.EndsWith("commands=1"));
		var services = (Dictionary<string, ServiceInstance>)typeof(ServiceManager).GetField("_services", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_manager);
		// An unknown session id is refused with -4, and an id already registered by Sample1 is
		// refused with -5.
		Assert.Equal(-4, Register("unknown"));
		Assert.Equal(-5, Register(services["Sample1"].SessionId));
	}

	[Fact]
	public void HeartbeatMarksBusyAndResets()
	{
		_manager.SendCmd("Sample1", "block 5");
		// Blocking stops pongs and metric uploads for 5 seconds, so the status turns Busy and then
		// Running again.
		Until(() => Status("Sample1") == "Busy");
		Until(() => Status("Sample1") == "Running");
		Configuration<AppSetting>.AppSettings.AutoResetServiceTimeout = 1;
		_manager.SendCmd("Sample2", "block 60");
		// With a 1-second timeout and a 60-second block, the container restarts Sample2, and its
		// reused panel shows both registrations.
		Until(() => Pannel("Sample2").Split('\n').Count(line => line.StartsWith("registered as Sample2")) == 2);
		Until(() => Status("Sample2") == "Running");
	}

	[Fact]
	public void QueriesAndBroadcastReachTheOthers()
	{
		_manager.SendCmd("Sample1", "info Sample2");
		_manager.SendCmd("Sample1", "info Nope");
		_manager.SendCmd("Sample1", "list Sample");
		_manager.SendCmd("Sample1", "broadcast greeting hello there");
		Until(() => Pannel("Sample2").Contains("broadcast from Sample1: greeting hello there"));
		Until(() => Pannel("Sample1").Contains("list: [{Name=Sample1"));
		Assert.Contains("info: {Name=Sample2, IP=127.0.0.1, Status=Running", Pannel("Sample1"));
		Assert.Contains("info error -3: the service is not exist!", Pannel("Sample1"));
		Assert.DoesNotContain("broadcast from", Pannel("Sample1"));
		using (var dlg = new InputParamDlg())
		{
			dlg.CreateParamters(((ServiceInstance)Row("Sample1").Tag).ClassData.Commands.First(command => command.Name == "broadcast").Parameters);
			foreach (var input in dlg.Inputs)
				Assert.DoesNotContain(dlg.Controls.OfType<Label>(), label => label.Bounds.IntersectsWith(input.Bounds));
		}
	}

	[Fact]
	public void DisconnectLaunchTwiceAndCloseAll()
	{
		_manager.SendCmd("Sample2", "quit");
		Until(() => Status("Sample2") == "Disconnected");
		_frame.LaunchConfig("Samples");
		// Launching a set that is still running fails and is logged.
		Assert.Contains(_log, line => line.Contains("Launch Samples failed"));
		File.Delete("Sample1.log");
		_frame.CloseAllServices();
		Assert.Empty(_frame.Controls.OfType<ListView>().Single().Items);
		Assert.Contains("registered as Sample1", File.ReadAllText("Sample1.log"));
		Thread.Sleep(500);
		// Closing all must not log a disconnect for the killed Sample1.
		Assert.DoesNotContain(_log, line => line.Contains("service[Sample1] disconnected"));
	}
}
