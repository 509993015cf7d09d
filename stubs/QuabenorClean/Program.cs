// Stand-in for QuabenorClean.exe, the product's clean tool, which cannot be had here.
// It removes the Quabenor installation folders; the installer runs it with /Quiet and /Signature:"...".
using System;
using System.IO;
using System.Linq;

namespace QuabenorClean
{
    static class Program
    {
        const string SignatureArgument = "/Signature:";

        static int Main(string[] args)
        {
            bool quiet = args.Any(arg => arg.Equals("/Quiet", StringComparison.OrdinalIgnoreCase));
            string signature = args.FirstOrDefault(arg => arg.StartsWith(SignatureArgument, StringComparison.OrdinalIgnoreCase))?.Substring(SignatureArgument.Length);
            Console.WriteLine("Signature: " + (signature ?? "None Specified"));

            string[] folders = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .Where(root => root.Length > 0)
                .Select(root => Path.Combine(root, "QuabenorBox", "Quabenor"))
                .Distinct()
                .Where(Directory.Exists)
                .ToArray();

            if (!quiet && folders.Length > 0)
            {
                Console.Write("Remove " + String.Join(", ", folders) + "? [y/N] ");
                if (!String.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Cancelled.");
                    return 1;
                }
            }

            try
            {
                foreach (string folder in folders)
                {
                    Directory.Delete(folder, true);
                    Console.WriteLine("Removed " + folder);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Failed: " + exception.Message);
                return 1;
            }

            return 0;
        }
    }
}
