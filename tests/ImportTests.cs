/*
 * Tests CallSheetProcessor two ways: fed by the GoogleSheet importer from the local SheetsServer,
 * and called directly with rows in memory. Each test instance gets its own temp folder, with
 * dialogue XML written under Dialogues and translation files under Languages, named with the
 * prefix calls. Import lays out a spreadsheet folder with two sheets and points the importer's
 * static URLs at a server on it. It then counts OnImportDone calls, which save the translations.
 * The tests cover which rows become files, how processor options shape the XML, what a refused
 * sign-in leaves behind, and how later saves merge with earlier files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DialogueSystem.Runtime.Importers;
using Example;
using Newtonsoft.Json;
using SheetsService;
using Xunit;

namespace DialogueSystem.Tests
{
    // Importing a spreadsheet and saving its translations.
    public class ImportTests
    {
        /// <summary>
        /// The header row names the XML element column, the id, the attribute columns and one text
        /// column per language. An element row opens a root whose second cell is its id, a row
        /// starting with / closes one, and call2 is a root with nothing inside.
        /// </summary>
        private const string Calls = "XMLelement\tid\tspeaker\tdefault\tcomment\ttext en-US\ttext de-DE\n" +
                                     "element\tcall1\n" +
                                     "dialog\n" +
                                     "dialogOption\t1\tCaller\t2\ta note\tHello\tHallo\n" +
                                     "dialogOption\t2\tPlayer\t\t\tBye\n" +
                                     "/dialog\n" +
                                     "/element\n" +
                                     "element\tcall2\n" +
                                     "/element\n";

        private readonly string _folder = TestKit.TempFolder();

        private CallSheetProcessor Processor() => new CallSheetProcessor
        {
            ImportPath = Path.Combine(_folder, "Dialogues"),
            TextImportPath = Path.Combine(_folder, "Languages"),
            TextMergeFilePrefix = "calls",
        };

        private async Task<int> Import(string refreshToken, CallSheetProcessor processor)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "sheets", "sheet1"));
            File.WriteAllText(Path.Combine(_folder, "sheets", "sheet1", "Calls.tsv"), Calls);
            // The copy renames the roots to skip1 and skip2. Replace is case-sensitive, so Caller
            // is untouched. Only SheetFilter keeps skip1.xml from being written.
            File.WriteAllText(Path.Combine(_folder, "sheets", "sheet1", "Skipped.tsv"), Calls.Replace("call", "skip"));
            using var server = new SheetsServer(Path.Combine(_folder, "sheets"));
            // These are static, so setting them points every later import in the process at this
            // server.
            GoogleSheet.TOKEN_URL = server.TokenUrl;
            GoogleSheet.SHEETS_URL = server.SheetsUrl;
            var done = 0;
            // The refresh token goes into the credential. An empty one hits the server's
            // IsNullOrEmpty check and gets a 400.
            var importer = new GoogleSheet.Importer("sheet1", SampleScene.Credential(refreshToken), processor.ProcessSheet)
            {
                SheetFilter = sheet => sheet.title != "Skipped",
                OnImportDone = () =>
                {
                    done++;
                    return processor.SaveTranslations();
                },
            };
            await importer.DoImport(false);
            return done;
        }

        [Fact]
        public async Task ImportsEachRootRowOfTheSheetsTheFilterLets()
        {
            var done = await Import("refresh", Processor());

            // Two root rows still give one call, because OnImportDone runs once per import, not
            // per root.
            Assert.Equal(1, done);
            var call1 = File.ReadAllText(Path.Combine(_folder, "Dialogues", "call1.xml"));
            Assert.Contains("  <element id=\"call1\"  >\n    <dialog  >\n" +
                            "      <dialogOption id=\"1\" speaker=\"Caller\" default=\"2\"  />\n" +
                            "      <dialogOption id=\"2\" speaker=\"Player\"  />\n    </dialog>\n  </element>\n", call1);
            // The spreadsheet id is recorded in the file as its source.
            Assert.Contains("source: sheet1", call1);
            Assert.True(File.Exists(Path.Combine(_folder, "Dialogues", "call2.xml")));
            Assert.False(File.Exists(Path.Combine(_folder, "Dialogues", "skip1.xml")));
            var english = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(_folder, "Languages", "calls-en-US.json")));
            // Keys join the root id, the nested element and the line id with dots.
            Assert.Equal("Hello", english["call1.dialog.1"]);
            Assert.Equal("Bye", english["call1.dialog.2"]);
        }

        [Fact]
        public async Task ARefusedSignInWritesNothingAndIsLogged()
        {
            using var log = new LogCapture();

            // The empty refresh token is refused, so OnImportDone never runs and no Dialogues
            // folder is made.
            var done = await Import("", Processor());

            Assert.Equal(0, done);
            Assert.False(Directory.Exists(Path.Combine(_folder, "Dialogues")));
            Assert.Contains("Error: System.Exception: HTTP/1.1 400", log.Text);
        }

        [Fact]
        public void ProcessSheetAppliesItsOptionsAndLogsAMismatchedClose()
        {
            var processor = Processor();
            // The test expects IdPrefix to go on the root id only (dialogOption keeps id 1),
            // CreateSubfolders to give the root its own folder, the wrapper tag to enclose the
            // file, and rows whose first cell is note to be dropped.
            processor.IdPrefix = "x_";
            processor.CreateSubfolders = true;
            processor.WrapperTag = "calls";
            processor.IgnoredRows.Add("note");
            processor.ProcessSheet("sheet1", "Calls", new[]
            {
                new[] { "XMLelement", "id", "comment", "text en-US" }, new[] { "element", "c1" }, new[] { "dialog" },
                new[] { "note", "n", "", "skip me" }, new[] { "dialogOption", "1", "hidden", "Hi" }, new[] { "/dialog" },
                new[] { "/element" },
            });

            var xml = File.ReadAllText(Path.Combine(_folder, "Dialogues", "x_c1", "x_c1.xml"));
            Assert.StartsWith("<calls>\n", xml);
            Assert.Contains("<element id=\"x_c1\"", xml);
            Assert.Contains("<dialogOption id=\"1\"  />", xml);
            Assert.DoesNotContain("note", xml);

            using var log = new LogCapture();
            // The /dialog row, at index 2 of the rows, closes while element is open. The test
            // expects that mismatch to be logged with the sheet title.
            processor.ProcessSheet("sheet1", "Broken", new[] { new[] { "XMLelement", "id" }, new[] { "element", "c2" }, new[] { "/dialog" } });
            Assert.Contains("Import failed at line 2 in 'Broken'", log.Text);
        }

        [Fact]
        public void ProcessSheetWritesWellFormedXmlFromOrdinaryCells()
        {
            // The header row "dialog " keeps a trailing space, and the cells hold <, & and quotes.
            // The file is read back with XDocument, so the test fails unless they are escaped.
            Processor().ProcessSheet("sheet1", "Calls", new[]
            {
                new[] { "XMLelement", "id", "operator", "actionOnEnd", "text en-US", "text de-DE" }, new[] { "element", "c1" },
                new[] { "dialog " }, new[] { "dialogOption", "1", "yes", "If($Score < 3, 'a', 'b')", "Tom & \"Jerry\"", "Tom und Jerry" },
                new[] { "/dialog" }, new[] { "/element" },
            });

            var option = XDocument.Load(Path.Combine(_folder, "Dialogues", "c1.xml")).Descendants("dialogOption").Single();
            Assert.Equal("If($Score < 3, 'a', 'b')", option.Attribute("actionOnEnd").Value);
            Assert.Equal("Tom & \"Jerry\"", option.Attribute("texten").Value);
        }

        [Fact]
        public async Task SaveTranslationsMergesOverTheExistingFiles()
        {
            var processor = Processor();
            string[][] Sheet(string firstText) => new[]
            {
                new[] { "XMLelement", "id", "text en-US", "text de-DE", "text xx-XX" }, new[] { "element", "c" }, new[] { "dialog" },
                new[] { "dialogOption", "1", firstText, "Eins", "One" }, new[] { "dialogOption", "2", "Two", "Zwei" },
                new[] { "/dialog" }, new[] { "/element" },
            };
            // The quote, comma and newline force quoting in the CSV.
            processor.ProcessSheet("sheet1", "Calls", Sheet("He said \"go, now\"\nthen left"));
            await processor.SaveTranslations();
            var second = Sheet("Changed");
            second[4] = new[] { "dialogOption", "3", "Three" };
            processor.ProcessSheet("sheet1", "Calls", second);
            await processor.SaveTranslations();

            var languages = Path.Combine(_folder, "Languages");
            var csv = await TranslationCSVExporter.CsvToDictionary(Path.Combine(languages, "calls-en-US.csv"));
            var json = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(languages, "calls-en-US.json")));
            foreach (var english in new[] { csv, json })
            {
                Assert.Equal("Changed", english["c.dialog.1"]);
                Assert.Equal("Two", english["c.dialog.2"]);
                Assert.Equal("Three", english["c.dialog.3"]);
                // Both formats carry the __COMMENT__ and __SOURCE__ entries along with the texts.
                Assert.Equal("AUTOGENERATED FILE! DO NOT MODIFY!", english["__COMMENT__"]);
                Assert.Equal("sheet1", english["__SOURCE__"]);
            }

            // Putting the first text back checks that quotes, a comma and a newline survive a CSV
            // save and read unchanged.
            processor.ProcessSheet("sheet1", "Calls", Sheet("He said \"go, now\"\nthen left"));
            await processor.SaveTranslations();
            csv = await TranslationCSVExporter.CsvToDictionary(Path.Combine(languages, "calls-en-US.csv"));
            Assert.Equal("He said \"go, now\"\nthen left", csv["c.dialog.1"]);
            Assert.Equal("Zwei", (await TranslationCSVExporter.CsvToDictionary(Path.Combine(languages, "calls-de-DE.csv")))["c.dialog.2"]);
            // The test expects no xx-XX file at all, although the first sheet had an xx-XX text.
            Assert.False(File.Exists(Path.Combine(languages, "calls-xx-XX.csv")));
        }
    }
}
