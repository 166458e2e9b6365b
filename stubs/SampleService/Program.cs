// Stand-in for the hosted game services that the container launches, which are not rebuilt here: it registers
// with the container, reports its status and metrics, answers pings and turns each line of its input into one
// IServiceManager call, so that the container's own code runs.
using System;
using System.Collections.Generic;
using System.Threading;
using EasyGame;

static class Program
{
    static readonly Dictionary<string, string> Usage = new Dictionary<string, string> {
        { "broadcast", "subject body" }, { "info", "name" }, { "list", "prefix" }, { "custom", "text" },
        { "log", "level message" }, { "status", "value" }, { "block", "seconds" }, { "quit", "" } };
    static readonly Dictionary<int, string> Pending = new Dictionary<int, string>();
    static readonly DateTime Started = DateTime.Now;
    static Connection _connection;
    static DateTime _blockedUntil;
    static int _commands, _lastRpcId;

    static void Call(string method, int methodId, bool reply, Action<BinaryStreamWriter> fields)
    {
        var writer = new BinaryStreamWriter();
        writer.Write(1);
        writer.Write(methodId);
        if (reply)
        {
            lock (Pending) Pending[++_lastRpcId] = method;
            writer.Write(_lastRpcId);
        }
        fields(writer);
        _connection.Write(writer.Buffer, writer.Position);
    }

    static void Main(string[] args)
    {
        SerializeExtension.init();
        _connection = new Connection(args[0], int.Parse(args[1]));
        new Thread(Receive) { IsBackground = true }.Start();
        Call("RegisterService", 1, true, w => { w.Write(args[2]); w.Write(new[] { new MetricSampleDescData { Item = 1, Name = "uptime" }, new MetricSampleDescData { Item = 2, Name = "commands" } }); });
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var name = line.Split(' ')[0];
            if (!Usage.ContainsKey(name)) { Console.WriteLine("commands: {0}", string.Join(", ", Usage.Keys)); continue; }
            int count = Usage[name] == "" ? 0 : Usage[name].Split(' ').Length;
            var a = line.Split(new[] { ' ' }, count + 1, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length <= count) { Console.WriteLine("usage: {0} {1}", name, Usage[name]); continue; }
            _commands++;
            switch (name)
            {
                case "broadcast": Call(name, 9, false, w => { w.Write(a[1]); w.Write(a[2]); }); break;
                case "info": Call(name, 7, true, w => w.Write(a[1])); break;
                case "list": Call(name, 8, true, w => w.Write(a[1])); break;
                case "custom": Call(name, 6, false, w => w.Write(a[1])); break;
                case "log": Call(name, 4, false, w => { w.Write((int)Enum.Parse(typeof(LogLevel), a[1], true)); w.Write(DateTime.Now); w.Write(a[2]); }); break;
                case "status": Call(name, 2, false, w => w.Write((int)Enum.Parse(typeof(ServiceStatus), a[1], true))); break;
                case "block": _blockedUntil = DateTime.Now.AddSeconds(double.Parse(a[1])); break;
                case "quit": return;
            }
        }
    }

    static void Receive()
    {
        BinaryStreamReader frame;
        while ((frame = _connection.ReadFrame()) != null)
        {
            int kind = frame.ReadInt(), id = frame.ReadInt();
            string method, text, subject, body;
            if (kind == -1)
            {
                lock (Pending) { method = Pending[id]; Pending.Remove(id); }
                int code = frame.ReadInt();
                if (code != 0)
                {
                    frame.Read(out text);
                    Console.WriteLine("{0} error {1}: {2}", method, code, text);
                    if (method == "RegisterService") Environment.Exit(1);
                }
                else if (method == "RegisterService")
                {
                    frame.Read(out text);
                    Console.WriteLine("registered as {0}", text);
                    Call("UpdateStatus", 2, false, w => w.Write((int)ServiceStatus.Running));
                    new Thread(UploadMetrics) { IsBackground = true }.Start();
                }
                else if (method == "info") { ServiceInfo info; frame.Read(out info); Console.WriteLine("info: {0}", Log.FormatObjectLazy(info)); }
                else { ServiceInfo[] infos; frame.Read(out infos); Console.WriteLine("list: {0}", Log.FormatObjectLazy(infos)); }
            }
            else if (id == 1)
            {
                frame.Read(out int tick);
                if (DateTime.Now >= _blockedUntil) Call("Pong", 3, false, w => w.Write(tick));
            }
            else
            {
                frame.Read(out text); frame.Read(out subject); frame.Read(out body);
                Console.WriteLine("broadcast from {0}: {1} {2}", text, subject, body);
            }
        }
        Environment.Exit(0);
    }

    static void UploadMetrics()
    {
        for (; ; Thread.Sleep(1000))
            if (DateTime.Now >= _blockedUntil)
                Call("UploadMetricData", 5, false, w => { w.Write(DateTime.Now); w.Write(new[] {
                    new MetricSampleData { Item = 1, Value = Math.Round((DateTime.Now - Started).TotalSeconds) },
                    new MetricSampleData { Item = 2, Value = _commands } }); });
    }
}
