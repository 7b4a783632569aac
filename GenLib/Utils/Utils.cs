using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Text;

namespace GenLib.Utils
{
	/// <summary>
	/// Writes one timestamped line per message to standard error.
	/// </summary>
	public static class Logger
	{
		private static readonly object m_lock = new object();

		public static void Debug(string source, string format, params object[] args) { Write("DEBUG", source, format, args); }
		public static void Info(string source, string format, params object[] args) { Write("INFO", source, format, args); }
		public static void Warn(string source, string format, params object[] args) { Write("WARN", source, format, args); }
		public static void Error(string source, string format, params object[] args) { Write("ERROR", source, format, args); }

		private static void Write(string level, string source, string format, object[] args)
		{
			// Without arguments the text is written as it is, so braces in it need no escaping.
			string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
			lock (m_lock)
			{
				Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}", DateTime.Now, level, source, text);
			}
		}
	}

	public static class Log
	{
		public static void Add(string text, string source)
		{
			Logger.Debug(source, text);
		}
	}

	public static class General
	{
		/// <summary>
		/// Lists the public fields and properties of an object, one "Name: value" line each. When
		/// nested is true, members that are objects of their own are listed below them, indented.
		/// </summary>
		public static string PrintObject(object obj, bool nested)
		{
			StringBuilder text = new StringBuilder();
			PrintObject(obj, nested, string.Empty, text);
			return text.ToString();
		}

		private static void PrintObject(object obj, bool nested, string indent, StringBuilder text)
		{
			if (obj == null) return;
			Type type = obj.GetType();
			foreach (MemberInfo member in type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
				.Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0)))
			{
				object value = member is FieldInfo ? ((FieldInfo)member).GetValue(obj) : ((PropertyInfo)member).GetValue(obj, null);
				text.AppendFormat("{0}{1}: {2}", indent, member.Name, value).AppendLine();
				// Framework types such as strings, numbers and lists are printed as values only.
				if (nested && value != null && value.GetType().Assembly != typeof(object).Assembly && !value.GetType().IsEnum)
				{
					PrintObject(value, true, indent + "  ", text);
				}
			}
		}
	}

	public static class ImageHelper
	{
		/// <summary>
		/// Saves the image as a JPEG file at the given quality (0 to 100).
		/// </summary>
		public static void SaveJpeg(Image image, string filename, int quality)
		{
			ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
			using (EncoderParameters parameters = new EncoderParameters(1))
			{
				parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
				image.Save(filename, codec, parameters);
			}
		}
	}
}
