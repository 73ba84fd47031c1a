/*
 * Loads an update feed from the path in the first argument and turns each Module element under its
 * root into an update module. For each one it prints the name, version, display size and texts in
 * the language given as the second argument. It then prints any marketing material and the XML of
 * an installed-module record built from that module.
 */
using System;
using System.Xml.Linq;

namespace Ixtelin.Updater.Example
{
    /// <summary>
    /// Prints each module of an update feed in one language, and the record kept once it is installed.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 means the argument count was wrong, and 0 means the loop over every
            // module finished.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FEED LANGUAGE");
                return 2;
            }

            string language = args[1];
            foreach (XElement element in XDocument.Load(args[0]).Root.Elements("Module"))
            {
                var module = new UpdateModule(element);
                Console.WriteLine("{0} {1} ({2})", module.Name, module.ModuleVersion, module.DisplaySize);
                Console.WriteLine("Display name:  " + module.GetLocalizedDisplayName(language));
                Console.WriteLine("Description:   " + module.GetDescription(language));
                Console.WriteLine("Release notes: " + module.GetReleaseNotes(language));

                // This is null when the feed has no usable marketing block, so nothing is printed
                // for it then.
                MarketingMaterial marketing = module.GetMarketingMaterial(language);
                if (marketing != null)
                {
                    Console.Write(marketing);
                }

                Console.WriteLine(new InstalledModule(module.Name, module.ModuleVersion, module).Serialize());
                Console.WriteLine();
            }

            return 0;
        }
    }
}
