/*
 * Static helpers for diagnostic steps. One writes an argument array to a file, and one copies a
 * file into a directory without overwriting a file that is already there. Another finds an
 * assembly's file on disk and copies it, along with any symbol file found beside it.
 * FindAndCopyAssemblyFileTo resolves a relative module path and passes the first match it finds to
 * CopyAssemblyFileTo.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using AlreTro.Diagnostic;
using Unity.Options;

namespace AlreTro.Steps.Diagnostic
{
    static class DiagnosticUtilities
    {
        /// <summary>
        /// Each array element becomes one line of the output file.
        /// </summary>
        public static void DumpArgumentsFile(string[] args, NPath outputFilePath)
        {
            outputFilePath.WriteAllLines(args);
        }

        internal static void CopyFileToDeduplicated(NPath sourceFilePath, NPath destinationDirectory, NPath destinationFileName)
        {
            // Only relative names are accepted, because the name is combined under
            // destinationDirectory and its stem and extension are reused for renamed copies.
            if (!destinationFileName.IsRelative)
                throw new ArgumentException("destinationFileName");

            // Suffix counter: if report.log and report1.log already exist, the loop tries
            // report1.log and then report2.log, and copies the file to report2.log.
            var i = 1;
            var fullPath = destinationDirectory.Combine(destinationFileName);
            while (fullPath.FileExists())
            {
                // Renamed candidates use only the file-name part, so any subdirectory in
                // destinationFileName is dropped for them.
                fullPath = destinationDirectory.Combine(string.Format("{0}{1}{2}", destinationFileName.FileNameWithoutExtension, i, destinationFileName.ExtensionWithDot));
                ++i;
            }

            sourceFilePath.Copy(fullPath);
        }

        internal static void FindAndCopyAssemblyFileTo(AssemblyDefinition assembly, NPath destinationDirectory)
        {
            var assemblyPath = assembly.MainModule.FileName.ToNPath();
            if (!assemblyPath.IsRelative)
            {
                CopyAssemblyFileTo(assembly, assemblyPath, destinationDirectory);
                return;
            }

            bool found = false;
            // Search order decides which copy wins: the current directory first, then
            // SearchDirectory entries, then IncludeDirectory entries, with each relative entry
            // made absolute against the current directory.
            var pathsToSearch = new System.Collections.Generic.List<NPath>() { (NPath)System.Environment.CurrentDirectory };
            if (LinkerOptions.SearchDirectory != null)
                pathsToSearch.AddRange(LinkerOptions.SearchDirectory.Select(p => p.IsRelative ? NPath.CurrentDirectory.Combine(p) : p));
            if (LinkerOptions.IncludeDirectory != null)
                pathsToSearch.AddRange(LinkerOptions.IncludeDirectory.Select(p => p.IsRelative ? NPath.CurrentDirectory.Combine(p) : p));
            foreach (var directory in pathsToSearch)
            {
                var fullPath = directory.Combine(assemblyPath);
                if (fullPath.Exists())
                {
                    CopyAssemblyFileTo(assembly, fullPath, destinationDirectory);
                    found = true;
                    break;
                }
            }

            // If no directory holds the file, this throws instead of skipping it.
            if (!found)
                throw new FileNotFoundException("Unable to locate assembly : " + assembly.MainModule.FileName);
        }

        /// <summary>
        /// Looks for Foo.pdb beside Foo.dll, then falls back to Foo.dll.mdb. The symbol search runs
        /// only when the module has symbols, and if neither file exists only the assembly is
        /// copied.
        /// </summary>
        private static void CopyAssemblyFileTo(AssemblyDefinition assembly, NPath assemblyPath, NPath destinationDirectory)
        {
            assemblyPath.Copy(destinationDirectory.Combine(assemblyPath.FileName));

            if (assembly.MainModule.HasSymbols)
            {
                var symbolsFullPath = assemblyPath.Parent.Combine(assemblyPath.FileNameWithoutExtension + ".pdb");
                if (!symbolsFullPath.FileExists())
                    symbolsFullPath = assemblyPath.Parent.Combine(assemblyPath.FileName + ".mdb");
                if (symbolsFullPath.FileExists())
                    symbolsFullPath.Copy(destinationDirectory.Combine(symbolsFullPath.FileName));
            }
        }
    }
}
