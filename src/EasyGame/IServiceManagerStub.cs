/*
 * Server-side dispatcher for the IServiceManager calls: the constructor maps each numeric method
 * id to a private handler, and each handler reads its arguments from the BinaryStreamReader in
 * wire order, forwards them with the caller's Session to the IServiceManagerImpl given at
 * construction, and records elapsed time in PerfStatistic. Six calls are one-way: they write
 * nothing back and only log handler exceptions. GetServiceInfo, GetServicesInfo and
 * RegisterService first read an rpcId and always write a reply on the session's connection,
 * carrying either the result or an error code and message.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;

namespace EasyGame
{
	public class IServiceManagerStub : StubBase
	{
		/// <summary>
		/// Receives every decoded call; assigned once in the constructor and never replaced.
		/// </summary>
		private IServiceManagerImpl _handler;

		public IServiceManagerStub(IServiceManagerImpl serviceHandler) : base(1)
		{
			SerializeExtension.init();
			this._handler = serviceHandler;
			// Each registration pairs a wire method id with its decoder; the id is also the suffix
			// of the handler's name, e.g. id 5 goes to UploadMetricData_5.
			AddMethodDispatcher(9, Broadcast_9);
			AddMethodDispatcher(4, ConsoleLog_4);
			AddMethodDispatcher(7, GetServiceInfo_7);
			AddMethodDispatcher(8, GetServicesInfo_8);
			AddMethodDispatcher(3, Pong_3);
			AddMethodDispatcher(1, RegisterService_1);
			AddMethodDispatcher(6, UpdateCustumInfo_6);
			AddMethodDispatcher(2, UpdateStatus_2);
			AddMethodDispatcher(5, UploadMetricData_5);
		}

		private void Broadcast_9(ISession __session, BinaryStreamReader __reader)
		{
			 // Timing starts before decoding, so the recorded figure covers argument reads, debug
			 // logging and the handler call.
			 TimeCounter tc = TimeCounter.BeginNew();

			System.String subject;
			// Arguments must be read in the order the caller wrote them; swapping these two reads
			// would hand the body's text to subject.
			__reader.Read(out subject);
			System.String body;
			__reader.Read(out body);
			Log.Debug("Request({0}): Broadcast subject={1}, body={2}", __session.ID, subject, body);

			// One-way call: no reply is written, so a handler exception is only logged and does
			// not leave this method.
			try
			{
				_handler.Broadcast(
					(Session)(__session.GetSession()),
					 subject, 
					 body);
			}
			catch(Exception e)
			{
				Log.Error("\tInternal error. sessionId:{0} error message:{1}\n{2}", __session.ID,e.Message, e.StackTrace);
			}
			PerfStatistic.AddItem("IServiceManager.Broadcast",(int)tc.End());
		}

		private void ConsoleLog_4(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();

			// The level travels as an int and is cast without a range check, so a number outside
			// LogLevel's members reaches the handler unchanged.
			EasyGame.LogLevel level = (EasyGame.LogLevel)__reader.ReadInt();
			System.DateTime logTime;
			__reader.Read(out logTime);
			System.String message;
			__reader.Read(out message);
			Log.Debug("Request({0}): ConsoleLog level={1}, logTime={2}, message={3}", __session.ID, Log.FormatObjectLazy(level), Log.FormatObjectLazy(logTime), message);

			try
			{
				_handler.ConsoleLog(
					(Session)(__session.GetSession()),
					 level, 
					 logTime, 
					 message);
			}
			catch(Exception e)
			{
				Log.Error("\tInternal error. sessionId:{0} error message:{1}\n{2}", __session.ID,e.Message, e.StackTrace);
			}
			PerfStatistic.AddItem("IServiceManager.ConsoleLog",(int)tc.End());
		}

		private void GetServiceInfo_7(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();
			BinaryStreamWriter __writer = new BinaryStreamWriter();

			System.String serviceName;
			// The rpcId precedes the arguments and is echoed back in the reply header.
			int rpcId = __reader.ReadInt();
			__reader.Read(out serviceName);
			Log.Debug("Request({0}, r{1}): GetServiceInfo serviceName={2}", __session.ID, rpcId, serviceName);
			// The header (-1, then the rpcId) is written before the handler runs, so the success
			// path and both error paths all append after it.
			__writer.Write(-1);
			__writer.Write(rpcId);

			try
			{
				EasyGame.ServiceInfo ret =
				_handler.GetServiceInfo(
					(Session)(__session.GetSession()),
					 serviceName);

				// 0 goes ahead of the result only when the handler returns; if it throws,
				// WriteErrorReply appends the code and message instead.
				__writer.Write(0);
				Log.Debug("Reply({0}, r{1}) {2}", __session.ID, rpcId, Log.FormatObjectLazy(ret));
				__writer.Write(ret);
			}
			catch(ServiceException e)
			{
				// A ServiceException carries a code and message chosen by the handler and is
				// logged at debug level; any other exception is logged as an error and reported
				// only as code -1 with a fixed message.
				Log.Debug("\tRequest({0}, r{1}) error:{2} message:{3}", __session.ID, rpcId, e.ErrCode, e.Message);
				WriteErrorReply(__writer, e.ErrCode, e.Message);
			}
			catch(Exception e)
			{
				Log.Error("\tRequest({1}, r{0}) internal error: {2}\n{3}", rpcId, __session.ID, e.Message, e.StackTrace);
				WriteErrorReply(__writer, -1, "generic service error.");
			}
			PerfStatistic.AddItem("IServiceManager.GetServiceInfo",(int)tc.End());
			// The reply is sent after the timing is recorded, so the network write is not in the
			// statistic; only the first Position bytes of the buffer are sent.
			__session.Connection.Write(__writer.Buffer, __writer.Position);
		}

		private void GetServicesInfo_8(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();
			BinaryStreamWriter __writer = new BinaryStreamWriter();

			System.String prefix;
			// Same layout as GetServiceInfo: rpcId first, then the prefix string.
			int rpcId = __reader.ReadInt();
			__reader.Read(out prefix);
			Log.Debug("Request({0}, r{1}): GetServicesInfo prefix={2}", __session.ID, rpcId, prefix);
			__writer.Write(-1);
			__writer.Write(rpcId);

			try
			{
				EasyGame.ServiceInfo[] ret =
				_handler.GetServicesInfo(
					(Session)(__session.GetSession()),
					 prefix);

				__writer.Write(0);
				Log.Debug("Reply({0}, r{1}) {2}", __session.ID, rpcId, Log.FormatObjectLazy(ret));
				// The whole array is written as one value.
				__writer.Write(ret);
			}
			catch(ServiceException e)
			{
				Log.Debug("\tRequest({0}, r{1}) error:{2} message:{3}", __session.ID, rpcId, e.ErrCode, e.Message);
				WriteErrorReply(__writer, e.ErrCode, e.Message);
			}
			catch(Exception e)
			{
				Log.Error("\tRequest({1}, r{0}) internal error: {2}\n{3}", rpcId, __session.ID, e.Message, e.StackTrace);
				WriteErrorReply(__writer, -1, "generic service error.");
			}
			PerfStatistic.AddItem("IServiceManager.GetServicesInfo",(int)tc.End());
			__session.Connection.Write(__writer.Buffer, __writer.Position);
		}

		private void Pong_3(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();

			System.Int32 tick;
			__reader.Read(out tick);
			Log.Debug("Request({0}): Pong tick={1}", __session.ID, tick);

			try
			{
				_handler.Pong(
					(Session)(__session.GetSession()),
					 tick);
			}
			catch(Exception e)
			{
				Log.Error("\tInternal error. sessionId:{0} error message:{1}\n{2}", __session.ID,e.Message, e.StackTrace);
			}
			PerfStatistic.AddItem("IServiceManager.Pong",(int)tc.End());
		}

		private void RegisterService_1(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();
			BinaryStreamWriter __writer = new BinaryStreamWriter();

			System.String serviceName;
			EasyGame.MetricSampleDescData[] monitorDescription;
			// Wire order is rpcId, serviceName, then the monitor description array.
			int rpcId = __reader.ReadInt();
			__reader.Read(out serviceName);
			__reader.Read(out monitorDescription);
			Log.Debug("Request({0}, r{1}): RegisterService sessionId={2}, monitorDescription={3}", __session.ID, rpcId, serviceName, Log.FormatObjectLazy(monitorDescription));
			__writer.Write(-1);
			__writer.Write(rpcId);

			try
			{
				System.String ret =
				_handler.RegisterService(
					(Session)(__session.GetSession()),
					 serviceName, 
					 monitorDescription);

				__writer.Write(0);
				Log.Debug("Reply({0}, r{1}) {2}", __session.ID, rpcId, ret);
				// The handler's string result is the whole reply payload after the 0.
				__writer.Write(ret);
			}
			catch(ServiceException e)
			{
				Log.Debug("\tRequest({0}, r{1}) error:{2} message:{3}", __session.ID, rpcId, e.ErrCode, e.Message);
				WriteErrorReply(__writer, e.ErrCode, e.Message);
			}
			catch(Exception e)
			{
				Log.Error("\tRequest({1}, r{0}) internal error: {2}\n{3}", rpcId, __session.ID, e.Message, e.StackTrace);
				WriteErrorReply(__writer, -1, "generic service error.");
			}
			PerfStatistic.AddItem("IServiceManager.RegisterService",(int)tc.End());
			__session.Connection.Write(__writer.Buffer, __writer.Position);
		}

		private void UpdateCustumInfo_6(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();

			System.String info;
			__reader.Read(out info);
			Log.Debug("Request({0}): UpdateCustumInfo info={1}", __session.ID, info);

			try
			{
				_handler.UpdateCustumInfo(
					(Session)(__session.GetSession()),
					 info);
			}
			catch(Exception e)
			{
				Log.Error("\tInternal error. sessionId:{0} error message:{1}\n{2}", __session.ID,e.Message, e.StackTrace);
			}
			PerfStatistic.AddItem("IServiceManager.UpdateCustumInfo",(int)tc.End());
		}

		private void UpdateStatus_2(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();

			// Read as an int and cast without a range check, like ConsoleLog's level.
			EasyGame.ServiceStatus status = (EasyGame.ServiceStatus)__reader.ReadInt();
			Log.Debug("Request({0}): UpdateStatus status={1}", __session.ID, Log.FormatObjectLazy(status));

			try
			{
				_handler.UpdateStatus(
					(Session)(__session.GetSession()),
					 status);
			}
			catch(Exception e)
			{
				Log.Error("\tInternal error. sessionId:{0} error message:{1}\n{2}", __session.ID,e.Message, e.StackTrace);
			}
			PerfStatistic.AddItem("IServiceManager.UpdateStatus",(int)tc.End());
		}

		private void UploadMetricData_5(ISession __session, BinaryStreamReader __reader)
		{
			 TimeCounter tc = TimeCounter.BeginNew();

			System.DateTime time;
			// This call writes no request line to the debug log; the time and sample array go
			// straight to the handler.
			__reader.Read(out time);
			EasyGame.MetricSampleData[] data;
			__reader.Read(out data);

			try
			{
				_handler.UploadMetricData(
					(Session)(__session.GetSession()),
					 time, 
					 data);
			}
			catch(Exception e)
			{
				Log.Error("\tInternal error. sessionId:{0} error message:{1}\n{2}", __session.ID,e.Message, e.StackTrace);
			}
			PerfStatistic.AddItem("IServiceManager.UploadMetricData",(int)tc.End());
		}
	}
}
