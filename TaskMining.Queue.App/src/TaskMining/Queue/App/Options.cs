/*
 * Declares the command-line switches that the CommandLine parser binds into an Options instance
 * for Program.Run. Every switch is optional. The three path options without a default stay null
 * when omitted, and Run then substitutes locations under the fallback directory.
 */
using CommandLine;
using System.IO;

namespace TaskMining.Queue.App
{
    public sealed class Options
    {
        [Option('d', "workingDir", Required = false,
            HelpText = "Path to directory, where story logs, db and other application's runtime data")]
        public DirectoryInfo WorkingDirectory { get; set; }

        [Option('l', "logs", Required = false,
            HelpText = "Absolute or relative on working directory path to logs directory")]
        public DirectoryInfo LogsDirectory { get; set; }

        [Option('r', "rsettings", Required = false,
           HelpText = "Absolute or relative on working directory path to recorder configuration file(Settings)")]
        public FileInfo RecorderSettingsFile { get; set; }

        /// <summary>
        /// Defaults to the relative name config.json, which Run resolves against the working
        /// directory through MakeAbsolutePath.
        /// </summary>
        [Option('c', "config", Required = false,
            HelpText = "Absolute or relative on working directory path to configuration json file")]
        public FileInfo ConfigFile { get; set; } = new FileInfo("config.json");
    }
}
