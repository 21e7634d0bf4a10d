using System.IO;

namespace Solveria.Common
{
    public static class Settings
    {
        /// <summary>
        /// The Resources folder beside this assembly, with a trailing separator. It holds one folder
        /// of family templates for each Revit version.
        /// </summary>
        public static string AssemblyResourcesDir { get; } =
            Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "Resources") + Path.DirectorySeparatorChar;

        /// <summary>
        /// The version number of the running Revit, set at start-up.
        /// </summary>
        public static string Version { get; set; }
    }
}
