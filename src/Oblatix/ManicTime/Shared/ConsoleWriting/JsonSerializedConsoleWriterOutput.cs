/*
 * Writes console output as one JSON object per line with Type and Text properties, and ignores
 * every entry type other than Error and Info. Text from Continues entries is collected in a shared
 * buffer under a lock and printed together when an Always entry arrives. The printed Type is the
 * type of that final entry.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();
        
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Dropped entries never reach the buffer, so a filtered type between Continues
                // entries does not break up the text that is being collected.
                if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Info)
                {
                    return;
                }

                // The text is appended before lineEnding is checked, so an unknown ending still
                // leaves its text in the buffer for the next Always entry.
                _continueOutputBuffer.Append(entry);
                
                switch (lineEnding)
                {
                    case ConsoleLineEnding.Always:
                        // Example: Info "a" with Continues, then Error "b" with Always, prints
                        // {"Type":"Error","Text":"ab"}.
                        Console.WriteLine(JsonConvert.SerializeObject(new
                        {
                            Type = entryType.ToString(),
                            Text = _continueOutputBuffer.ToString()
                        }));

                        _continueOutputBuffer.Clear();
                        break;
                    
                    case ConsoleLineEnding.Continues:
                        break;
                    
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
