// Stand-in for the CAD host program: it loads a subassembly as the host's tool catalog names it,
// by assembly path and class name, and calls its four methods by reflection.
using System;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(args[0]);
            Type type = assembly.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(type);
            foreach (string name in new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            {
                type.GetMethod(name).Invoke(subassembly, null);
            }
        }
    }
}
