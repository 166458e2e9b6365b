/*
 * Round-trips nulls, a DateTime and record arrays through one frame over a loopback TCP
 * connection, reads them back in write order, then expects a null frame once the client closes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using EasyGame;
using Xunit;

public class WireTests
{
	[Fact]
	public void FrameCrossesLoopbackConnection()
	{
		SerializeExtension.init();
		// Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var client = new Connection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
		var server = new Connection(listener.AcceptTcpClient());
		var time = new DateTime(2026, 12, 13, 21, 0, 0, DateTimeKind.Local);

		var writer = new BinaryStreamWriter();
		// The null string here and the null array below are expected to come back as null.
		writer.Write((string)null);
		writer.Write(time);
		writer.Write(new[] { new ServiceInfo { Name = "a", IP = null, Status = ServiceStatus.Busy, StartTime = time, CustomInfo = "c" } });
		writer.Write(new[] { new MetricSampleDescData { Item = 1, Name = "uptime" } });
		writer.Write(new[] { new MetricSampleData { Item = 2, Value = 1.5 } });
		writer.Write((MetricSampleData[])null);
		// Only the first Position bytes of the buffer are sent.
		client.Write(writer.Buffer, writer.Position);

		var reader = server.ReadFrame();
		string text; DateTime readTime; ServiceInfo[] infos; MetricSampleDescData[] descs; MetricSampleData[] samples, none;
		reader.Read(out text);
		reader.Read(out readTime);
		reader.Read(out infos);
		reader.Read(out descs);
		reader.Read(out samples);
		reader.Read(out none);
		Assert.Null(text);
		Assert.Equal(time, readTime);
		// The expected text embeds time through its default ToString, so it follows the current
		// culture.
		Assert.Equal("{Name=a, IP=null, Status=Busy, StartTime=" + time + ", CustomInfo=c}", Log.FormatObjectLazy(infos[0]).ToString());
		Assert.Equal("uptime", descs[0].Name);
		Assert.Equal(1.5, samples[0].Value);
		Assert.Null(none);

		client.Close();
		Assert.Null(server.ReadFrame());
		listener.Stop();
	}
}
