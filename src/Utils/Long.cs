using System.Text.RegularExpressions;

namespace Janus.Utils
{
	internal class Long
	{
		/// <summary>
		/// Returns null for null, non-integer text or values outside the long range, instead of
		/// throwing.
		/// </summary>
		public static long? ParseOrNull(string value)
		{
			if (value != null)
			{
				Regex re = new Regex(@"^-?\d+$");

				//Always pass strings because passing null value on .parse cause
				//exception
				MatchCollection mc = re.Matches(value);

				if (mc.Count == 1)
				{
					try
					{
						return long.Parse(value);
					}
					catch
					{ 
					}
				}

				return null;
			}
			else
			{
				return null;
			}
		}
	}
}
