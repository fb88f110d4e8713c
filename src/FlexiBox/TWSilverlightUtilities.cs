using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Markup;

namespace System.Windows.Media
{
	/// <summary>
	/// Holds some General Purpose Methods
	/// </summary>
	public static class TWSilverlightUtilities
	{
		/// <summary>
		/// Never throws: a null, empty or unparseable string gives opaque black.
		/// </summary>
		public static Color ToColor(this string str)
		{
			Color color = Color.FromArgb(255, 0, 0, 0);
			try
			{
				color = str.ToColorEx();
			}
			catch
			{ // just give black
			}
			return color;
		}

		/// <summary>
		/// Creates a Corresponding <see cref="Color"/> to the given string
		/// </summary>
		/// <param name="str">the string to be converted</param>
		/// <returns>the corresponding color</returns>
		public static Color ToColorEx(this string str)
		{
			if (str == null || str.Length == 0)
				throw new Exception("empty color string");

			// XAML does the parsing through a Canvas background, so any brush string XAML accepts
			// works; a non-solid brush fails the cast below.
			string xaml = @"<Canvas xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" Background=""" + str + @"""/>";
			Canvas canvas = (Canvas)XamlReader.Load(xaml);
			SolidColorBrush brush = (SolidColorBrush)canvas.Background;
			return brush.Color;
		}
	}
}
