/*
 * Stores and loads a list of command lines per model, in a text file named
 * saved_commands_for_{model}.txt under a Gardanix\Capture folder in the user's Personal folder.
 * Both methods lock the same static object, so a read and a rewrite in this process never
 * interleave. Loading gives an empty list when the file is missing, and saving replaces the whole
 * file with one command per line.
 */
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;

namespace Gardanix.Galileo.WPF.App
{
    public class SavedCommandService : ISavedCommandService
    {
        /// <summary>
        /// Static, so every instance of the service shares one lock; the lock does not guard
        /// against other processes.
        /// </summary>
        private static object _commandFileLock = new object();

        public IList<string> GetSavedCommands(string model)
        {

            // For model "A1" the path ends in Gardanix\Capture\saved_commands_for_A1.txt; the
            // folder is not created here, because reading only needs the file if it exists.
            var commandFile = new FileInfo(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Gardanix\Capture"), string.Format("saved_commands_for_{0}.txt", model)));
            lock (_commandFileLock)
            {
                if (commandFile.Exists)
                {
                    var savedCommands = new List<string>();
                    using (var sw = commandFile.OpenText())
                    {
                        string s;
                        while ((s = sw.ReadLine()) != null)
                        {
                            savedCommands.Add(s);
                        }

                        sw.Close();
                    }

                    return savedCommands;
                }
            }

            // A missing file gives an empty list rather than null.
            return new List<string>();
        }



        public void SaveCommands(string model, IList<string> commands)
        {
            var fileSystemUtility = new FileSystemUtility();
            var applicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Gardanix\Capture");

            // CreateText throws if the folder is missing, so the folder must exist before the file
            // is written.
            fileSystemUtility.EnsureDirectory(applicationDataPath);

            var commandFile = new FileInfo(Path.Combine(applicationDataPath, string.Format("saved_commands_for_{0}.txt", model)));

            lock (_commandFileLock)
            {
                // write the commands to the commands file
                if (commandFile.Exists)
                {
                    // Deleting first makes the new file hold only the given commands; an empty
                    // list leaves an empty file.
                    commandFile.Delete();
                }
                using (var sw = commandFile.CreateText())
                {
                    foreach (var command in commands)
                    {
                        sw.WriteLine(command);
                    }

                    sw.Close();
                }

            }
        }
    }
}
