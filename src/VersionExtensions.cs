using System;

namespace Ixtelin.Updater
{
    public static class VersionExtensions
    {
        /// <summary>
        /// True for null and for 0.0.0.0, the value that stands for "no version".
        /// </summary>
        public static bool IsEmpty(this Version version)
        {
            return version == null || version == new Version(0, 0, 0, 0);
        }
    }
}
