/*
 * Resolves an assembly from its full display name, first among assemblies already loaded in the
 * current AppDomain and then from files on disk. The first call to Load takes a snapshot of the
 * loaded assemblies and lists the files in the given directory and in its x86 subdirectory. Later
 * calls reuse that snapshot and those lists, so their path argument has no effect. A name not
 * found in the snapshot is checked against each file's assembly metadata, and only an exact
 * full-name match is loaded. Load returns null when nothing matches.
 */
using System;
using System.Linq;
using System.Reflection;
using Privovio.CommonLib;

namespace Privovio.SubiektNexoPlugin
{
    class LoadingAssembly
    {
        private Assembly[] currentAssemblies;

        private string[] filesAss;
        private string[] filesAssX86;
        /// <summary>
        /// Set by getAssemblies; once true, the snapshot and both file lists are never rebuilt.
        /// </summary>
        private bool isGetAssemblies;

        private Assembly[] getAssemblies(string path)
        {
            isGetAssemblies = true;
            currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            filesAss = GetFilesFromDirectory(path);
            // Builds the x86 subfolder path with a single separator: both "C:/app/" and "C:/app"
            // give "C:/app/x86". An empty path throws here, because index -1 is out of range.
            string x86str = path[path.Length - 1] == '/' ? path + "x86" : path + "/x86";
            filesAssX86 = GetFilesFromDirectory(x86str);
            return currentAssemblies;
        }

        public Assembly Load(string assemblyName, string path)
        {
            Assembly[] curAss = isGetAssemblies ? currentAssemblies : getAssemblies(path);
            
            for (int i = 0; i < curAss.Length; i++)
            {
                     if (curAss[i].FullName == assemblyName)
                {
                    Logger.DefaultLogger.Log(string.Format("1: {0}", assemblyName));
                        return curAss[i];
                }
            }

            //try to load assembly manually from files next to application main assembly
            return FindAssembliesInDirectory(assemblyName);
        }

        private Assembly FindAssembliesInDirectory(string assemblyName)
        {
            var files = filesAss;
            // Any name containing this text is searched only among the x86 files, never in the
            // main directory.
            if (assemblyName.Contains("InsERT.Moria.Security.Core"))
            {
                files = filesAssX86;
            }
            foreach (var file in files)
            {
                 if (TryLoadAssemblyFromFile(file, assemblyName, out Assembly assm))
                    return assm;
            }

            return null;
        }


       private bool TryLoadAssemblyFromFile(string file, string assemblyName, out Assembly assm)
        {
            try
            {
                file = new System.IO.FileInfo(file).FullName;
                // GetAssemblyName reads metadata without loading the file. Files that are not
                // assemblies throw, are logged, and the loop moves on. The comparison covers
                // version, culture and public key token.
                if (AssemblyName.GetAssemblyName(file).FullName == assemblyName)
                {
                    assm = Assembly.LoadFile(file);
                    return true;
                }
            }
            catch (Exception exc)
            {
                Logger.DefaultLogger.Log(String.Format("{0}:{1}", assemblyName, exc.Message));
            }
            assm = null;
            return false;
        }

        private string[] GetFilesFromDirectory(string directory)
        {
            string[] files = new string[0];
            try
            {
                files = System.IO.Directory.GetFiles(directory);
            }
            catch
            {
                // A missing or unreadable directory yields no files, so any later search of that
                // list just returns null.
                files = new string[0];
            }
            return files;
        }
    }
}
