/*
 * Builds a helper assembly from a text template when needed, loads it, and forwards four
 * parameterless calls to an object created from it through reflection. The static constructor
 * decides whether to rebuild, compiles through CompileCodes, and then calls InitializeMethods to
 * bind the methods and create the shared instance. All state is static, so every instance of the
 * class forwards to the same helper object. A failure in compiling or loading escapes the static
 * constructor and surfaces as a type initialization exception on first use of the class.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class WadiBridgeParapet
    {
        /// <summary>
        /// The single helper object that all four forwarding methods invoke on; it stays null until
        /// InitializeMethods gets past method binding.
        /// </summary>
        private static Object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
    
        static WadiBridgeParapet()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;
            // The helper DLL is placed next to this assembly, while the template is read from the
            // running executable's directory, and the two directories need not be the same.
            string currentDirectoryPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(currentDirectoryPath, "3f0a48bc0b334d9b94ae500a590e3537_Proxy.dll");
            string applicationDirectoryPath = Path.GetDirectoryName(Application.ExecutablePath);
            string proxyDllTemplatePath = Path.Combine(applicationDirectoryPath, "ProxyDllTemplate.tpl");
            bool bUpdateProxyDll = false;
            // The helper is rebuilt only when it is missing or older than the template. If it
            // exists but the template is gone, the existing helper is loaded as it is.
            if (! System.IO.File.Exists(proxyDllPath))
                bUpdateProxyDll = true;
            else if (System.IO.File.Exists(proxyDllTemplatePath))
            {
                DateTime proxyDllModifiedTime = System.IO.File.GetLastWriteTime(proxyDllPath);
                DateTime proxyDllTemplateModifiedTime = System.IO.File.GetLastWriteTime(proxyDllTemplatePath);
                // The comparison is strict, so equal write times do not trigger a rebuild.
                if (proxyDllModifiedTime < proxyDllTemplateModifiedTime)
                    bUpdateProxyDll = true;
            }
           
            if (bUpdateProxyDll)
            {
                // This also runs when the helper is missing; if the template is missing as well,
                // ReadAllText throws FileNotFoundException.
                string proxyDllTemplateContent = System.IO.File.ReadAllText(proxyDllTemplatePath);
                // String.Replace changes every occurrence of each placeholder, and a placeholder
                // absent from the template is silently left unreplaced.
                string proxyDllContent = proxyDllTemplateContent.Replace("%SubassemblyClassName_Proxy%", "WadiBridgeParapet");
                proxyDllContent = proxyDllContent.Replace("%XamlFileName_Proxy%", "3f0a48bc0b334d9b94ae500a590e3537");
                proxyDllContent = proxyDllContent.Replace("%Version_Proxy%", "13.4.1358.0");
                string winformsAssemblyPath = "System.Windows.Forms.dll";
                string csharpAssemblyPath = "Microsoft.CSharp.dll";
                string systemAssemblyPath = "System.dll";
                string[] assemblyReferences = new string[] { winformsAssemblyPath, csharpAssemblyPath, systemAssemblyPath };
                // Deleting first means a failed compile leaves no helper behind, so the next run
                // finds it missing and tries the rebuild again.
                if (System.IO.File.Exists(proxyDllPath))
                    System.IO.File .Delete(proxyDllPath);

                CompileCodes(proxyDllContent, assemblyReferences, proxyDllPath);
            }

            // Loading runs both after a rebuild and when the existing helper is still newer than
            // the template.
            // It also runs when the template is gone.
            InitializeMethods(proxyDllPath);
        }

        /// <summary>
        /// Loads the helper and binds the four methods by name. A failure throws out of the static
        /// constructor with the real cause as its inner exception.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly _assembly = System.Reflection.Assembly.LoadFrom(dllFile);
                // The true argument makes a missing type throw, so that case also ends in the
                // catch.
                Type _subassemblyProxyType = _assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.WadiBridgeParapet", true);
            
                _DrawMethod = _subassemblyProxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = _subassemblyProxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = _subassemblyProxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = _subassemblyProxyType.GetMethod("GetOutputParameters");
      
                // Created only after the methods are bound; Activator.CreateInstance needs a
                // public parameterless constructor and otherwise throws, which the catch wraps.
                _subassemblyProxy = Activator.CreateInstance(_subassemblyProxyType);
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Failed to load assembly " + dllFile + "!", ex);
            }
        }

        /// <summary>
        /// Compiles source text into a DLL at outputDLLPath, and the true constructor argument
        /// requests debug information.
        /// </summary>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            System.CodeDom.Compiler.CompilerParameters oCompilerParameter = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            oCompilerParameter.GenerateExecutable = false;
            using (var codeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults oResults = codeProvider.CompileAssemblyFromSource(oCompilerParameter, sourceCodes);
                // Only errors stop the build, and warnings are ignored; the exception message
                // lists each CompilerError on its own line.
                if (oResults.Errors.HasErrors)
                {
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, oResults.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Each forwarding method passes no arguments and discards whatever the invoked method
        /// returns, so callers get no result back.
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

    }
}
