// Stands in for the PrileVan launcher that the updater installs and starts: it only says it started.
using System;

namespace PrileVan
{
    public class Launcher
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("PrileVan launcher started");
        }
    }
}
