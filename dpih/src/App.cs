/*
 * Sets up shared services: Init creates the logger behind Log, writing every level with timestamps
 * to dpih.log in the configured log directory, and selects the active language.
 */
using driverPackageControlCenter;

namespace BRABENIA
{
    public class App
    {
        // static methods
        public static BrabeniaLogger __log = null;
        public static BrabeniaLogger Log
        {
            get { return __log; }
        }

        /// <summary>
        /// Call before reading Log, which returns null until then.
        /// </summary>
        public static void Init()
        {
            // init components
            string logFile = string.Format("{0}\\dpih.log", ParameterManager.DriverPackageUmdfLogDir);
            __log = new BrabeniaLogger(logFile, BrabeniaLogger.LOG_ATTRIB_DATETIME, (uint)BrabeniaLogger.Level.All);

            LanguageManager.Init("");
            LanguageManager.SetDefaultLanguage(ParameterManager.ActiveLanguageID);
        }

    }
}
