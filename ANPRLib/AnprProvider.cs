/*
 * Defines the common base for number-plate recognizers, with three RecognizeAsync entry points: a
 * stream, an in-memory image and a file path. Subclasses share SaveImage, which writes an Image to
 * disk as a JPEG and returns its path, so an Image can be passed on to the file-path overload.
 * CameraId, ImagePath and SaveImageQuality are per-instance settings that subclasses read while
 * recognizing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

using GenLib.Utils;

namespace ANPRLib {
	public abstract class AnprProvider {
		private static readonly string LogSource = "AnprProvider";

		public string CameraId { get; set; }
        public string ImagePath { get; set; }
        /// <summary>
        /// JPEG quality given to ImageHelper.SaveJpeg for every SaveImage call.
        /// </summary>
        public int SaveImageQuality { get; set; } = 70;

        public abstract Task<AnprResult> RecognizeAsync(Stream image);
        public abstract Task<AnprResult> RecognizeAsync(Image image);
        public abstract Task<AnprResult> RecognizeAsync(string filename);

        protected string SaveImage(Image image)
        {
            string filename;
            try
            {
                if (string.IsNullOrEmpty(ImagePath))
                {
                    // With no ImagePath set, the image goes to a new temporary file, so the saved
                    // path ends in the temp-file extension even though its contents are JPEG.
                    filename = Path.GetTempFileName();
                }
                else
                {
                    if (!Directory.Exists(ImagePath))
                    {
                        Directory.CreateDirectory(ImagePath);
                    }

                    // Names the file from the local time down to milliseconds, so saves in
                    // different milliseconds get different names in the same folder.
                    filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{DateTime.Now.Millisecond:000}.jpg";
                    filename = Path.Combine(ImagePath, filename);
                }

                ImageHelper.SaveJpeg(image, filename, SaveImageQuality);

                var fileInfo = new FileInfo(filename);
                Logger.Info(LogSource, $"Saved to \"{filename}\", Quality: {SaveImageQuality}, Size: {fileInfo.Length:#,###.#}B ...");
            }
            catch (IOException ex)
            {
                var msg = $"Error when saving image file: {ex.Message}";
                Logger.Error(LogSource, msg);
                // Rethrown after logging; the subclass Image overloads catch IOException and turn
                // it into AnprResult.Error.
                throw;
            }

            return filename;
        }

        /// <summary>
        /// Scans the installed GDI+ encoders and returns the first whose MimeType exactly equals
        /// mimeType, or null when none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            var encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                {
                    return encoders[j];
                }
            }
            return null;
        }
    }
}
