/*
 * Compiles one C# or Visual Basic source file to an .exe or .dll in the plugin folder through
 * CodeDom. The language comes from the file extension, a fixed set of references is added, and any
 * compiler error is raised as an exception listing every compiler message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;

namespace Visualizator
{
    static class Compiler
    {
        #region Public Methods
        /// <summary>
        /// Compile a c# or visual basic source file
        /// </summary>
        /// <param name="sourceName"></param>
        /// <param name="destinationName"></param>
        /// <param name="executable"></param>
        public static void Compile(string sourceName, string destinationName, bool executable = true)
        {
            FileInfo sourceFile = new FileInfo(sourceName);
            CodeDomProvider provider = null;

            // The invariant upper-casing makes the check case-blind, so "Plugin.Cs" matches. A
            // file with no extension or another extension throws.
            if (sourceFile.Extension.ToUpper(CultureInfo.InvariantCulture) == ".CS")
            {
                provider = CodeDomProvider.CreateProvider("CSharp");
            }
            else
                if (sourceFile.Extension.ToUpper(CultureInfo.InvariantCulture) == ".VB")
                {
                    provider = CodeDomProvider.CreateProvider("VisualBasic");
                }
                else
                {
                    throw new Exception("Source file must have a .cs or .vb extension");
                }

            if (provider != null)
            {
                // PluginPath is joined directly to the name, so it must end with a separator:
                // "plugins\" + "Grapher" with executable false gives "plugins\Grapher.dll".
                string path = string.Format(@"{0}{1}.{2}",
                                                MainWindow.PluginPath,
                                                destinationName,
                                                executable ? "exe" : "dll");
                CompilerParameters parameters = new CompilerParameters();

                // Add references
                parameters.ReferencedAssemblies.Add(MainWindow.PluginPath + @"..\contracts.dll");
                // These two references resolve in the folder one level above PluginPath.
                parameters.ReferencedAssemblies.Add(MainWindow.PluginPath + @"..\System.ComponentModel.Composition.Codeplex.dll");
                // Absolute paths, so compilation needs the .NET 4.0 reference assemblies installed
                // at exactly these locations.
                parameters.ReferencedAssemblies.Add(@"c:\Program Files\Reference Assemblies\Microsoft\Framework\.NETFramework\v4.0\PresentationCore.dll");
                parameters.ReferencedAssemblies.Add(@"C:\Program Files\Reference Assemblies\Microsoft\Framework\.NETFramework\v4.0\WindowsBase.dll");

                parameters.GenerateExecutable = executable;
                parameters.OutputAssembly = path;
                // The assembly is written to disk at OutputAssembly instead of only being loaded.
                parameters.GenerateInMemory = false;
                parameters.TreatWarningsAsErrors = false;

                var results = provider.CompileAssemblyFromFile(parameters, sourceName);
                // Warnings also land in Errors: only a real error makes this throw.
                if (results.Errors.HasErrors)
                {
                    // Each CompilerError's text is added on its own line, warnings included, after
                    // a header naming the source and the output path.
                    string errors = string.Format("Errors building {0} into {1}\r\n", sourceName, results.PathToAssembly);
                    foreach (CompilerError error in results.Errors)
                    {
                        errors += error + "\r\n";
                    }
                    throw new Exception(errors);
                }
            }
        }
        #endregion
    }
}
