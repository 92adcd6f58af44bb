/*
 * Holds per-file transfer state: name, size, chunk count and the reader or writer used for the
 * file. The constructor starts with an empty name and zero counts.
 */
using System.IO;

namespace clishare
{
    public class FInfo
    {
        public string _NameFile
        {
            get; set;

        }
        public long _size
        {
            get; set;

        }
        public int _NumChunk
        {
            get; set;

        }
        public BinaryReader _File_reader;
        public BinaryWriter _File_writer;
        //----------------------------------------------
        public FInfo()
        {
            _NameFile = "";
            _size =0;
            _NumChunk = 0;

        }
        //-------------------------------------------------
    }
}
