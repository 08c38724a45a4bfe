/*
 * Runs the installer end to end against a throwaway Windows-like folder tree and checks what it
 * leaves behind. Run copies the installer and its product assembly into a sibling "installer"
 * folder and seeds two framework versions with machine.config holding Config. Each test adds files
 * through the callback, then Run launches the installer with windir redirected and requires exit
 * code 0. One test covers machine.config editing and backup numbering with no gacutil present; the
 * other supplies gacutil and checks the assembly folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests {
    /// <summary>
    /// The product name is upper case here while the product file is lower case, so the asserts
    /// need that entry removed regardless of case; the System.Management entry must survive.
    /// </summary>
    const string Config = "<configuration><runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">"
        + "<dependentAssembly><assemblyIdentity name=\"XUNIT.Abstractions\" /></dependentAssembly>"
        + "<dependentAssembly><assemblyIdentity name=\"System.Management\" /></dependentAssembly>"
        + "</assemblyBinding></runtime></configuration>";

    static readonly string Here = AppContext.BaseDirectory;

    // Makes an installer folder with a product assembly in a subfolder, and a stand-in %windir%
    // with two framework folders holding machine.config and one without; prepare(fw) adds to it.
    // Then starts the installer's native launcher as a user would.
    static string Run(string windir, Action<string> prepare) {
        // The installer folder sits beside WINDOWS in the same temp folder, so each test's tree is
        // separate.
        string installer = Path.Combine(Path.GetDirectoryName(windir), "installer");
        // Built with literal backslashes exactly as the tests build fw, so both refer to the same
        // path.
        string fw = windir + @"\Microsoft.NET\Framework";
        Directory.CreateDirectory(Path.Combine(installer, "lib"));
        foreach (string file in new[] { "MonadInstaller", "MonadInstaller.dll", "MonadInstaller.runtimeconfig.json" })
            File.Copy(Path.Combine(Here, file), Path.Combine(installer, file));
        File.Copy(Path.Combine(Here, "xunit.abstractions.dll"), Path.Combine(installer, "lib", "xunit.abstractions.dll"));
        // A non-assembly file at the top level; the run must still exit 0.
        File.WriteAllText(Path.Combine(installer, "readme.txt"), "not an assembly");
        foreach (string version in new[] { "v1.1.4322", "v2.0.50727" }) {
            Directory.CreateDirectory(Path.Combine(fw, version, "CONFIG"));
            File.WriteAllText(Path.Combine(fw, version, "CONFIG", "machine.config"), Config);
        }
        // v3.0 has no CONFIG folder, and the installer must pass over it without failing.
        Directory.CreateDirectory(Path.Combine(fw, "v3.0"));
        prepare(fw);

        var start = new ProcessStartInfo(Path.Combine(installer, "MonadInstaller")) { RedirectStandardOutput = true };
        // Only the child's windir changes, so the installer and gacutil resolve the assembly and
        // Framework folders under this temp tree.
        start.Environment["windir"] = windir;
        using Process process = Process.Start(start);
        // Reading all output before WaitForExit keeps a full pipe from blocking the child while
        // the test waits.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    static string NewWindir() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "WINDOWS");

    [Fact]
    public void StripsProductEntriesFromEachMachineConfigAndKeepsNumberedBackups() {
        string windir = NewWindir(), fw = windir + @"\Microsoft.NET\Framework";
        // The existing machine.config.old.0 in v1.1.4322 pushes that folder's new backup to
        // .old.1, while v2.0.50727 gets .old.0.
        string output = Run(windir, fw => File.WriteAllText(Path.Combine(fw, "v1.1.4322", "CONFIG", "machine.config.old.0"), "earlier"));

        // No gacutil.exe is placed, so the installer reports that and still exits 0.
        Assert.Contains("Cannot find gacutil.exe.", output);
        foreach (string version in new[] { "v1.1.4322", "v2.0.50727" }) {
            string config = File.ReadAllText(Path.Combine(fw, version, "CONFIG", "machine.config"));
            Assert.DoesNotContain("XUNIT", config);
            Assert.Contains("System.Management", config);
        }
        Assert.Equal("earlier", File.ReadAllText(Path.Combine(fw, "v1.1.4322", "CONFIG", "machine.config.old.0")));
        Assert.Equal(Config, File.ReadAllText(Path.Combine(fw, "v1.1.4322", "CONFIG", "machine.config.old.1")));
        Assert.Equal(Config, File.ReadAllText(Path.Combine(fw, "v2.0.50727", "CONFIG", "machine.config.old.0")));
    }

    [Fact]
    public void ReplacesProductAssembliesInTheGacThroughGacutil() {
        // The older copy sits in a folder that only the uninstall removes.
        string windir = NewWindir(), gac = Path.Combine(windir, "assembly"), older = Path.Combine(gac, "xunit.abstractions", "1.0");
        Directory.CreateDirectory(older);
        // A non-product folder that must come through untouched.
        Directory.CreateDirectory(Path.Combine(gac, "Other"));
        File.WriteAllText(Path.Combine(older, "xunit.abstractions.dll"), "older copy");
        File.WriteAllText(Path.Combine(gac, "Other", "Other.dll"), "not a product");
        string output = Run(windir, fw => {
            // gacutil is placed only under v2.0.50727, where the installer has to find it.
            foreach (string file in new[] { "gacutil.exe", "gacutil.dll", "gacutil.runtimeconfig.json" })
                File.Copy(Path.Combine(Here, file), Path.Combine(fw, "v2.0.50727", file));
        });

        Assert.Contains("Found gacutil at", output);
        // Uninstalling by name deletes the whole xunit.abstractions folder, version subfolder
        // included.
        Assert.False(Directory.Exists(older));
        // Install copied each assembly byte for byte into a folder named after its assembly name.
        foreach (string name in new[] { "MonadInstaller", "xunit.abstractions" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(Here, name + ".dll")), File.ReadAllBytes(Path.Combine(gac, name, name + ".dll")));
        Assert.Equal("not a product", File.ReadAllText(Path.Combine(gac, "Other", "Other.dll")));
    }
}
