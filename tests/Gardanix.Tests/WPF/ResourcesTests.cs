/*
 * Builds a throwaway resources folder under the temp path and checks how
 * ApplicationResourcesManager loads it. The folder holds user settings, an application resources
 * file, one S16.v2 machine configuration and a Dutch translation file. The tests cover the locale
 * and location chosen in user settings and finding a machine config by product ID with its
 * parameter names translated. They also cover writing looked-up keys into each locale's file
 * unless translations are read-only, and SAP barcode options translated from a tab-separated
 * export. The last test checks that a user manual the server answers 404 for is not offered. xUnit
 * creates the class for each test, so every test gets its own folder, deleted in Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.WPF;
using Gardanix.Tests.Cloud;
using Xunit;

namespace Gardanix.Tests.WPF
{
    public class ResourcesTests : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "wpf-" + Guid.NewGuid().ToString("N"));
        string Res => Path.Combine(_root, "Resources");

        public ResourcesTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "user"));
            File.WriteAllText(Path.Combine(_root, "user", "AppSettings.xml"),
                "<Settings><SelectedLocationID>7</SelectedLocationID><SelectedLocale>nl</SelectedLocale></Settings>");
            Directory.CreateDirectory(Path.Combine(Res, "S16.v2", "translations"));
            File.WriteAllText(Path.Combine(Res, "AppResources.xml"),
                "<Resources><Locales><string>en</string><string>nl</string></Locales></Resources>");
            // Parameter 3 carries the product ID 4660 that the config lookups use, and parameter 1
            // carries the model name S16.
            File.WriteAllText(Path.Combine(Res, "S16.v2", "MachineConfig.xml"),
                "<ConfigParameters><Parameters>" +
                "<Parameter ParameterNumber=\"1\" Name=\"Model\" DataType=\"String\" Size=\"16\"><Values Value=\"S16\" Size=\"16\" /></Parameter>" +
                "<Parameter ParameterNumber=\"3\" Name=\"Product ID\" DataType=\"Number\" Size=\"2\"><Values Value=\"4660\" Size=\"2\" /></Parameter>" +
                "</Parameters></ConfigParameters>");
            File.WriteAllText(Path.Combine(Res, "S16.v2", "translations", "nl.xml"),
                "<Translations><Translation Key=\"Model\">Modelnaam</Translation></Translations>");
        }

        /// <summary>
        /// The recursive delete removes the whole tree, including the translation files the manager
        /// wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        ApplicationResourcesManager Manager(bool translationsReadonly) =>
            new ApplicationResourcesManager(_root, Path.Combine(_root, "temp"), Path.Combine(_root, "user"), translationsReadonly);

        [Fact]
        public void MachineConfigIsFoundAndTranslatedWithFallbackAndMissingKeysWritten()
        {
            var resources = Manager(false);
            Assert.Equal("nl", resources.SelectedLocale.Name);
            Assert.Equal(7, resources.SelectedLocationID);
            Assert.Equal(new[] { "en", "nl" }, resources.Locales.Select(c => c.Name));

            // Both 'M-S16H' here and 'S16' in the read-only test load this config with product ID
            // 4660, while 0x9999 finds none.
            Assert.True(resources.TryLoadMachineConfig("M-S16H", 4660, out MachineConfig config));
            Assert.Equal("S16", config.Name);
            // 'Model' has a Dutch translation; 'Product ID' has none, so it falls back to its
            // English name.
            Assert.Equal("Modelnaam", config.Parameters[0].DisplayName);
            Assert.Equal("Product ID", config.Parameters[1].DisplayName);

            // every looked-up key is added to each locale's file, the known translation kept
            var nl = File.ReadAllText(Path.Combine(Res, "S16.v2", "translations", "nl.xml"));
            Assert.Contains("Modelnaam", nl);
            Assert.Contains("Key=\"Product ID\"", nl);
            Assert.Contains("Key=\"Model\"", File.ReadAllText(Path.Combine(Res, "S16.v2", "translations", "en.xml")));
            Assert.False(resources.TryLoadMachineConfig("S16", 0x9999, out config));
        }

        [Fact]
        public void ReadOnlyTranslationsWriteNoFile()
        {
            Assert.True(Manager(true).TryLoadMachineConfig("S16", 4660, out MachineConfig config));
            Assert.Equal("Modelnaam", config.Parameters[0].DisplayName);
            // With read-only translations, no en.xml is created for the keys that were looked up.
            Assert.False(File.Exists(Path.Combine(Res, "S16.v2", "translations", "en.xml")));
        }

        [Fact]
        public void SapFieldsAreTranslatedFromTheSapExportAndBarcodeSliced()
        {
            Directory.CreateDirectory(Path.Combine(Res, "SAP", "translations"));
            File.WriteAllText(Path.Combine(Res, "SAP", "SAPFields_07.xml"),
                "<sapbarcode><attribute name=\"Colour\" SAPFieldCode=\"COLOR\" position=\"2\" field_size=\"2\"><value name=\"Red\" SAPValueCode=\"RD\" /></attribute>" +
                "<attribute name=\"Voltage\" SAPFieldCode=\"VOLT\" position=\"4\" field_size=\"3\" /></sapbarcode>");
            // Tab-separated columns, counted from 0: column 5 holds the field code, 6 its
            // translation, 10 the value code and 12 the value's translation.
            var row = string.Join("\t", new[] { "", "", "", "", "", "COLOR", "Kleur", "", "", "", "RD", "", "Rood" });
            // The row sits after six header lines and before two footer lines, and the file is
            // written as UTF-16 (Encoding.Unicode).
            var lines = Enumerable.Repeat("header", 6).Concat(new[] { row }).Concat(Enumerable.Repeat("footer", 2));
            File.WriteAllLines(Path.Combine(Res, "SAP", "translations", "nl.txt"), lines, Encoding.Unicode);

            var resources = Manager(false);
            Assert.True(resources.TryLoadSAPOptions("07", out SAPBarcodeOptions options));
            Assert.Equal("Kleur", options.SAPAttributes[0].DisplayName);
            Assert.Equal("Rood", options.SAPAttributes[0].Values[0].DisplayName);
            Assert.Equal("Voltage", options.SAPAttributes[1].DisplayName);

            // '07RD230' is sliced from index 2 for two characters, giving RD, and from index 4 for
            // three, giving 230. '08RD230' fails, and only the 07 SAP file exists.
            Assert.True(resources.TryParseBarcode("07RD230", out var raw));
            Assert.Equal("RD", raw["COLOR"]);
            Assert.Equal("230", raw["VOLT"]);
            Assert.False(resources.TryParseBarcode("08RD230", out raw));
        }

        [Fact]
        public void AUserManualTheServerDoesNotHaveIsNotOffered()
        {
            using (var server = new JasperServer())
            {
                // The manual's address on a local server that answers 404.
                File.WriteAllText(Path.Combine(Res, "AppResources.xml"),
                    "<Resources><Locales><string>nl</string></Locales><Documents><Applications><Application Name=\"EOL\"><Files>" +
                    $"<File Name=\"User Manual\" Path=\"{server.BaseUrl}manual.pdf\" Locale=\"nl\" />" +
                    "</Files></Application></Applications></Documents></Resources>");

                // The entry is present in the resources file, so the false result depends on the
                // server's 404 for the manual's address.
                Assert.False(Manager(true).HasUserManual("EOL"));
            }
        }
    }
}
