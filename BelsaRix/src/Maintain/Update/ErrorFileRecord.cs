/*
 * Plain record of one file's name together with its source and destination directories.
 */
namespace BelsaRix.Maintain.Update
{
    public class ErrorFileRecord
    {
        public string SrcDir
        {
            get;
            set;
        }

        public string DestDir
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }
    }
}
