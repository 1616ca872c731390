// Stand-in for the CAD host program that loads subassemblies: it does the host's part and no more.
// It loads the subassembly assembly named by its first argument, creates Subassembly.WadiBridgeParapet
// and calls its four methods in the host's order. A failure ends the run with its exception.
using System;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly subassemblyAssembly = Assembly.LoadFrom(args[0]);
            Type subassemblyType = subassemblyAssembly.GetType("Subassembly.WadiBridgeParapet", true);
            Object subassembly = Activator.CreateInstance(subassemblyType);
            foreach (string methodName in new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                subassemblyType.GetMethod(methodName).Invoke(subassembly, null);
        }
    }
}
