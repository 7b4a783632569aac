/*
 * Tests the two plate recognition providers against a local HTTP listener that plays the service.
 * AnprServer answers every request with a settable status and body and records the path,
 * Authorization header and raw body of the latest request, which the tests inspect afterwards. The
 * provider addresses are static, so each test points them at its own server first.
 * PlateRecognizerCall spaces calls to the provider that refuses calls made too close together.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ANPRLib;
using OpenAlprApi.Client;
using Xunit;

/// <summary>
/// Plays the recognition service in a test: answers each request with the given status and body
/// and keeps what was asked.
/// </summary>
internal sealed class AnprServer : IDisposable
{
	private readonly HttpListener m_listener = new HttpListener();
	public readonly string Address;
	public int Status = 200;
	public string Body = "{\"results\":[]}";
	public string Path, Authorization, Request;

	public AnprServer()
	{
		// Port 0 makes the system pick a free port; the probe is stopped at once so that
		// HttpListener can take that port.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		m_listener.Prefixes.Add(Address + "/");
		m_listener.Start();
		// Serves one request at a time on a pool thread; GetContext throws once Dispose closes the
		// listener, which ends the loop.
		Task.Run(() =>
		{
			while (m_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = m_listener.GetContext(); }
				catch (Exception) { return; }
				Path = context.Request.Url.AbsolutePath;
				Authorization = context.Request.Headers["Authorization"];
				// ISO-8859-1 maps each byte to exactly one character, so binary parts of the
				// multipart body, such as image bytes, can be searched as text.
				Request = new StreamReader(context.Request.InputStream, Encoding.GetEncoding("ISO-8859-1")).ReadToEnd();
				byte[] body = Encoding.UTF8.GetBytes(Body);
				// Status and Body are read per request, so a test can change them between calls to
				// the same server.
				context.Response.StatusCode = Status;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		});
	}

	public void Dispose() { m_listener.Close(); }
}

public class AnprTests
{
	private static Image Picture() { return new Bitmap(40, 20); }

	[Fact]
	public async Task OpenAlprRecognizesAnImageSavedAsJpeg()
	{
		string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
		using (AnprServer server = new AnprServer())
		{
			Configuration.Default.BasePath = server.Address + "/v2";
			// Two results are sent; the assertions expect only the first to be used, and the
			// coordinate that has no y to be left out of the corners.
			server.Body = "{\"results\":[{\"plate\":\"ABC123\",\"confidence\":91.5,\"coordinates\":[{\"x\":1,\"y\":2},{\"x\":3},{\"x\":5,\"y\":6}]},{\"plate\":\"ZZZ9\"}]}";
			AnprResult result = await new OpenAlprApiProvider { ImagePath = folder }.RecognizeAsync(Picture());

			Assert.Null(result.Error);
			Assert.Equal("ABC123", result.PlateNumber);
			Assert.Equal(91.5m, result.Confidence);
			Assert.Equal(new[] { new Point(1, 2), new Point(5, 6) }, result.Coordinates);
			Assert.Equal("/v2/recognize", server.Path);
			// The client adds a form field only when its value is not null, so this shows that a
			// secret key was passed.
			Assert.Contains("name=secret_key", server.Request);
			// A JPEG stream opens with the bytes FF D8, so finding them shows that the picture was
			// encoded as JPEG before upload.
			Assert.Contains("\u00FF\u00D8", server.Request);
			Assert.Single(Directory.GetFiles(folder, "*.jpg"));
		}
	}

	[Fact]
	public async Task OpenAlprNoPlateAndServiceFailure()
	{
		using (AnprServer server = new AnprServer())
		{
			Configuration.Default.BasePath = server.Address + "/v2";
			OpenAlprApiProvider provider = new OpenAlprApiProvider();
			AnprResult result = await provider.RecognizeAsync(new MemoryStream(new byte[] { 1, 2, 3 }));
			Assert.Equal("Unable to recognize any number plate.", result.Error);

			// The same provider is reused; a 403 makes EnsureSuccessStatusCode throw in the
			// client, and the provider is expected to report it as an error starting with "Error:
			// " and no plate.
			server.Status = 403;
			result = await provider.RecognizeAsync(new MemoryStream(new byte[] { 1, 2, 3 }));
			Assert.StartsWith("Error: ", result.Error);
			Assert.Null(result.PlateNumber);
		}
	}

	// The provider refuses calls within 2 s of the last one, across all its instances.
	private static DateTime m_lastPlateRecognizerCall = DateTime.MinValue;

	private static async Task<AnprResult> PlateRecognizerCall(Func<Task<AnprResult>> call)
	{
		// Waits until 2.1 s after the end of the previous call, 100 ms more than the limit; the
		// finally records the time even when the call throws, so a failed call still spaces the
		// next one.
		TimeSpan wait = m_lastPlateRecognizerCall.AddMilliseconds(2100) - DateTime.Now;
		if (wait > TimeSpan.Zero) Thread.Sleep(wait);
		try { return await call(); }
		finally { m_lastPlateRecognizerCall = DateTime.Now; }
	}

	[Fact]
	public async Task PlateRecognizerUploadsTheFile()
	{
		string file = System.IO.Path.GetTempFileName();
		File.WriteAllText(file, "picture");
		using (AnprServer server = new AnprServer())
		{
			PlateRecorgnizerAnprProvider.ApiUrl = server.Address + "/v1/plate-reader/";
			// Expected: the plate comes back upper-cased, the 0.904 score becomes 90.4, and the
			// box becomes four corners (xmin, ymin), (xmin, ymax), (xmax, ymax), (xmax, ymin).
			server.Body = "{\"results\":[{\"plate\":\"abc123\",\"score\":0.904,\"box\":{\"xmin\":10,\"ymin\":20,\"xmax\":110,\"ymax\":50}}]}";
			PlateRecorgnizerAnprProvider provider = new PlateRecorgnizerAnprProvider { CameraId = " gate1 " };
			AnprResult result = await PlateRecognizerCall(() => provider.RecognizeAsync(file));

			Assert.Null(result.Error);
			Assert.Equal("ABC123", result.PlateNumber);
			Assert.Equal(90.4m, result.Confidence);
			Assert.Equal(new[] { new Point(10, 20), new Point(10, 50), new Point(110, 50), new Point(110, 20) }, result.Coordinates);
			Assert.Equal("/v1/plate-reader/", server.Path);
			Assert.Equal("Token " + PlateRecorgnizerAnprProvider.ApiKey, server.Authorization);
			Assert.Contains("name=upload", server.Request);
			Assert.Contains("picture", server.Request);
			Assert.Matches("name=camera_id\\s+gate1\\s", server.Request);
		}
	}

	[Fact]
	public async Task PlateRecognizerRefusals()
	{
		using (AnprServer server = new AnprServer())
		{
			PlateRecorgnizerAnprProvider.ApiUrl = server.Address + "/v1/plate-reader/";
			PlateRecorgnizerAnprProvider provider = new PlateRecorgnizerAnprProvider();
			Assert.Equal("Stream input is not supported.", (await provider.RecognizeAsync(new MemoryStream())).Error);

			// The second call comes while the first still waits for the service.
			Task<AnprResult> first = PlateRecognizerCall(() => provider.RecognizeAsync(Picture()));
			Assert.Equal("The calls were made too frequently.", (await provider.RecognizeAsync(Picture())).Error);
			// The server's default body has no results, so the first call, once answered, reports
			// that no plate was found.
			Assert.Equal("Unable to recognize any number plate.", (await first).Error);
		}
	}
}
