/*
 * Wraps one launched service process. Start runs the class's executable with the manager's address
 * and a new session id, routes its output lines into its own panel and refreshes its row, while
 * RunCmd writes command lines to its standard input. The public status, connection, metric and
 * info fields hold what the service last reported; MainFrame displays them and ToServiceInfo
 * copies them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace LocalServiceContainer
{
    /// <summary>One launched service process and what the manager knows of it.</summary>
    class ServiceInstance
    {
        public readonly string Name;
        public readonly EasyGame.ServiceClassData ClassData;
        public readonly ServicePannel Pannel;
        readonly MainFrame _mainFrame;
        Process _process;

        public string SessionId;
        public EasyGame.ServiceStatus Status;
        public int LastUpdate;
        public EasyGame.Connection Connection;
        public string IP;
        public DateTime StartTime;
        public Dictionary<int, EasyGame.MetricSampleDescData> MetricDesc;
        public EasyGame.MetricSampleData[] MetricSamples;
        public string CustomInfo;

        public ServiceInstance(EasyGame.ServiceClassData classData, ServiceConfig.InstanceData config, MainFrame mainFrame)
        {
            ClassData = classData;
            Name = config.Name;
            _mainFrame = mainFrame;
            Pannel = new ServicePannel { Name = Name };
        }

        /// <summary>Runs the class's executable with the manager's address and a new session id.</summary>
        public void Start()
        {
            var app = EasyGame.Configuration<AppSetting>.AppSettings;
            // The N format is 32 hex digits with no hyphens, so the id stays a single command-line
            // word.
            SessionId = Guid.NewGuid().ToString("N");
            Status = EasyGame.ServiceStatus.Starting;
            LastUpdate = Environment.TickCount;
            // Three words: the IP, the port and the session id, which the launched program reads
            // as args 0 to 2.
            var arguments = string.Format("{0} {1} {2}", app.ServerManagerIP, app.ServerManagerPort, SessionId);
            _process = new Process { StartInfo = new ProcessStartInfo(Path.GetFullPath(ClassData.Path), arguments)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Null Data marks the end of the stream and is skipped; standard output shows in black
            // and standard error in red.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) Pannel.AppendLine(e.Data, Color.Black); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Pannel.AppendLine(e.Data, Color.Red); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // This updates the list directly, so Start has to run on the window's thread.
            _mainFrame.UpdateServiceInfo(this);
        }

        public void RunCmd(string cmd)
        {
            _process.StandardInput.WriteLine(cmd);
        }

        public void Close()
        {
            // Status becomes Shutdown even when no process was started, and the row is not
            // refreshed here.
            Status = EasyGame.ServiceStatus.Shutdown;
            if (_process != null && !_process.HasExited) _process.Kill();
        }

        public EasyGame.ServiceInfo ToServiceInfo()
        {
            return new EasyGame.ServiceInfo { Name = Name, IP = IP, Status = Status, StartTime = StartTime, CustomInfo = CustomInfo };
        }
    }
}
