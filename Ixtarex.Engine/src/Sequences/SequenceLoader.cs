using System;
using System.IO;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Reads sequences from *.seq files. The layout of a *.seq file is not known to this code base,
    /// so no file can be read: FromStream reports that instead of guessing a format.
    /// </summary>
    public static class SequenceLoader
    {
        /// <summary>
        /// The four switches belong to the unknown file format and are not used.
        /// </summary>
        /// <exception cref="NotSupportedException">Always: the *.seq format is unknown.</exception>
        public static Sequence FromStream(Stream stream, SequenceHost host, bool option1, bool option2, bool option3, bool option4, string sourcePath)
        {
            throw new NotSupportedException("The *.seq file format is not known to this build; " + sourcePath + " cannot be read.");
        }
    }
}
