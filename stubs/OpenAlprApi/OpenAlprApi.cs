// Replacement for the OpenALPR cloud API client, written from what ANPRLib's OpenAlprApiProvider
// calls: it posts the image to {BasePath}/recognize and reads the JSON answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using OpenAlprApi.Client;
using OpenAlprApi.Model;

namespace OpenAlprApi.Client
{
	public class Configuration
	{
		public static Configuration Default { get; } = new Configuration();

		/// <summary>
		/// Where the service is, e.g. "http://127.0.0.1:8080/v2".
		/// </summary>
		public string BasePath { get; set; } = "https://api.openalpr.com/v2";
	}
}

namespace OpenAlprApi.Model
{
	public class Coordinate
	{
		public int? X { get; set; }
		public int? Y { get; set; }
	}

	public class PlateResult
	{
		public string Plate { get; set; }
		public decimal? Confidence { get; set; }
		public List<Coordinate> Coordinates { get; set; }
	}

	public class RecognizeResponse
	{
		public List<PlateResult> Results { get; set; }

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this, Formatting.Indented);
		}
	}
}

namespace OpenAlprApi.Api
{
	public class DefaultApi
	{
		private readonly Configuration m_configuration;

		public DefaultApi(Configuration configuration)
		{
			m_configuration = configuration ?? Configuration.Default;
		}

		/// <summary>
		/// Posts the image with the other arguments as multipart form data; throws on an HTTP error.
		/// </summary>
		public RecognizeResponse RecognizeFile(Stream image, string secretKey, string country, int? recognizeVehicle, string state, int? returnImage, int? topn, string prewarp)
		{
			using (HttpClient client = new HttpClient())
			using (MultipartFormDataContent form = new MultipartFormDataContent())
			{
				// A copy, so that disposing the form leaves the caller's stream open.
				MemoryStream copy = new MemoryStream();
				image.CopyTo(copy);
				form.Add(new ByteArrayContent(copy.ToArray()), "image", "image.jpg");
				AddField(form, "secret_key", secretKey);
				AddField(form, "country", country);
				AddField(form, "recognize_vehicle", recognizeVehicle);
				AddField(form, "state", state);
				AddField(form, "return_image", returnImage);
				AddField(form, "topn", topn);
				AddField(form, "prewarp", prewarp);

				HttpResponseMessage response = client.PostAsync(m_configuration.BasePath.TrimEnd('/') + "/recognize", form).GetAwaiter().GetResult();
				response.EnsureSuccessStatusCode();
				string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				return JsonConvert.DeserializeObject<RecognizeResponse>(json);
			}
		}

		private static void AddField(MultipartFormDataContent form, string name, object value)
		{
			if (value != null) form.Add(new StringContent(value.ToString()), name);
		}
	}
}
