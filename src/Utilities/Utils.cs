/*
 * Converts between strings and streams, turns bare addresses into URIs, strips a JSON string
 * literal, and maps colors to and from a BGR integer in which -1 means no color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace claedge.Utilities
{
	public class Utils
	{
		public static Stream StreamFromString(string s)
		{
			// Null or empty input yields null, not an empty stream.
			if (string.IsNullOrEmpty(s)) return null;
			var stream = new MemoryStream();
			var writer = new StreamWriter(stream);
			writer.Write(s);
			writer.Flush();
			// Rewinds so the caller reads from the start.
			stream.Position = 0;
			return stream;
		}

		public static string StringFromStream(Stream stream)
		{
			return stream != null ? new StreamReader(stream).ReadToEnd() : null;
		}

		public static string NormalizeUri(string uri)
		{
			if (string.IsNullOrEmpty(uri))
				return string.Empty;

			if (!string.IsNullOrEmpty(uri) &&
				(!uri.ToLower().StartsWith("about:")) && //Special case
				(!uri.Contains("://")))
				return (uri.Length > 1 && uri[1] == ':') ? "file://" + uri : "https://" + uri;
			return uri;
		}

		public static string UnescapeJson(string result)
		{
			result = Regex.Unescape(result);
			// After unescaping, drops the first and last characters, the enclosing quotes of a
			// JSON string value.
			result = result.Remove(0, 1);
			result = result.Remove(result.Length - 1, 1);
			return result;
		}

		//Convert Web color display to Clarion internal format (BGR integer)
		public static int ToBGR(Color color)
		{
			if (color == Color.Empty)
				return -1; //Clarion type COLORs are integers, so let's give it something to work with

			// The hex digits are AARRGGBB, and reversing the last three pairs gives BGR; for
			// example, red FFFF0000 becomes 0000FF, which is 255.
			var hexInputValue = color.ToArgb().ToString("X8");
			var bgrColor = int.Parse(
				"00" +  //Clear alpha channel
				hexInputValue.Substring(6, 2) +
				hexInputValue.Substring(4, 2) +
				hexInputValue.Substring(2, 2)
				, System.Globalization.NumberStyles.HexNumber);
			return bgrColor;
		}

		public static int ToBGR(string hexcolor)
		{
			return ToBGR(System.Drawing.ColorTranslator.FromHtml(hexcolor));
		}

		public static Color FromBGR(int bgr)
		{
			if (bgr == -1)
				return Color.Empty;

			var hexInputValue = bgr.ToString("X8");
			// A zero top byte is read as opaque, so 000000FF becomes FFFF0000 (pure red); any
			// other top byte is kept as alpha.
			var fix = hexInputValue.Substring(0, 2) == "00" ?
				"FF" + hexInputValue.Substring(6, 2) + hexInputValue.Substring(4, 2) + hexInputValue.Substring(2, 2) :
				hexInputValue.Substring(0, 2) + hexInputValue.Substring(6, 2) + hexInputValue.Substring(4, 2) + hexInputValue.Substring(2, 2);
			return Color.FromArgb(int.Parse(fix
				, System.Globalization.NumberStyles.HexNumber));
		}

		//Convert Clarion COLOR to web display format
		public static Color FromABGR(int abgr)
		{
			byte[] w = BitConverter.GetBytes(abgr);
			var r = (int)w[0];
			var g = (int)w[1];
			var b = (int)w[2];
			var a = (int)w[3];
			// Any nonzero top byte becomes fully opaque, and zero stays transparent.
			if (a != 0) a = 255;
			return Color.FromArgb(a, r, g, b);
		}
	}
}
