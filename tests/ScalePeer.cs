/*
 * Plays the scale for a driver under test: a loopback listener on a system-chosen port that
 * accepts the driver's connection, lets the test write what a scale would send and read what the
 * driver sends back, and queues each WeightUpdated event for the test to take in order. Provider
 * supplies the address the driver connects to.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using Xunit;

/// <summary>
/// Plays the scale in a test: a TcpListener on 127.0.0.1 that the driver connects to.
/// </summary>
internal sealed class ScalePeer : IDisposable
{
	private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
	private TcpClient m_client;
	private NetworkStream m_stream;
	public readonly BlockingCollection<WeightUpdatedEventArgs> Events = new BlockingCollection<WeightUpdatedEventArgs>();
	public ScaleDevice Scale;

	public ScalePeer()
	{
		m_listener.Start();
	}

	public DataProvider Provider()
	{
		return new DataProvider("127.0.0.1", ((IPEndPoint)m_listener.LocalEndpoint).Port);
	}

	public T Open<T>(T scale) where T : ScaleDevice
	{
		Scale = scale;
		// Subscribing before Open means events from data sent right after connecting are queued
		// too.
		scale.WeightUpdated += (sender, e) => Events.Add(e);
		Assert.Null(scale.Open());
		m_client = m_listener.AcceptTcpClient();
		m_stream = m_client.GetStream();
		// A 5 s timeout makes a read for bytes the driver never sends fail the test instead of
		// hanging it.
		m_stream.ReadTimeout = 5000;
		return scale;
	}

	public void Write(string text) { Write(Encoding.ASCII.GetBytes(text)); }

	public void Write(byte[] data) { m_stream.Write(data, 0, data.Length); }

	public byte[] Read(int count)
	{
		byte[] data = new byte[count];
		// Read may return fewer bytes than asked, so it loops until count bytes have arrived.
		for (int n = 0; n < count;) n += m_stream.Read(data, n, count - n);
		return data;
	}

	public string ReadText(int count) { return Encoding.ASCII.GetString(Read(count)); }

	public T Next<T>() where T : WeightUpdatedEventArgs
	{
		WeightUpdatedEventArgs e;
		Assert.True(Events.TryTake(out e, 5000), "no weight update");
		return Assert.IsType<T>(e);
	}

	public void Dispose()
	{
		if (Scale != null) Scale.Close();
		if (m_client != null) m_client.Close();
		m_listener.Stop();
	}
}
