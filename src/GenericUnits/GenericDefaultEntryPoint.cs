using GenericUnits.Utils;
using System;
using System.IO;

namespace GenericUnits.CodeExporters
{
    public static class GenericDefaultEntryPoint
    {
        /// <summary>
        /// Exports the project named by the first argument into the folder named by the second;
        /// returns the process exit code.
        /// </summary>
        public static int Run(string[] args, GenericExporter exporter)
        {
            if (args.Length != 2)
            {
                OutputFormatter.OutputFatalError("Usage: V13Exporter <ProjectPath> <TargetFolder>");
                return 1;
            }
            return exporter.Export(args[0], args[1]) ? 0 : 1;
        }

        public static bool EnsurePresenceOfCustomerIDFile()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiemensTIAOpennessCustomerID.xml"));
        }
    }
}
