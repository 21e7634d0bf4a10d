using System.Globalization;
using Autodesk.Revit.UI;

namespace Solveria.Addon
{
    /// <summary>
    /// The class that Revit loads and starts with the add-in.
    /// </summary>
    public class RevitAddon : IExternalApplication
    {
        public static RevitAddon Instance { get; private set; }

        /// <summary>
        /// Two-letter language of Revit's user interface; it picks the marker texts and templates.
        /// </summary>
        public string Lang { get; private set; }

        public Result OnStartup(UIControlledApplication application)
        {
            Instance = this;
            Lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Common.Settings.Version = application.ControlledApplication.VersionNumber;
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
