using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

// One SoftHSM configuration per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// A fresh SoftHSM2 token, standing in for the smart card, in its own token folder. It points
    /// SOFTHSM2_CONF at that folder and puts the token's reader in the stubs/HSWinSCard setting.
    /// </summary>
    public sealed class SoftHsmToken
    {
        public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        public const string UserPin = "1234";
        public const string SoPin = "5678";
        public const string CardATR = "3B07536F667448534D";

        public uint SlotId { get; }
        public string ReaderName { get; }
        public string Folder { get; }

        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>Sets a variable for managed code and for the native module alike.</summary>
        public static void SetEnv(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            setenv(name, value, 1);
        }

        public SoftHsmToken(string label = "HSTEST", bool cardInReader = true)
        {
            Folder = Directory.CreateTempSubdirectory("softhsm-").FullName;
            Directory.CreateDirectory(Path.Combine(Folder, "tokens"));
            string conf = Path.Combine(Folder, "softhsm2.conf");
            File.WriteAllText(conf, $"directories.tokendir = {Folder}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
            SetEnv("SOFTHSM2_CONF", conf);

            string output = Run("softhsm2-util", $"--init-token --free --label {label} --so-pin {SoPin} --pin {UserPin}");
            SlotId = uint.Parse(Regex.Match(output, @"reassigned to slot (\d+)").Groups[1].Value);
            ReaderName = $"SoftHSM slot ID 0x{SlotId:x}";
            SetEnv("HSWINSCARD_READERS", ReaderName + "=" + (cardInReader ? CardATR : ""));
        }

        public static string Run(string file, string args, string stdin = null)
        {
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin != null };
            using var p = Process.Start(psi);
            if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args} failed: {output}");
            return output;
        }
    }
}
