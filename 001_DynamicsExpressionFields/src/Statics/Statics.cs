using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media;

namespace DynamicsExpressionFields.Statics
{
	/// <summary>
	/// Settings shared by the pages.
	/// </summary>
	public static class Statics
	{
		/// <summary>
		/// Entities that no trigger may be set on.
		/// </summary>
		public static List<string> Exclusions = new List<string>();

		/// <summary>
		/// The page's background colour while the steps are enabled.
		/// </summary>
		public static Color MainBackground;

		public static string ActualVersion
		{
			get { return new AssemblyName(typeof(Statics).Assembly.FullName).Version.ToString(); }
		}
	}
}
