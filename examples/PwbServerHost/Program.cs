using System;
using System.Collections.Generic;
using System.IO;
using Aras.IOM;

namespace PwbServerHost
{
    /// <summary>
    /// Does the host's part: opens the store, loads the host data, then for each request file
    /// makes the host's Item with the file's text as Content and prints what ProcessRequest answers.
    /// Usage: PwbServerHost.exe [--db FILE] [--data AML-FILE]... REQUEST-FILE...
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string database = null;
            var dataFiles = new List<string>();
            var requestFiles = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--db" && i + 1 < args.Length) { database = args[++i]; }
                else if (args[i] == "--data" && i + 1 < args.Length) { dataFiles.Add(args[++i]); }
                else { requestFiles.Add(args[i]); }
            }
            try
            {
                Innovator innovator = Open(database);
                foreach (string file in dataFiles)
                {
                    Load(innovator, file);
                }
                foreach (string file in requestFiles)
                {
                    Console.WriteLine(Send(innovator, File.ReadAllText(file)));
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Opens the store (a fresh one in memory without a file) as the user "admin" and loads
        /// data/ into it the first time.
        /// </summary>
        internal static Innovator Open(string database)
        {
            bool fresh = database == null || !File.Exists(database);
            Innovator innovator = new Innovator(database ?? "PwbServerHost", "admin");
            if (fresh)
            {
                string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                foreach (string file in Directory.GetFiles(dataDir, "*.aml"))
                {
                    Load(innovator, file);
                }
            }
            return innovator;
        }

        internal static void Load(Innovator innovator, string amlFile)
        {
            Item result = innovator.applyAML(File.ReadAllText(amlFile));
            if (result.isError())
            {
                throw new Exception(amlFile + ": " + result.getErrorString());
            }
        }

        internal static string Send(Innovator innovator, string request)
        {
            Item input = innovator.newItem("Method", "PwbServerAddin");
            input.setProperty("Content", request);
            return new PwbServerAddin.PwbServer().ProcessRequest(innovator, input);
        }
    }
}
