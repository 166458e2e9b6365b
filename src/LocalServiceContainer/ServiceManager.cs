/*
 * Hosts a TCP endpoint that launched service processes connect back to, and keeps three maps:
 * service classes, launch configurations and running instances. Load reads ServiceConfig.xml into
 * the class and config maps, Start opens the listener on the configured address and port, and
 * LaunchConfig creates and starts the instances of one config. Each instance then registers with
 * its session id, and later status, metric, pong and info calls find it through the session's
 * UserData. A one-second timer pings quiet running instances, marks them Busy and asks the UI to
 * reset them after a timeout; every MainForm call here is posted to the captured UI context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace LocalServiceContainer
{
    class ServiceManager: EasyGame.ServiceBase, EasyGame.IServiceManagerImpl
    {
        /// <summary>
        /// Keyed by class name; a duplicate name makes Add throw, which Load catches and logs.
        /// </summary>
        Dictionary<string, EasyGame.ServiceClassData> _serviceClasses = new Dictionary<string, EasyGame.ServiceClassData>();
        Dictionary<string, ServiceConfig.ServiceConfigData> ServiceConfigs = new Dictionary<string, ServiceConfig.ServiceConfigData>();
        /// <summary>
        /// Running instances keyed by instance name; read by the timer and by the network
        /// callbacks.
        /// </summary>
        Dictionary<string, ServiceInstance> _services = new Dictionary<string, ServiceInstance>();
        /// <summary>
        /// All MainForm calls are posted through this context so they run on the thread it belongs
        /// to.
        /// </summary>
        SynchronizationContext UIContext;
        public ServiceManager(SynchronizationContext uiContext) : base(EasyGame.ProtocolFlag.Default)
        {
            UIContext = uiContext;
            // Registers OnUpdate with a 1000 ms timer on the service context, which drives the
            // liveness checks.
            Context.SetTimer(1000, OnUpdate);
            
        }


        /// <summary>
        /// Interval is the time since the last sign of life: registration, pong or metric upload.
        /// For a Running service, at 1600 ms it is only pinged; at 3100 ms it is pinged, logged and
        /// marked Busy. With AutoResetServiceTimeout 30, a Busy service quiet for over 30000 ms is
        /// reset. The Busy check runs before the Running check, so a service marked Busy in this
        /// tick is tested for reset from the next tick.
        /// </summary>
        public void OnUpdate()
        {
            var config = EasyGame.Configuration<AppSetting>.AppSettings;
            var resetTimeout = config.AutoResetServiceTimeout;
            foreach (var service in _services.Values)
            {
                var interval = System.Environment.TickCount - service.LastUpdate;
                // The timeout is in seconds; zero or less turns automatic reset off.
                if(service.Status == EasyGame.ServiceStatus.Busy && resetTimeout > 0 && interval > resetTimeout*1000)
                {
                    EasyGame.Log.Warning("the service[{0}] is blocking over {1} seconds...Try to reset the main loop.", service.Name, interval/1000);
                    UIContext.Post(name => MainForm.ResetService((string)name), service.Name);
                    // Restarting the clock stops the reset being posted again on the next tick;
                    // another full timeout must pass first.
                    service.LastUpdate = System.Environment.TickCount;
                }
                if (service.Status == EasyGame.ServiceStatus.Running)
                {
                    if (interval > 3000)
                    {
                        EasyGame.IServiceManagerEventProxy.Ping(service.Connection, System.Environment.TickCount);
                        EasyGame.Log.Info("the service[{0}] is blocking {1} ms...", service.Name, interval);
                        service.Status = EasyGame.ServiceStatus.Busy;
                        // The lambda reads Status when it runs on the UI thread, not when it is
                        // posted.
                        UIContext.Post(_ =>
                            MainForm.UpdateServiceStatus(service.Name, service.Status.ToString()), null);
                    }
                    else if(interval > 1500)
                    {
                        EasyGame.IServiceManagerEventProxy.Ping(service.Connection, System.Environment.TickCount);
                    }
                }
            }
        }
        private void LoadServiceConfigs(XmlNodeList cfgs)
        {
            for (int i = 0; i < cfgs.Count; i++)
            {
                // Each element is parsed by the config type itself; Add throws on a duplicate
                // config name.
                var item = new ServiceConfig.ServiceConfigData(cfgs.Item(i));
                ServiceConfigs.Add(item.Name, item);
            }
        }

        /// <summary>
        /// Returns a new list, so later changes to the config map do not alter it.
        /// </summary>
        public List<string> AllConfigNames { get { return ServiceConfigs.Keys.ToList(); } }
        private void LoadServiceClasses(XmlNodeList classes)
        {
            for (int i = 0; i < classes.Count; i++)
            {
                var item = new EasyGame.ServiceClassData();
                // Fills the object's fields from the XML element.
                EasyGame.Util.LoadObjectFromXML(item, classes.Item(i));
                _serviceClasses.Add(item.Name, item);
                EasyGame.Log.Debug("Load service class: {0}",item.Name);
            }
        }

        /// <summary>
        /// Closes each instance and saves its panel, then clears the map so the same instance names
        /// can be added again by a later LaunchConfig.
        /// </summary>
        internal void CloseAllServices()
        {
            foreach (var service in _services)
            {
                service.Value.Close();
                service.Value.Pannel.SaveFile();
            }
            _services.Clear();
        }

        /// <summary>
        /// Closes the base service first, then each instance with its panel; unlike
        /// CloseAllServices the map is left filled.
        /// </summary>
        public override void Close()
        {
            base.Close();
            foreach (var name in _services.Keys)
            {
                var service = _services[name];
                service.Close();
                service.Pannel.SaveFile();
            }
        }

        public void SendCmd(string serviceName, string cmd)
        {
            // An unknown service name is ignored without error.
            if (!_services.ContainsKey(serviceName)) return;

            _services[serviceName].RunCmd(cmd);
        }

        /// <summary>
        /// Classes load before configs, so an error in the classes leaves no configs loaded; items
        /// added before a failure stay. Errors such as a missing file or a duplicate name are
        /// logged, not thrown.
        /// </summary>
        internal void Load()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(@"ServiceConfig.xml");
                var elements = doc.DocumentElement.SelectNodes("ServiceClasses/e");
                LoadServiceClasses(elements);
                var eConfigs = doc.DocumentElement.SelectNodes("Configs/e");
                LoadServiceConfigs(eConfigs);
            }
            catch(Exception ex)
            {
                EasyGame.Log.Error("Load ServiceConfig.xml failed! error: {0}\nStack Track:{1}", ex.Message,ex.StackTrace);
            }
        }




        public override void OnConnection(EasyGame.Session client)
        {
            if(client.Endpoint != null)
                EasyGame.Log.Info("New Connection: ip={0} serivce:{1}",client.Endpoint.Address, client.ServiceType.Name);
        }

        public override void OnDisconnection(EasyGame.Session client)
        {
           
            // Sessions that never registered have no UserData and are ignored; an instance in
            // Shutdown status is expected to close, so the UI is not told.
            if(client.UserData != null)
            {
                if(client.UserData is ServiceInstance)
                {
                    var instance = client.UserData as ServiceInstance;
                    if(instance.Status == EasyGame.ServiceStatus.Shutdown)
                    {
                        return;
                    }
                    EasyGame.Log.Info("service[{0}] disconnected.", instance.Name);
                    UIContext.Post(name => MainForm.ServiceDisconnect((string)name), instance.Name);
                }
            }
        }

        internal void LaunchConfig(string name)
        {
            // Throws for an unknown config or service class name; a duplicate instance name throws
            // in Add after earlier instances of the loop have already started.
            var config = ServiceConfigs[name];
            foreach(var inst in config.Instances)
            {
                var service = new ServiceInstance(_serviceClasses[inst.ServiceClass], inst, MainForm);
                _services.Add(service.Name, service);
                // Starts the service.
                service.Start();   //启动服务
            }
                
        }

        public MainFrame MainForm { get; set; }
        EasyGame.TcpServiceHolder _holder;

        internal void Start(MainFrame mainFrame)
        {
            var appSetting = EasyGame.Configuration<AppSetting>.AppSettings;
            MainForm = mainFrame;
            _holder = new EasyGame.TcpServiceHolder(this);
            _holder.Start(new EasyGame.ServiceStartInfo() { IpAddress = appSetting.ServerManagerIP, Port = appSetting.ServerManagerPort });
        }




        /// <summary>
        /// Called by a launched process: its session id must match an instance in Starting status,
        /// otherwise error -4 or -5 is thrown to the caller. On success the session and instance
        /// are linked both ways through UserData and Connection, which the later callbacks and
        /// pings depend on, and the instance name is returned. A non-null UserData is only logged
        /// and then overwritten.
        /// </summary>
        string EasyGame.IServiceManagerImpl.RegisterService(EasyGame.Session session, string sessionId, EasyGame.MetricSampleDescData[] items)
        {
            if(session.UserData != null)
            {
                EasyGame.Log.Error("RegisterService: UserData is not null!");
            }
            var service = _services.Values.FirstOrDefault(s => s.SessionId == sessionId);
            if(service == null)
            {
                EasyGame.Log.Error("unknown service session: {0}!", sessionId);
                throw new EasyGame.ServiceException(-4, "invalid sessionId");
            }
            if(service.Status != EasyGame.ServiceStatus.Starting)
            {
                EasyGame.Log.Error("the service status is: {0}", service.Status);
                throw new EasyGame.ServiceException(-5, "service status error");
            }
            service.IP = session.Endpoint.Address.ToString();
            service.Connection = session.Connection;
            session.UserData = service;
            service.LastUpdate = System.Environment.TickCount;
            service.StartTime = DateTime.Now;
            if (items == null)
                service.MetricDesc = new Dictionary<int, EasyGame.MetricSampleDescData>();
            else
                service.MetricDesc = items.ToDictionary(i => i.Item);
            EasyGame.Log.Info("RegisterService name:{0}", service.Name);
            UIContext.Post(s => MainForm.UpdateServiceInfo((ServiceInstance)s), service);
            return service.Name;
        }

        void EasyGame.IServiceManagerImpl.UpdateStatus(EasyGame.Session session, EasyGame.ServiceStatus status)
        {
            var service = session.UserData as ServiceInstance;
            // The reported status replaces the local one, including a Busy set by the timer.
            service.Status = status;
            UIContext.Post(s => MainForm.UpdateServiceInfo((ServiceInstance)s), service);
        }

        void EasyGame.IServiceManagerImpl.UploadMetricData(EasyGame.Session session, DateTime timestamp, EasyGame.MetricSampleData[] dataSet)
        {
            var service = session.UserData as ServiceInstance;
            if (service == null) return;
            // A metric upload counts as a sign of life, so it also clears Busy and restarts the
            // timer's clock.
            if (service.Status == EasyGame.ServiceStatus.Busy) service.Status = EasyGame.ServiceStatus.Running;
            service.LastUpdate = System.Environment.TickCount;
            service.MetricSamples = dataSet;
            UIContext.Post(s => MainForm.UpdateServiceInfo((ServiceInstance)s), service);
        }

        /// <summary>
        /// Tick is the value the timer sent in Ping, so now minus tick is the round trip; over 100
        /// ms it is logged when clearing Busy.
        /// </summary>
        void EasyGame.IServiceManagerImpl.Pong(EasyGame.Session session, int tick)
        {
            var service = session.UserData as ServiceInstance;
            if (service == null) return;
            if(service.Status == EasyGame.ServiceStatus.Busy)
            {
                service.Status = EasyGame.ServiceStatus.Running;
                if (System.Environment.TickCount - tick > 100)
                    EasyGame.Log.Warning("the service[{0}] blocked {1} milli-seconds.", service.Name, System.Environment.TickCount - tick);
            }
            service.LastUpdate = System.Environment.TickCount;
  
        }

        void EasyGame.IServiceManagerImpl.ConsoleLog(EasyGame.Session session, EasyGame.LogLevel level, DateTime logTime, string message)
        {
            EasyGame.Log.Info("Console log: level:{0} message:{1}", level, message);
        }

        void EasyGame.IServiceManagerImpl.UpdateCustumInfo(EasyGame.Session session, string info)
        {
            var service = session.UserData as ServiceInstance;
            if (service == null) return;
            service.CustomInfo = info;
            UIContext.Post(s => MainForm.UpdateServiceInfo((ServiceInstance)s), service);
        }

        EasyGame.ServiceInfo EasyGame.IServiceManagerImpl.GetServiceInfo(EasyGame.Session session, string serviceName)
        {
            // Error code -3 for a name not in the instance map.
            if (!_services.ContainsKey(serviceName)) throw new EasyGame.ServiceException(-3, "the service is not exist!");
            return _services[serviceName].ToServiceInfo();
        }

        EasyGame.ServiceInfo[] EasyGame.IServiceManagerImpl.GetServicesInfo(EasyGame.Session session, string prefix)
        {
            // Prefix match on instance names; an empty prefix returns all instances.
            return _services.Values.Where(s=>s.Name.StartsWith(prefix)).Select(s=>s.ToServiceInfo()).ToArray();
        }

        /// <summary>
        /// Sends to every instance except the sender, compared by reference; a sender that never
        /// registered sends nothing.
        /// </summary>
        void EasyGame.IServiceManagerImpl.Broadcast(EasyGame.Session session, string subject, string body)
        {
            var src = session.UserData as ServiceInstance;
            if (src == null) return;
            foreach(var dest in _services.Values)
            {
                if(dest!=src)
                EasyGame.IServiceManagerEventProxy.OnBroadcastMessage(dest.Connection, src.Name, subject,body);
            }
        }

      
    }
    
}
