// Stand-in for the CRM 2013 server that hosts the plug-in: mono CrmHost.exe scenario.xml
using System;
using System.Xml.Linq;

namespace CrmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono CrmHost.exe scenario.xml");
                return 2;
            }
            new Scenario(Console.Out).Run(XDocument.Load(args[0]));
            return 0;
        }
    }
}
