using System.IO;

namespace GalriFenServerLogInterface
{
    // One session's log, written as lines to a writer that the sessions share.
    public class LogOutput
    {
        private readonly TextWriter writer;

        public LogOutput(TextWriter writer)
        {
            this.writer = writer;
        }

        public void WriteLine(string message)
        {
            writer.WriteLine(message);
        }

        public void WriteLogOutput(string username, string message)
        {
            writer.WriteLine(username + ": " + message);
        }

        public void Flush()
        {
            writer.Flush();
        }

        // The writer stays open for the other sessions.
        public void Close()
        {
            writer.Flush();
        }
    }
}
