/*
 * Passes the arguments and a new Exporter to the shared entry point and returns its exit code.
 */
using GenericUnits.CodeExporters;

namespace V13Exporter
{
    class Program
    {
        static int Main(string[] args)
        {
            return GenericDefaultEntryPoint.Run(args, new Exporter());
        }
    }
}
