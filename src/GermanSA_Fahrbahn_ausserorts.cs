/*
 * Loads, and rebuilds when needed, a proxy assembly next to the running assembly, then forwards
 * four parameterless calls to an object created from it by reflection. The static constructor
 * compiles the proxy from a template in the application's directory when the file is absent or
 * older than that template, filling three placeholders first. InitializeMethods then loads it,
 * resolves the type and its four methods, and creates the one shared instance every wrapper uses.
 * A failure in either step surfaces as an ApplicationException during type initialization.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class GermanSA_Fahrbahn_ausserorts
    {
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        /// <summary>
        /// Runs once per application domain before first use, so the static fields are set before
        /// any forwarding method can run.
        /// </summary>
        static GermanSA_Fahrbahn_ausserorts()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(assemblyDirectory, "9fc253efd5194d299daecb00308b40b0_Proxy.dll");
            string applicationDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string templatePath = Path.Combine(applicationDirectory, "ProxyDllTemplate.tpl");
            bool regenerate = false;

            if (!File.Exists(proxyDllPath))
            {
                regenerate = true;
            }
            else
            {
                if (!File.Exists(templatePath))
                {
                    // If the proxy exists but the template is missing, there is nothing to rebuild
                    // from, so the existing proxy is loaded as it is.
                    InitializeMethods(proxyDllPath);
                    return;
                }

                DateTime proxyWriteTime = File.GetLastWriteTime(proxyDllPath);
                DateTime templateWriteTime = File.GetLastWriteTime(templatePath);
                // A template saved after the proxy was built, for example the template at 10:05
                // and the proxy at 10:00, forces a rebuild; equal times keep the existing proxy.
                if (proxyWriteTime < templateWriteTime)
                {
                    regenerate = true;
                }
            }

            if (regenerate)
            {
                // When neither the proxy nor the template exists, this read throws
                // FileNotFoundException.
                string template = File.ReadAllText(templatePath);
                string sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "GermanSA_Fahrbahn_ausserorts");
                sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "9fc253efd5194d299daecb00308b40b0");
                sourceCode = sourceCode.Replace("%Version_Proxy%", "10.3.525.0");

                string[] referencedAssemblies = new string[]
                {
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };

                // The old file is removed before compiling; if compilation then fails, no proxy
                // remains, so the next load takes the rebuild path again.
                if (File.Exists(proxyDllPath))
                {
                    File.Delete(proxyDllPath);
                }

                CompileCodes(sourceCode, referencedAssemblies, proxyDllPath);
            }

            InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is rethrown with its cause, so that it is
            // not seen later as a null reference in one of the forwarding calls.
            try
            {
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent instead of returning
                // null.
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.GermanSA_Fahrbahn_ausserorts", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load the proxy assembly!", e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler to include debug information, and
            // GenerateExecutable set to false makes the output a library.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                if (results.Errors.HasErrors)
                {
                    StringBuilder errors = new StringBuilder();
                    // Every entry in the collection, warnings included, is appended on its own
                    // line to the exception message.
                    foreach (CompilerError error in results.Errors)
                    {
                        errors.AppendLine(error.ToString());
                    }
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }

        /// <summary>
        /// Each wrapper invokes its proxy method with no arguments and discards any return value;
        /// exceptions thrown inside the proxy arrive wrapped in TargetInvocationException.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Instances hold no state of their own; all of them share the single static proxy object.
        /// </summary>
        public GermanSA_Fahrbahn_ausserorts()
        {
        }
    }
}
