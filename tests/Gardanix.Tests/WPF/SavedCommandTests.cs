/*
 * Checks that SavedCommandService keeps one command file per model under the Personal folder's
 * Gardanix/Capture path. A second save replaces the earlier list instead of adding to it, and a
 * fresh instance reads the latest list back.
 */
using System;
using System.IO;
using Gardanix.Galileo.WPF.App;
using Xunit;

namespace Gardanix.Tests.WPF
{
    public class SavedCommandTests
    {
        [Fact]
        public void SavedCommandsAreReloadedPerModel()
        {
            // A random model name makes the file start out absent and keeps it apart from any real
            // model's file.
            var model = "test-" + Guid.NewGuid().ToString("N");
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Gardanix", "Capture", $"saved_commands_for_{model}.txt");
            try
            {
                Assert.Empty(new SavedCommandService().GetSavedCommands(model));
                new SavedCommandService().SaveCommands(model, new[] { "get ver", "set 1 2" });
                new SavedCommandService().SaveCommands(model, new[] { "get ver", "reboot" });
                Assert.Equal(new[] { "get ver", "reboot" }, new SavedCommandService().GetSavedCommands(model));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
