/*
 * A plain mutable record of byte and file counters, speed, phase and error text, with the strings
 * starting empty.
 */
namespace LanroLio
{
    class Progress
    {
        public long BytesDone, BytesTotal, FilesDone, FilesTotal, DownloadedNow;
        public double Speed;
        public string Phase = "";
        public string Current = "";
        public string Error = "";
    }
}
