using System.Reflection;

namespace ExpressMenu.Helpers
{
	public static class AssemblyInformation
	{
		/// <summary>Reads the attributes that the build file sets on this assembly.</summary>
		public static class Attributes
		{
			static Assembly Own
			{
				// Always this assembly, whichever assembly calls.
				get { return typeof(AssemblyInformation).Assembly; }
			}

			public static string GetProduct()
			{
				// The assembly must carry AssemblyProductAttribute, since AppSettings builds its
				// registry path from it.
				return Own.GetCustomAttribute<AssemblyProductAttribute>().Product;
			}

			public static string GetVersion()
			{
				return Own.GetName().Version.ToString();
			}

			public static string GetCopyright()
			{
				return Own.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
			}
		}
	}
}
