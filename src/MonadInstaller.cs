/*
 * Installs the managed assemblies found beside this program into the GAC and cleans them out of
 * every machine.config under the Framework directory. Main fills the shared static list with each
 * assembly's simple name and path, searching the directory tree that holds its own executable. It
 * then locates gacutil.exe, uninstalls each entry by name and reinstalls it by path. Last, each
 * machine.config loses the dependentAssembly elements that name a collected assembly. The list
 * must be filled first, because the GAC steps and the XML pruning all read it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Text;
using System.Xml;
using System.Reflection;



namespace MonadPrivate {
    class MonadInstaller {
        /// <summary>
        /// Each entry is a string[2]: index 0 is the simple assembly name, index 1 is the full file
        /// path.
        /// </summary>
        static ArrayList assemblyNames = new ArrayList();
        static string    gacutilPath;
        static string    machineConfigPath;

        [STAThread]
        static void Main(string[] args) {
            Process currentProcess  = Process.GetCurrentProcess();
            ProcessModule  mainModule;

            mainModule = currentProcess.MainModule;
            String directoryName = Path.GetDirectoryName(mainModule.FileName);
            RecursiveFindAssemblies(directoryName, assemblyNames);

            // This is a depth-first search, so the first gacutil.exe met is used, following
            // enumeration order.
            gacutilPath = RecursiveFindFile(
               Environment.GetEnvironmentVariable("windir")
               + @"\Microsoft.NET\Framework"

               , "gacutil.exe");

            if (gacutilPath == null) {
                Console.WriteLine("Cannot find gacutil.exe.  GAC uninstall/install will not be done, and");
                Console.WriteLine("Monad will probably not work properly.");
            } else {
                Console.WriteLine("Found gacutil at '" + gacutilPath + "'.");

                Console.WriteLine("Removing old assemblies from the GAC.");
                // Uninstalling by name before installing by path clears older copies that share a
                // name; gacutil exit codes are ignored.
                FlatUninstallGac(assemblyNames);
                Console.WriteLine("Installing new assemblies into the GAC.");
                FlatUpdateGac(assemblyNames);

                Console.WriteLine();
            }

            DirectoryInfo dirInfo =
                new DirectoryInfo(Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework");

            Console.WriteLine("Removing dependentAssembly nodes from machine.config.");
            // Each version subdirectory is searched on its own, so every installed version's
            // machine.config gets patched, but only the first match in each.
            foreach (DirectoryInfo subDir in dirInfo.GetDirectories()) {
                machineConfigPath = RecursiveFindFile(subDir.FullName, "machine.config");
                if (machineConfigPath != null) {
                    FixMachineConfig(machineConfigPath);
                }
            }
        }

        static void FixMachineConfig(string fileName) {
            XmlTextReader reader = new XmlTextReader(fileName);
            // With both resolvers null, no external DTDs or entities are fetched during the load.
            reader.XmlResolver = null;
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            
            // Keeps the original formatting in the rewritten file.
            document.PreserveWhitespace = true;

            document.Load(reader);

            RecursiveRemoveNodes(document);

            // The output goes to a side file in the encoding detected while reading, so the
            // original stays intact until the swap.
            XmlTextWriter writer = new XmlTextWriter(fileName + ".new",
                reader.Encoding);

            document.Save(writer);

            // Flush reader so that we can move it.
            reader.Close();
            // The writer must be closed so the .new file is complete before it is moved into
            // place.
            writer.Close();

            string uniqueName;

            uniqueName = GetUniqueFileName(fileName + ".old");

            // The original is renamed aside first, which frees its name for the new file.
            File.Move(fileName, uniqueName);
            Console.WriteLine("\n\nSaved old machine.config as '" + uniqueName + "'.");

            File.Move(fileName + ".new", fileName);

        }

        /// <summary>
        /// Returns true when the parent should remove this node. That happens when it is a
        /// dependentAssembly whose assemblyIdentity name matches a collected name, compared
        /// case-insensitively. Otherwise it recurses into the children. Removals are gathered first
        /// and applied after the loop, so ChildNodes is not changed while it is being enumerated.
        /// </summary>
        static bool RecursiveRemoveNodes(XmlNode parentNode) {
            if (parentNode.Name.ToLower() == "dependentassembly") {
                foreach (XmlNode child in parentNode.ChildNodes)
                    if (child.Name.ToLower() == "assemblyidentity") {
                        XmlAttributeCollection  attributes;
                        attributes = child.Attributes;
                        string asmName = attributes.GetNamedItem("name").Value.ToLower();

                        foreach (string[] assemblyData in assemblyNames.ToArray())
                            if (assemblyData[0].ToLower() == asmName) {
                                Console.Write(".");
                                return true;
                            }
                    }
            }

            ArrayList nodesToRemove = new ArrayList();

            foreach (XmlNode child in parentNode.ChildNodes)
                if (RecursiveRemoveNodes(child)) {
                    nodesToRemove.Add(child);
                }

            foreach (XmlNode child in nodesToRemove.ToArray()) {
                parentNode.RemoveChild(child);
            }
            
            return false;
        }

        /// <summary>
        /// Checks a directory's files before its subdirectories and compares names
        /// case-insensitively; returns the full path, or null if nothing matches.
        /// </summary>
        static string RecursiveFindFile(string directoryName, string fileName) {
            DirectoryInfo dirInfo = new DirectoryInfo(directoryName);
            FileInfo[] files = dirInfo.GetFiles();

            foreach (FileInfo file in files)
            if (file.Name.ToLower() == fileName.ToLower())
                return file.FullName;

            DirectoryInfo[] dirs = dirInfo.GetDirectories();
            foreach (DirectoryInfo dir in dirs) {
                string foundFile = RecursiveFindFile(dir.FullName, fileName);
                if (foundFile != null)
                    return foundFile;
            }

            return null;
        }


        /// <summary>
        /// When block is true, waits and returns the exit code; otherwise returns 0 at once.
        /// UseShellExecute false starts the executable directly.
        /// </summary>
        static int ExecuteShellCommand (string fileName, string arguments, bool block) {
            using Process proc = new Process();
            proc.EnableRaisingEvents = false;

            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.FileName = fileName;
            proc.StartInfo.Arguments = arguments;
            proc.Start();
            if (block) {
                proc.WaitForExit();
                return proc.ExitCode;
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Tries to load every file as an assembly, skipping bad-image and load failures; other
        /// exceptions propagate. This program's own executable sits in the starting directory, so
        /// it is collected too.
        /// </summary>
        static void RecursiveFindAssemblies(string directoryName, ArrayList names) {
            DirectoryInfo dirInfo = new DirectoryInfo(directoryName);
            FileInfo[] files = dirInfo.GetFiles();

            foreach (FileInfo file in files) {
                try {
                    Assembly asm = Assembly.LoadFrom(file.FullName);
                    string[] assemblyData = new string[2];
                    assemblyData[0] = asm.GetName().Name;
                    assemblyData[1] = file.FullName;
                    names.Add(assemblyData);
                }
                catch (BadImageFormatException)
                { }
                catch (FileLoadException)
                { }
            }

            {
                DirectoryInfo[] dirs = dirInfo.GetDirectories();
                foreach (DirectoryInfo dir in dirs)
                RecursiveFindAssemblies(dir.FullName, names);
            }
        }

        static void FlatUninstallGac(ArrayList names) {
            foreach (string[] assemblyData in names.ToArray()) {
                ExecuteShellCommand(
                  gacutilPath, "-nologo -silent -u \"" +
                  assemblyData[0].Replace("\"", "") + "\""
                  , true);
                Console.Write(".");
            }
            Console.WriteLine();
        }

        
        /// <summary>
        /// Picks the lowest free numeric suffix: if machine.config.old.0 and .1 exist, it returns
        /// machine.config.old.2.
        /// </summary>
        static String GetUniqueFileName(String baseName) {
            long fileVersion;
            for (fileVersion = 0;File.Exists(baseName + "."
                + fileVersion);fileVersion++)
            { }
            return baseName + "." + fileVersion;
        }

        static void FlatUpdateGac(ArrayList names) {
            foreach (string[] assemblyData in names.ToArray()) {

                ExecuteShellCommand(
                  gacutilPath, "-nologo -silent -i \"" +
                  assemblyData[1].Replace("\"", "") + "\""
                  , true);
                Console.Write(".");
            }
        }

    }}
