/*
 * Runs the sample dialogue as a console program. It first points GoogleSheet's token and
 * spreadsheets URLs at the given address, then builds the scene with a credential. After that it
 * alternates between running frames until answers show or the dialogue ends, and reading a choice
 * from the console. The text already printed is tracked by its length, so each line played prints
 * only what was added since the last print.
 */
using System;
using System.Globalization;
using DialogueSystem.Runtime.Importers;

namespace Example
{
    /// <summary>
    /// The example host: builds the sample scene, runs its frames and plays the dialogue on the
    /// answers typed. Its argument is the spreadsheet service stand-in's address.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = (args.Length > 0 ? args[0] : "http://127.0.0.1:5057").TrimEnd('/');
            GoogleSheet.TOKEN_URL = address + "/token";
            GoogleSheet.SHEETS_URL = address + "/v4/spreadsheets/";

            var scene = SampleScene.Build(SampleScene.Credential("example-refresh-token"));
            var manager = scene.Manager;
            var ended = false;
            var printed = 0;
            manager.OnDialogueEnded += dialogue => ended = true;
            manager.OnLinePlayed += line =>
            {
                var text = scene.Text.GetParsedText();
                // Parsed text shorter than what was printed means the text was replaced, so the
                // count starts again and the new text prints from its beginning.
                if (text.Length < printed) printed = 0;
                if (text.Length > printed) Console.WriteLine(text.Substring(printed).Trim());
                printed = text.Length;
            };

            while (true)
            {
                // False means 120 seconds of game time (about 2400 frames of 0.05 s) passed with
                // neither an end nor answers shown, which exits with code 1.
                if (!SampleScene.RunUntil(() => ended || scene.ShownOptions().Length > 0))
                {
                    Console.WriteLine("The dialogue did not go on; see the log above.");
                    return 1;
                }

                if (ended)
                {
                    Console.WriteLine("(the dialogue has ended)");
                    return 0;
                }

                var options = scene.ShownOptions();
                Console.WriteLine("Answers (type a number, or speed <multiplier>):");
                for (var i = 0; i < options.Length; i++)
                {
                    Console.WriteLine($"  {i + 1}. {SampleScene.Label(options[i])}");
                }

                while (true)
                {
                    Console.Write("> ");
                    var input = Console.ReadLine();
                    // Null means the input stream has closed, which ends the program with code 0.
                    if (input == null) return 0;
                    input = input.Trim();
                    // "speed 1.5" parses with the invariant culture, so the decimal point works
                    // under any locale; the loop then asks again, as it does for any input that is
                    // neither a speed nor a valid number.
                    if (input.StartsWith("speed ") && float.TryParse(input.Substring(6), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var multiplier))
                    {
                        scene.Tester.SetSpeedMultiplier(multiplier);
                    }
                    else if (int.TryParse(input, out var number) && number >= 1 && number <= options.Length)
                    {
                        // Answers are shown from 1, so the number is shifted to the array index;
                        // the outer loop then runs frames again until the next answers or the end.
                        SampleScene.Click(options[number - 1]);
                        break;
                    }
                }
            }
        }
    }
}
