using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EasyGame
{
	// Frame layout: a 4-byte length, then the body. A call: stub id, method id, then the fields in the
	// order the stub reads them (rpcId first where a reply is sent). A reply: -1, rpcId, then 0 and the
	// result, or the error code and message. An event from the manager to a service: the interface id,
	// the event id (1 Ping, 2 OnBroadcastMessage), then its fields. A string or an array is null when
	// its length is -1.
	public class BinaryStreamWriter
	{
		readonly MemoryStream _stream = new MemoryStream();
		readonly BinaryWriter _writer;

		public BinaryStreamWriter() { _writer = new BinaryWriter(_stream); }

		public byte[] Buffer { get { return _stream.GetBuffer(); } }
		public int Position { get { return (int)_stream.Position; } }

		public void Write(int value) { _writer.Write(value); }
		public void Write(double value) { _writer.Write(value); }
		public void Write(DateTime value) { _writer.Write(value.ToBinary()); }

		public void Write(string value)
		{
			_writer.Write(value == null ? -1 : value.Length);
			if (value != null) _writer.Write(value.ToCharArray());
		}

		public void Write<T>(T value) { SerializeExtension.Writers[typeof(T)](this, value); }

		public void Write<T>(T[] values)
		{
			Write(values == null ? -1 : values.Length);
			if (values != null) foreach (var v in values) Write(v);
		}
	}

	public class BinaryStreamReader
	{
		readonly BinaryReader _reader;

		public BinaryStreamReader(byte[] frame) { _reader = new BinaryReader(new MemoryStream(frame)); }

		public int ReadInt() { return _reader.ReadInt32(); }
		public void Read(out int value) { value = _reader.ReadInt32(); }
		public void Read(out double value) { value = _reader.ReadDouble(); }
		public void Read(out DateTime value) { value = DateTime.FromBinary(_reader.ReadInt64()); }

		public void Read(out string value)
		{
			int length = ReadInt();
			value = length < 0 ? null : new string(_reader.ReadChars(length));
		}

		public void Read<T>(out T value) { value = (T)SerializeExtension.Readers[typeof(T)](this); }

		public void Read<T>(out T[] values)
		{
			int length = ReadInt();
			values = length < 0 ? null : new T[length];
			for (int i = 0; i < length; i++) Read(out values[i]);
		}
	}

	/// <summary>How each data type is written and read; the writer and reader look types up here.</summary>
	public static class SerializeExtension
	{
		internal static readonly Dictionary<Type, Action<BinaryStreamWriter, object>> Writers = new Dictionary<Type, Action<BinaryStreamWriter, object>>();
		internal static readonly Dictionary<Type, Func<BinaryStreamReader, object>> Readers = new Dictionary<Type, Func<BinaryStreamReader, object>>();

		static void Register<T>(Action<BinaryStreamWriter, T> write, Func<BinaryStreamReader, T> read)
		{
			lock (Writers)
			{
				Writers[typeof(T)] = (w, v) => write(w, (T)v);
				Readers[typeof(T)] = r => read(r);
			}
		}

		public static void init()
		{
			Register<ServiceInfo>((w, v) => { w.Write(v.Name); w.Write(v.IP); w.Write((int)v.Status); w.Write(v.StartTime); w.Write(v.CustomInfo); },
				r => { var v = new ServiceInfo(); r.Read(out v.Name); r.Read(out v.IP); v.Status = (ServiceStatus)r.ReadInt(); r.Read(out v.StartTime); r.Read(out v.CustomInfo); return v; });
			Register<MetricSampleDescData>((w, v) => { w.Write(v.Item); w.Write(v.Name); },
				r => { var v = new MetricSampleDescData(); r.Read(out v.Item); r.Read(out v.Name); return v; });
			Register<MetricSampleData>((w, v) => { w.Write(v.Item); w.Write(v.Value); },
				r => { var v = new MetricSampleData(); r.Read(out v.Item); r.Read(out v.Value); return v; });
		}
	}

	/// <summary>One TCP socket carrying length-prefixed frames, for the server and a client alike.</summary>
	public class Connection
	{
		readonly TcpClient _client;
		readonly NetworkStream _stream;

		public Connection(TcpClient client) { _client = client; _stream = client.GetStream(); }
		public Connection(string ip, int port) : this(new TcpClient(ip, port)) { }

		public IPEndPoint Endpoint { get { return (IPEndPoint)_client.Client.RemoteEndPoint; } }

		/// <summary>Sends one frame; a failed write is logged and dropped.</summary>
		public void Write(byte[] buffer, int count)
		{
			try
			{
				lock (_stream)
				{
					_stream.Write(BitConverter.GetBytes(count), 0, 4);
					_stream.Write(buffer, 0, count);
				}
			}
			catch (Exception e)
			{
				Log.Warning("write to a closed connection dropped: {0}", e.Message);
			}
		}

		/// <summary>The next frame, or null once the connection has ended.</summary>
		public BinaryStreamReader ReadFrame()
		{
			var length = ReadBytes(4);
			var body = length == null ? null : ReadBytes(BitConverter.ToInt32(length, 0));
			return body == null ? null : new BinaryStreamReader(body);
		}

		byte[] ReadBytes(int count)
		{
			var data = new byte[count];
			try
			{
				for (int read = 0, n; read < count; read += n)
					if ((n = _stream.Read(data, read, count - read)) == 0) return null;
			}
			catch (Exception)
			{
				return null;
			}
			return data;
		}

		public void Close() { _client.Close(); }
	}
}
