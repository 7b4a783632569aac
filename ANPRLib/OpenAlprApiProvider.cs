/*
 * Recognizes plates through the OpenAlpr cloud client. An Image is saved to a JPEG with SaveImage,
 * the file overload opens it, and the stream overload sends it. The stream overload builds the
 * client on first use through Init, runs RecognizeFile on the thread pool and copies only the
 * first returned plate into an AnprResult. Init failures, empty results and exceptions from the
 * call come back as Error text rather than exceptions; a null stream still throws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

using GenLib.Utils;

using OpenAlprApi.Api;
using OpenAlprApi.Model;
using OpenAlprApi.Client;

namespace ANPRLib {
    //https://cloud.openalpr.com/cloudapi/
    //http://doc.openalpr.com/api/cloud-application-programming-interface.html#endpointsOfOpenalpr
    public class OpenAlprApiProvider : AnprProvider {
        private static readonly string LogSource = nameof(OpenAlprApiProvider);

        private static readonly string SecretKey = "YOUR_OPENALPR_SECRET_KEY";
        public string Country { get; set; } = "au";

        /// <summary>
        /// Created once by Init and reused by later calls on this instance.
        /// </summary>
        private DefaultApi m_instance;
        private bool m_inited;

        /// <summary>
        /// Returns null on success, or on any call after the first success; returns the error
        /// message when creating the client throws, leaving m_inited false so the next call tries
        /// again.
        /// </summary>
        public string Init()
        {
            if (m_inited) {
                return null;
            }

            try {
                // The cast to Configuration selects the constructor overload taking a
                // configuration object when passing null.
                m_instance = new DefaultApi((Configuration)null);
                m_inited = true;
            }
            catch (Exception ex) {
                string msg = $"Failed to init: {ex.Message}";
                Logger.Error(LogSource, msg);
                return msg;
            }

            return null;
        }

        public override async Task<AnprResult> RecognizeAsync(Stream image)
        {
            if (image == null) {
                throw new ArgumentNullException(nameof(image));
            }

            var error = Init();
            if (!string.IsNullOrEmpty(error)) {
                return new AnprResult { Error = error };
            }

            var secretKey = SecretKey;
            var country = Country;
            int? recognizeVehicle = null;
            string state = null; //optional - Attempt to identify the US State the license plate belongs to (ex: "md" or "ny") 
            int? returnImage = null; // optional - Set to 1 to have the API include the processed images in the response (Base64 encoded JPEG)
            int? topn = null; //optional - Return the matched templates for each processed region 
            string prewarp = null;

            var result = new AnprResult();
            try {
                Logger.Info(LogSource, $"Calling RecognizeFile (country:{country})...");

                // RecognizeFile returns its response directly rather than a Task, so it is wrapped
                // in Task.Run to keep the caller's thread free while it runs.
                var response = await Task.Run(() =>
                    m_instance.RecognizeFile(image, secretKey, country, recognizeVehicle, state, returnImage, topn, prewarp)
                );

                Logger.Debug(LogSource, "RecognizeFile response:\n{0}\n", response);
                if (response != null && response.Results != null) {
                    foreach (var foundVehicle in response.Results) {
                        result.PlateNumber = foundVehicle.Plate;
                        // A result without a confidence value is reported as 0.
                        result.Confidence = foundVehicle.Confidence.HasValue ? foundVehicle.Confidence.Value : decimal.Zero;

                        if (foundVehicle.Coordinates != null && foundVehicle.Coordinates.Count > 0) {
                            foreach (var coordinate in foundVehicle.Coordinates) {
                                // Coordinates missing either X or Y are skipped, so Coordinates
                                // may hold fewer points than the service returned.
                                if (coordinate.X.HasValue && coordinate.Y.HasValue) {
                                    result.Coordinates.Add(new Point(coordinate.X.Value, coordinate.Y.Value));
                                }
                            }
                        }

                        Logger.Info(LogSource, $"Got result: {result}");
                        break; //We can just return the first one!
                    }
                }

                // Covers a null response, an empty Results list and a blank plate string.
                if (string.IsNullOrWhiteSpace(result.PlateNumber)) {
                    result.Error = "Unable to recognize any number plate.";
                }
            }
            catch (Exception ex) {
                // Any exception from the call becomes Error text, so callers must check Error
                // rather than catch.
                result.Error = $"Error: {ex.Message}";
            }

            if (!string.IsNullOrEmpty(result.Error)) {
                Logger.Error(LogSource, result.Error);
            }

            return result;
        }

        public override async Task<AnprResult> RecognizeAsync(Image image)
        {
            string filename;
            try {
                filename = SaveImage(image);
            }
            catch (IOException ex) {
                // Only IOException from saving is converted to an error result; other exceptions
                // propagate to the caller.
                return new AnprResult { Error = ex.Message };
            }

            return await RecognizeAsync(filename);
        }

        public override async Task<AnprResult> RecognizeAsync(string filename)
        {
            // The stream stays open until the awaited recognition finishes, then is disposed;
            // errors opening the file are not caught here.
            using (var image = File.OpenRead(filename)) {
                return await RecognizeAsync(image);
            }
        }
    }
}
