using System.IO;

namespace Enterprise.Common.Helpers
{
	public static class PathHelper
	{
		/// <summary>
		/// The folder of the module's dll.
		/// </summary>
		public static string GetExecutingAssemblyDirectoryName()
		{
			return Path.GetDirectoryName(typeof(PathHelper).Assembly.Location);
		}

		public static string GetExecutingAssemblyDirectoryFullPath()
		{
			return Path.GetFullPath(GetExecutingAssemblyDirectoryName());
		}
	}
}
