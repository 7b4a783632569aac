/*
 * Recognizes plates by posting an image file as multipart form data to an HTTP plate-reader
 * service and reading the first entry of its JSON results. An Image is saved with SaveImage and
 * then goes through the file-path overload; Stream input is answered with an error result. A
 * static timestamp guarded by a lock throttles calls across every instance in the process.
 * Failures, including HTTP errors, unparsable replies and empty results, are reported in
 * AnprResult.Error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;

using GenLib.Utils;

using Newtonsoft.Json.Linq;

namespace ANPRLib {
    public class PlateRecorgnizerAnprProvider : AnprProvider {
        private static readonly string LogSource = nameof(PlateRecorgnizerAnprProvider);
        /// <summary>
        /// Sent as "Token {key}" in the Authorization header; a null value sends the request
        /// without that header.
        /// </summary>
        public static string ApiKey = "YOUR_PLATERECOGNIZER_API_KEY";
        /// <summary>
        /// Address of the plate-reader service.
        /// </summary>
        public static string ApiUrl = "https://api.platerecognizer.com/v1/plate-reader/";

        private static readonly int MinimumIntervalSec = 2;
        /// <summary>
        /// Static and shared by all instances, so the throttle limits the whole process, not each
        /// camera.
        /// </summary>
        private static DateTime LastCallTimestamp = DateTime.MinValue;
        private static readonly object LastCallLock = new object();

        /// <summary>
        /// Always returns null, so the check in the file overload never stops a call.
        /// </summary>
        public string Init()
        {
            return null;
        }

        public override Task<AnprResult> RecognizeAsync(Stream image)
        {
            // Returns a completed task with an error instead of throwing.
            return Task.FromResult(new AnprResult { Error = "Stream input is not supported." });
        }

        public override async Task<AnprResult> RecognizeAsync(Image image) {
            string filename;
            try {
                filename = SaveImage(image);
            }
            catch (IOException ex) {
                return new AnprResult { Error = ex.Message };
            }

            return await RecognizeAsync(filename);
        }

        //https://app.platerecognizer.com/service/snapshot-cloud-api/
        public override async Task<AnprResult> RecognizeAsync(string filePath)
        {
            var error = Init();
            if (!string.IsNullOrEmpty(error)) {
                return new AnprResult { Error = error };
            }

            lock (LastCallLock) {
                // The gap must exceed MinimumIntervalSec: a call 1.5 s or exactly 2 s after the
                // last accepted one is rejected, while one 2.1 s after goes ahead. Rejected calls
                // do not move the timestamp.
                if ((DateTime.Now - LastCallTimestamp).TotalSeconds <= MinimumIntervalSec) {
                    return new AnprResult { Error = $"The calls were made too frequently." };
                }
                // The timestamp is set before the request is sent, so calls that later fail still
                // count toward the throttle.
                LastCallTimestamp = DateTime.Now;
            }

            var apiUrl = ApiUrl;
            var apiKey = ApiKey;

            var result = new AnprResult();
            try {
                Logger.Info(LogSource, $"Calling RecognizeFile...");

                // A new client is made for each call and disposed when the call ends.
                using (var httpClient = new HttpClient()) {
                    var formData = new MultipartFormDataContent();

                    string fileName = Path.GetFileName(filePath);
                    byte[] imageData = File.ReadAllBytes(filePath);
                    // The file bytes are sent under the form field "upload", with the file's own
                    // name.
                    formData.Add(new ByteArrayContent(imageData), "upload", fileName);

                    if (apiKey != null) {
                        httpClient.DefaultRequestHeaders.Add("Authorization", $"Token {apiKey}");
                    }

                    // camera_id is only sent when CameraId is non-blank, with surrounding
                    // whitespace removed.
                    if (!string.IsNullOrWhiteSpace(CameraId)) {
                        formData.Add(new StringContent(CameraId.Trim()), "camera_id");
                    }

                    var response = await httpClient.PostAsync(apiUrl, formData);
                    // A failed status is only logged; the body is still parsed, and a reply
                    // without results ends as "Unable to recognize any number plate."
                    if (response.IsSuccessStatusCode) {
                        Logger.Info(LogSource, $"Upload success");
                    }
                    else {
                        Logger.Warn(LogSource, $"HTTP Error: {response.StatusCode}");
                    }

                    var responseString = await response.Content.ReadAsStringAsync();
                    Logger.Info(LogSource, $"RESPONSE: {responseString}");

                    // A body that is not a JSON object throws here and is reported through the
                    // catch below.
                    var obj = JObject.Parse(responseString); //JSON Object
                    if (obj["results"] is JArray resultsArr && resultsArr.Count > 0) {
                        var firstResult = resultsArr[0];
                        // The plate is upper-cased; a first result lacking "plate" throws and
                        // becomes Error text.
                        result.PlateNumber = firstResult["plate"].ToString().ToUpper();

                        if (firstResult["score"] != null) {
                            decimal confidenceValue;
                            // The score is a fraction scaled to a percentage, so 0.9 becomes 90;
                            // if parsing fails the confidence stays 0.
                            decimal.TryParse(firstResult["score"].ToString(), out confidenceValue);
                            result.Confidence = confidenceValue * 100;
                        }

                        var bounding_box = firstResult["box"];
                        if (bounding_box != null) {
                            // With xmin 10, ymin 20, xmax 110 and ymax 50, the points are
                            // (10,20), (10,50), (110,50), (110,20).
                            var xmin = (int)bounding_box["xmin"];
                            // These casts throw when a box field is missing, and the catch below
                            // turns that into Error text.
                            var ymin = (int)bounding_box["ymin"];

                            result.Coordinates.Add(new Point(xmin, ymin));
                            result.Coordinates.Add(new Point(xmin, (int)bounding_box["ymax"]));
                            result.Coordinates.Add(new Point((int)bounding_box["xmax"], (int)bounding_box["ymax"]));
                            result.Coordinates.Add(new Point((int)bounding_box["xmax"], ymin));
                        }

                        Logger.Info(LogSource, $"Got result: {result}");
                    }

                    if (string.IsNullOrWhiteSpace(result.PlateNumber)) {
                        result.Error = "Unable to recognize any number plate.";
                    }
                }
            }
            catch (Exception ex) {
                // Any exception, from file reading, HTTP or JSON handling, becomes Error text
                // instead of propagating.
                result.Error = $"Error: {ex.Message}";
            }

            if (!string.IsNullOrEmpty(result.Error)) {
                Logger.Error(LogSource, result.Error);
            }

            return result;
        }
    }
}
