/*
 * Command-line tool that either reads weights from a scale for a number of seconds, printing each
 * WeightUpdated event, or sends one image file to a plate recognition service and prints the plate
 * found. Main picks the mode from the first argument. Each mode returns 0 on success, 1 when the
 * device or service reports an error, and 2 for wrong arguments, after printing the usage text.
 */
using System;
using System.Drawing;
using System.Threading;
using ANPRLib;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using GenLib.Utils;

/// <summary>
/// Reads weights from a scale, or a number plate from an image:
///   scale &lt;BilanciaiD400|SystecIT1|Vishay1300|VishayPM1800&gt; &lt;host&gt; &lt;port&gt; [seconds]
///   anpr &lt;OpenAlpr|PlateRecognizer&gt; &lt;service address&gt; &lt;image file&gt;
/// </summary>
internal static class Program
{
	private const string Usage = "usage:\n  scale <BilanciaiD400|SystecIT1|Vishay1300|VishayPM1800> <host> <port> [seconds]\n  anpr <OpenAlpr|PlateRecognizer> <service address> <image file>";

	private static int Main(string[] args)
	{
		// The seconds argument is optional and defaults to 10; int.Parse throws on a port or
		// seconds value that is not a number.
		if (args.Length >= 4 && args[0] == "scale") return Scale(args[1], args[2], int.Parse(args[3]), args.Length > 4 ? int.Parse(args[4]) : 10);
		// Trailing slashes are trimmed so that appending "/v2" or "/v1/plate-reader/" below does
		// not produce a double slash.
		if (args.Length == 4 && args[0] == "anpr") return Anpr(args[1], args[2].TrimEnd('/'), args[3]);
		Console.WriteLine(Usage);
		return 2;
	}

	private static int Scale(string type, string host, int port, int seconds)
	{
		DataProvider provider = new DataProvider(host, port);
		ScaleDevice scale;
		switch (type)
		{
			case "BilanciaiD400": scale = new ScaleBilanciaiD400(provider) { MppReplyType = ScaleBilanciaiD400.TypeOfMppReply.AutoDetect, RetrieveMppDataRepeatedly = true, RetrieveMppDataIntervalInMs = 2000 }; break;
			case "SystecIT1": scale = new ScaleSystecIT1(provider); break;
			case "Vishay1300": scale = new ScaleVishay1300(provider); break;
			case "VishayPM1800": scale = new ScaleVishayPM1800(provider); break;
			default: Console.WriteLine(Usage); return 2;
		}

		// Subscribed before Open so that no update is missed; the runtime type name shows which
		// driver-specific event args arrived, and PrintObject lists their members, nested ones
		// indented.
		scale.WeightUpdated += (sender, e) => Console.WriteLine("{0}\n{1}", e.GetType().Name, General.PrintObject(e, true));
		string error = scale.Open();
		if (error != null)
		{
			Console.WriteLine(error);
			return 1;
		}
		// Events come from the reader thread meanwhile; this thread only waits, then closes.
		Thread.Sleep(TimeSpan.FromSeconds(seconds));
		scale.Close();
		return 0;
	}

	private static int Anpr(string service, string address, string imageFile)
	{
		AnprProvider provider;
		switch (service)
		{
			case "OpenAlpr":
				// Both services take their address from static members, so the value set here
				// applies process-wide.
				OpenAlprApi.Client.Configuration.Default.BasePath = address + "/v2";
				provider = new OpenAlprApiProvider();
				break;
			case "PlateRecognizer":
				PlateRecorgnizerAnprProvider.ApiUrl = address + "/v1/plate-reader/";
				provider = new PlateRecorgnizerAnprProvider();
				break;
			default: Console.WriteLine(Usage); return 2;
		}

		AnprResult result;
		using (Image image = Image.FromFile(imageFile))
		{
			// GetResult blocks until recognition finishes, so the image is disposed only after the
			// provider is done with it.
			result = provider.RecognizeAsync(image).GetAwaiter().GetResult();
		}
		if (result.Error != null)
		{
			Console.WriteLine(result.Error);
			return 1;
		}
		Console.WriteLine("Plate: {0}, confidence: {1}, corners: {2}", result.PlateNumber, result.Confidence, string.Join(" ", result.Coordinates));
		return 0;
	}
}
