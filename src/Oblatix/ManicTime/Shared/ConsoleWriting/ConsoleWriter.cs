namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleWriterEntryType
    {
        Info,
        Error
    }

    public enum ConsoleLineEnding
    {
        Always,
        Continues
    }

    public interface IConsoleWriterOutput
    {
        void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
    }

    /// <summary>
    /// The program's console messages; they go to the output the start hands in, and nowhere before that.
    /// </summary>
    public static class ConsoleWriter
    {
        private static IConsoleWriterOutput _output;

        public static void Initialize(IConsoleWriterOutput output)
        {
            _output = output;
        }

        public static void Info(string text)
        {
            _output?.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.Always);
        }

        public static void Error(string text)
        {
            _output?.Write(ConsoleWriterEntryType.Error, text, ConsoleLineEnding.Always);
        }
    }
}
