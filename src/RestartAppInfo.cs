/*
 * Stores an executable path with its arguments and round-trips them through XML: Serialize writes
 * the element that the XElement constructor reads.
 */
using System.Xml.Linq;

namespace Ixtelin.Updater
{
    public class RestartAppInfo
    {
        public RestartAppInfo(string restartExe, string restartArgs)
        {
            RestartExe = restartExe;
            RestartArgs = restartArgs;
        }

        /// <summary>
        /// Reads the children of the given element without checking its name, and a null element or
        /// missing child leaves the property null.
        /// </summary>
        public RestartAppInfo(XElement rootElement)
        {
            if (rootElement != null)
            {
                RestartExe = (string)rootElement.Element("RestartExe");
                RestartArgs = (string)rootElement.Element("RestartArgs");
            }
        }

        public string RestartExe
        {
            get;
            private set;
        }

        public string RestartArgs
        {
            get;
            private set;
        }

        /// <summary>
        /// A null property still yields an empty child element, which the XElement constructor
        /// reads back as an empty string, not null.
        /// </summary>
        public XElement Serialize()
        {
            return new XElement("RestartAppInfo",
                new XElement("RestartExe", RestartExe),
                new XElement("RestartArgs", RestartArgs)
                );
        }

        public override string ToString()
        {
            return string.Format("RestartAppInfo: \"RestartExe\"=\"{0}\", \"RestartArgs\"=\"{1}\"", RestartExe, RestartArgs);
        }
    }
}
