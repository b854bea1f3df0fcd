// Stand-in for the host's proxy template: each method prints its name and the values the
// subassembly filled into the placeholders.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Print(string method)
        {
            Console.WriteLine(method + " %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void Draw()
        {
            Print("Draw");
        }

        public void GetLogicalNames()
        {
            Print("GetLogicalNames");
        }

        public void GetInputParameters()
        {
            Print("GetInputParameters");
        }

        public void GetOutputParameters()
        {
            Print("GetOutputParameters");
        }
    }
}
