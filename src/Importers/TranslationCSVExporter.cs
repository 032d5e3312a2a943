/*
 * Reads and writes a key-to-value table as a two-column CSV file. CsvToDictionary walks the text
 * one character at a time, with a flag for being inside quotes. It gathers characters into the
 * current field and fields into the current row. SerializeDictionaryToCsv writes one key,value row
 * per pair, quoting through Escape only the fields that need it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DialogueSystem.Runtime.Importers
{
    /// <summary>
    /// Translations as key,value rows. A field holding a comma, a quote or a line break is quoted,
    /// with its quotes doubled, so a file reads back exactly what was written.
    /// </summary>
    public static class TranslationCSVExporter
    {
        private static readonly char[] _quotedCharacters = { ',', '"', '\n', '\r' };

        public static async Task<Dictionary<string, string>> CsvToDictionary(string path)
        {
            var text = await File.ReadAllTextAsync(path);
            var dictionary = new Dictionary<string, string>();
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;

            void EndField()
            {
                fields.Add(field.ToString());
                field.Clear();
            }

            void EndRow()
            {
                EndField();
                // Rows with fewer than two fields, such as a blank line, are dropped; fields after
                // the second are ignored, and a repeated key keeps its last value.
                if (fields.Count >= 2)
                {
                    dictionary[fields[0]] = fields[1];
                }

                fields.Clear();
            }

            for (var i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (quoted)
                {
                    if (character != '"')
                    {
                        field.Append(character);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        // A doubled quote inside quotes is one literal quote, so "a""b" reads as
                        // a"b; ++i skips the second quote.
                        field.Append(text[++i]);
                    }
                    else
                    {
                        // A lone quote closes the quoted part; characters after it, up to the next
                        // comma, still join the same field.
                        quoted = false;
                    }
                }
                else if (character == '"')
                {
                    quoted = true;
                }
                else if (character == ',')
                {
                    EndField();
                }
                else if (character == '\n')
                {
                    EndRow();
                }
                else if (character != '\r')
                {
                    // A carriage return outside quotes is dropped, so CRLF and LF line ends read
                    // alike; inside quotes it is kept.
                    field.Append(character);
                }
            }

            // A last row with no trailing newline is ended here; text ending in a newline leaves
            // nothing pending, so no empty row is added.
            if (field.Length > 0 || fields.Count > 0)
            {
                EndRow();
            }

            return dictionary;
        }

        /// <summary>
        /// Creates the file's folder when it is missing.
        /// </summary>
        public static async Task SerializeDictionaryToCsv(Dictionary<string, string> dictionary, string path)
        {
            // Taking the full path first means a bare name such as "fr.csv" still yields a folder,
            // the current one, rather than an empty directory name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var csv = new StringBuilder();
            foreach (var pair in dictionary)
            {
                csv.Append(Escape(pair.Key)).Append(',').Append(Escape(pair.Value)).Append('\n');
            }

            await File.WriteAllTextAsync(path, csv.ToString());
        }

        private static string Escape(string field)
        {
            // For example, hello is written as is, while say "hi" becomes "say ""hi""" inside
            // quotes.
            if (field.IndexOfAny(_quotedCharacters) < 0)
            {
                return field;
            }

            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
