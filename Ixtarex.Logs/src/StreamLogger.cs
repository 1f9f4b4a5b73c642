using System.Text;
using System.IO;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Log &amp; output messages to specific <see cref="Stream"/>.
    /// </summary>
    public class StreamLogger : ILogger
    {
        /// <summary>
        /// A writer given by the caller is used as given; this class never flushes or disposes it, so text may stay
        /// buffered until the caller flushes it. A writer created from a stream flushes after each write.
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// Create a file logger that output to <see cref="StreamWriter"/>.
        /// </summary>
        /// <param name="writer">The <see cref="StreamWriter"/> used to output message (<see cref="StreamWriter.WriteLine(string)"/>).</param>
        public StreamLogger(StreamWriter writer)
        {
            // The caller keeps ownership of the writer and its lifetime.
            this.writer = writer;
        }

        /// <summary>
        /// Create a file logger that output to <see cref="StreamWriter"/> using specific <paramref name="encoding"/>.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> used to output message (<see cref="StreamWriter.WriteLine(string)"/>).</param>
        /// <param name="encoding">The <see cref="Encoding"/> used by the <see cref="StreamWriter"/></param>
        public StreamLogger(Stream stream, Encoding encoding)
            : this(new StreamWriter(stream, encoding) { AutoFlush = true })
        {
        }

        /// <summary>
        /// Create a file logger that output to <see cref="StreamWriter"/> using <see cref="Encoding.UTF8"/>.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> used to output message (<see cref="StreamWriter.WriteLine(string)"/>).</param>
        public StreamLogger(Stream stream)
            : this(stream, Encoding.UTF8)
        {
        }

        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        public void EntryAdded(LogEntry entry)
        {
            // This uses the same layout as ConsoleLogger, so both outputs show the same text for
            // an entry.
            writer.WriteLine(string.Format("[{0}] {1}: {2}", entry.Time, entry.Level, entry.Message));
        }
    }
}
