// Stand-in for the .NET Framework SDK's gacutil.exe, which this machine lacks. It does only what
// MonadInstaller calls, "-nologo -silent -i <path>" and "-nologo -silent -u <name>", on a stand-in
// GAC: the folder "assembly" under %windir%, with one folder per assembly name.
using System;
using System.IO;
using System.Reflection;

namespace MonadPrivate {
    class Gacutil {
        static int Main(string[] args) {
            string gac = Path.Combine(Environment.GetEnvironmentVariable("windir"), "assembly");
            int i = 0;
            while (i < args.Length && (args[i] == "-nologo" || args[i] == "-silent"))
                i++;
            if (args.Length != i + 2)
                return 1;

            string operand = args[i + 1];
            try {
                if (args[i] == "-i") {
                    string dir = Path.Combine(gac, AssemblyName.GetAssemblyName(operand).Name);
                    Directory.CreateDirectory(dir);
                    File.Copy(operand, Path.Combine(dir, Path.GetFileName(operand)), true);
                    return 0;
                }
                if (args[i] == "-u" && Directory.Exists(Path.Combine(gac, operand))) {
                    Directory.Delete(Path.Combine(gac, operand), true);
                    return 0;
                }
            } catch (Exception e) {
                Console.Error.WriteLine(e.Message);
            }
            return 1;
        }
    }
}
