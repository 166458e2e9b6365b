/*
 * Hosts a service over TCP. Start binds a listener whose accept thread hands each client to Serve,
 * which gives the client a Session with the next id and its own reader thread. That thread reads
 * frames until the connection ends, checks the leading stub id, and lets the stub route the frame
 * by method id to a handler that reads the remaining fields. Connecting, each frame, disconnecting
 * and SetTimer callbacks all lock the service's Context, so they run one at a time.
 * ServiceBase.Close runs the actions gathered in Context, and IServiceManagerEventProxy builds the
 * frames that go the other way.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EasyGame
{
	public class ServiceException : Exception
	{
		public int ErrCode;

		public ServiceException(int code, string message) : base(message) { ErrCode = code; }
	}

	public interface ISession
	{
		int ID { get; }
		Connection Connection { get; }
		object GetSession();
	}

	public class Session : ISession
	{
		public int ID { get; set; }
		public Connection Connection { get; set; }
		public IPEndPoint Endpoint;
		public Type ServiceType;
		public object UserData;

		public object GetSession() { return this; }
	}

	public class StubBase
	{
		public readonly int ID;
		/// <summary>
		/// One handler per method id; registering the same id again replaces the earlier handler.
		/// </summary>
		readonly Dictionary<int, Action<ISession, BinaryStreamReader>> _methods = new Dictionary<int, Action<ISession, BinaryStreamReader>>();

		public StubBase(int id) { ID = id; }

		protected void AddMethodDispatcher(int methodId, Action<ISession, BinaryStreamReader> handler) { _methods[methodId] = handler; }

		/// <summary>
		/// Writes only the error tail of a reply; the -1 and the rpcId that open the reply must
		/// already be in the writer.
		/// </summary>
		protected void WriteErrorReply(BinaryStreamWriter writer, int code, string message)
		{
			writer.Write(code);
			writer.Write(message);
		}

		/// <summary>Hands a call, read past its stub id, to the handler of its method id.</summary>
		public void Dispatch(ISession session, BinaryStreamReader reader)
		{
			int methodId = reader.ReadInt();
			Action<ISession, BinaryStreamReader> handler;
			// An unknown method is only logged: its fields stay unread and no reply goes back.
			if (_methods.TryGetValue(methodId, out handler)) handler(session, reader);
			else Log.Warning("Request({0}): unknown method {1} of stub {2}", session.ID, methodId, ID);
		}
	}

	public enum ProtocolFlag { Default }

	public class ServiceContext
	{
		internal readonly List<Action> CloseActions = new List<Action>();

		/// <summary>Calls callback every ms milliseconds, never while a handler of the service runs.</summary>
		public void SetTimer(int ms, Action callback)
		{
			// The timer fires on the thread pool after ms and then every ms. Locking the context,
			// which is the same object the holder locks around handlers, makes a tick wait for any
			// running handler. The catch keeps a failing callback from escaping on a pool thread.
			var timer = new Timer(_ =>
			{
				lock (this)
				{
					try { callback(); }
					catch (Exception e) { Log.Error("timer error: {0}\n{1}", e.Message, e.StackTrace); }
				}
			}, null, ms, ms);
			CloseActions.Add(timer.Dispose);
		}
	}

	public class ServiceBase
	{
		public readonly ServiceContext Context = new ServiceContext();

		public ServiceBase(ProtocolFlag flag) { }

		public virtual void OnConnection(Session client) { }
		public virtual void OnDisconnection(Session client) { }

		public virtual void Close()
		{
			foreach (var close in Context.CloseActions) close();
		}
	}

	public class ServiceStartInfo
	{
		public string IpAddress;
		public int Port;
	}

	/// <summary>Listens for a service and runs its stub, its connection and disconnection handlers and
	/// its timers one at a time.</summary>
	public class TcpServiceHolder
	{
		readonly ServiceBase _service;
		readonly StubBase _stub;
		int _lastSessionId;

		public TcpServiceHolder(ServiceBase service)
		{
			_service = service;
			// The service must implement IServiceManagerImpl, or this cast throws.
			_stub = new IServiceManagerStub((IServiceManagerImpl)service);
		}

		public void Start(ServiceStartInfo info)
		{
			var listener = new TcpListener(IPAddress.Parse(info.IpAddress), info.Port);
			listener.Start();
			// Stopping the listener makes AcceptTcpClient throw, and the empty catch below takes
			// that as the end of the accept loop.
			_service.Context.CloseActions.Add(listener.Stop);
			Log.Info("listening on {0}:{1}", info.IpAddress, info.Port);
			new Thread(() =>
			{
				// Serve starts its own thread and returns at once, so one slow client never holds
				// up accepting the next.
				try { while (true) Serve(listener.AcceptTcpClient()); }
				catch (Exception) { } // the listener was stopped
			}) { IsBackground = true }.Start();
		}

		void Serve(TcpClient client)
		{
			var connection = new Connection(client);
			var session = new Session { ID = Interlocked.Increment(ref _lastSessionId), Connection = connection, Endpoint = connection.Endpoint, ServiceType = _service.GetType() };
			new Thread(() =>
			{
				lock (_service.Context) _service.OnConnection(session);
				BinaryStreamReader frame;
				while ((frame = connection.ReadFrame()) != null)
				{
					lock (_service.Context)
					{
						try
						{
							int stubId = frame.ReadInt();
							if (stubId == _stub.ID) _stub.Dispatch(session, frame);
							else Log.Warning("Request({0}): unknown stub {1}", session.ID, stubId);
						}
						catch (Exception e)
						{
							// A frame that reads past its end or fails in a handler is logged and
							// dropped; the connection stays open for the next frame.
							Log.Error("Request({0}): malformed frame: {1}", session.ID, e.Message);
						}
					}
				}
				// ReadFrame has returned null, so the peer is gone; the disconnect handler still
				// runs under the lock before the socket is closed.
				lock (_service.Context) _service.OnDisconnection(session);
				connection.Close();
			}) { IsBackground = true }.Start();
		}
	}

	public interface IServiceManagerImpl
	{
		string RegisterService(Session session, string sessionId, MetricSampleDescData[] monitorDescription);
		void UpdateStatus(Session session, ServiceStatus status);
		void Pong(Session session, int tick);
		void ConsoleLog(Session session, LogLevel level, DateTime logTime, string message);
		void UploadMetricData(Session session, DateTime time, MetricSampleData[] data);
		void UpdateCustumInfo(Session session, string info);
		ServiceInfo GetServiceInfo(Session session, string serviceName);
		ServiceInfo[] GetServicesInfo(Session session, string prefix);
		void Broadcast(Session session, string subject, string body);
	}

	/// <summary>The events that the manager sends to a service (interface id 1).</summary>
	public static class IServiceManagerEventProxy
	{
		static BinaryStreamWriter Event(int eventId)
		{
			var writer = new BinaryStreamWriter();
			writer.Write(1);
			writer.Write(eventId);
			return writer;
		}

		public static void Ping(Connection connection, int tick)
		{
			var writer = Event(1);
			writer.Write(tick);
			// Buffer is the writer's whole backing array, so Position bounds the bytes sent; a
			// null connection sends nothing.
			connection?.Write(writer.Buffer, writer.Position);
		}

		public static void OnBroadcastMessage(Connection connection, string source, string subject, string body)
		{
			var writer = Event(2);
			writer.Write(source);
			writer.Write(subject);
			writer.Write(body);
			connection?.Write(writer.Buffer, writer.Position);
		}
	}
}
