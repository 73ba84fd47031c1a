/*
 * Holds a product name and, when a restart executable is given, a RestartAppInfo built from that
 * executable and its arguments.
 */
namespace Ixtelin.Updater
{
    public class InstallAppData
    {
        public string ProductName
        {
            get;
            private set;
        }

        public RestartAppInfo RestartApp
        {
            get;
            private set;
        }

        public InstallAppData(string productName, string restartExe, string restartArgs)
        {
            ProductName = productName;

            // A null or empty restartExe leaves RestartApp null, and restartArgs is then dropped.
            if (!string.IsNullOrEmpty(restartExe))
            {
                RestartApp = new RestartAppInfo(restartExe, restartArgs);
            }
        }

        public override string ToString()
        {
            return string.Format("InstallAppData: \"ProductName\"=\"{0}\", \"RestartApp\"=\"{1}\"", ProductName, RestartApp);
        }
    }
}
