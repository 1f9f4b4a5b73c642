using System.IO;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Used to stream data for saving and loading (text or binary).<br/>
    /// Data is saved in an isolated folder at OS level (Sandboxed application)
    /// </summary>
    public class SaveStream : TalrolinStream
    {
        /// <summary>
        /// The file type defaults to Save, so a caller that gives only a path opens a file in the
        /// save folder.
        /// </summary>
        internal SaveStream( string relativePath, PathResolver.FileType fileType = PathResolver.FileType.Save)
        : base( relativePath, fileType )
        {
        }

        /// <summary>
        /// Factory method, open a save stream.<br/>
        /// <param name="relativePath"> Relative to save folder, which is sandboxed for application data.</param>
        /// </summary>	
        public static SaveStream Open( string relativePath )
        {
            return new SaveStream( relativePath, PathResolver.FileType.Save );
        }

        /// <summary>
        /// Factory method, open a save stream in read-only mode.<br/>
        /// Can read native system files such as time changes, etc. + read-write in app folders.
        /// <param name="relativePath"> Absolute path to file.</param>
        /// </summary>	
        public static SaveStream OpenRead( string relativePath )
        {
            return new SaveStream( relativePath, PathResolver.FileType.SaveRead );
        }
        
        
        /// <summary>
        /// Factory method, open a save stream in append mode.<br/>
        /// <param name="relativePath"> Relative to save folder, which is sandboxed for application data.</param>
        /// </summary>	
        public static SaveStream OpenAppend( string relativePath )
        {
            return new SaveStream( relativePath, PathResolver.FileType.Append );
        }
        
        /// <summary>
        /// Complex function to read a stream entirely and return it's content as a string. <br/>
        /// Useful for text files such as scripts, json objects or xml structures. <br/>
        /// Performs a native stream read and managed stream read to interpret text / characters.
        /// </summary>	
        public new static string ReadAllText( string relativePath )
        {
            using (StreamReader sr = new StreamReader(SaveStream.OpenRead( relativePath )))
            {
                return sr.ReadToEnd();
            }
        }
        
        /// <summary>
        /// Utility function that returns if a relative path is available within application sandbox.
        /// </summary>	
        public new static bool Exists(string relativePath)
        {
            using (var __asset = SaveStream.OpenRead( relativePath ))
            {
                return __asset.IsOpen;
            }
        }
    }
}
