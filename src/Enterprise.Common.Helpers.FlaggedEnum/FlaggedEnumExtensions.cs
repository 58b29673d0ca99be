using System;

namespace Enterprise.Common.Helpers.FlaggedEnum
{
	public static class FlaggedEnumExtensions
	{
		/// <summary>
		/// The enum value of that name.
		/// </summary>
		public static T Parse<T>(this string name) where T : struct
		{
			return (T)Enum.Parse(typeof(T), name);
		}
	}
}
