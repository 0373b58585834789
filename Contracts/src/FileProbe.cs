using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Contracts
{
    /// <summary>
    /// Описывает файл, передаваемый фильтру
    /// </summary>
    /// 
    [Serializable]
    public class FileProbe : ISerializable
    {
        /// <summary>
        /// Имя файла без расширения
        /// </summary>
        public string Name;
        /// <summary>
        /// Расширение файла
        /// </summary>
        public string Ext;
        /// <summary>
        /// Имя файла с расширением
        /// </summary>
        public string NameExt;
        /// <summary>
        /// Абсолютный путь к файлу
        /// </summary>
        public string Path;
        /// <summary>
        /// Относительный путь к файлу, относительно местоположения программы
        /// </summary>
        public string RelativePath;
        /// <summary>
        /// Путь к папке файла
        /// </summary>
        public string Dir;
        /// <summary>
        /// Имя папки файла
        /// </summary>
        public string DirName;
        /// <summary>
        /// Первые 2048 байт файла
        /// </summary>
        public byte[] First2K;
        /// <summary>
        /// Первые 2048 байт файла, декодированные ASCI в строку
        /// </summary>
        public string FirstLines;
        /// <summary>
        /// Файл, открытый в кодировке ASCII для чтения
        /// </summary>
        public StreamReader f;
        /// <summary>
        /// Файл, открытый для бинарного чтения
        /// </summary>
        public FileStream fbin;

        /// <summary>
        /// Length of the file in bytes, taken from the binary stream when the probe is generated.
        /// </summary>
        public long FileSize;

        /// <summary>
        /// Lower-cased path exactly as passed in. Serialization stores this one, so a deserialized
        /// probe reopens the same file.
        /// </summary>
        private string _filePath;

        /// <summary>
        /// Set to true by every Generate call. It is not included in serialized data.
        /// </summary>
        public bool GuiAllowed;

        /// <summary>
        /// Last write time of the file, read when the probe is generated.
        /// </summary>
        public DateTime time;

        /// <summary>
        /// Leaves every field null and opens no files. Generate must be called before the probe is
        /// used.
        /// </summary>
        public FileProbe() { }

        /// <summary>
        /// Создает объект описания файла, взаимодействует с локальным окружением
        /// </summary>
        /// <param name="filepath">Путь к файлу</param>
        public FileProbe(string filepath)
        {
            // Opens two handles on the file. The caller owns them and has to release them with
            // CloseHandles.
            Generate(filepath);
        }

        /// <summary>
        /// Lower-cases the path before anything else, so every derived name and path comes out
        /// lower-case. Throws if the file cannot be opened.
        /// </summary>
        public void Generate(string filepath)
        {
            filepath = filepath.ToLower();
            _filePath = filepath;

            FileInfo fileInfo = new FileInfo(filepath);
            // FileInfo.Extension keeps the leading dot, and Substring(1) drops it. For "a.obj" the
            // result is "obj". A file with no extension gets an empty string.
            Ext = fileInfo.Extension.Length > 0 ? fileInfo.Extension.Substring(1) : "";
            Name = System.IO.Path.GetFileNameWithoutExtension(filepath);
            NameExt = System.IO.Path.GetFileName(filepath);
            Path = System.IO.Path.GetFullPath(filepath).ToLower();
            // The trailing separator lets a file name be appended directly to Dir.
            Dir = System.IO.Path.GetDirectoryName(Path).ToLower() + "\\";
            DirName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(Path)).ToLower();

            // The text reader and the binary stream are separate handles on one file, so reading
            // through one does not move the other.
            f = File.OpenText(Path);
            fbin = File.OpenRead(Path);
            First2K = new byte[2048];

            // If the file is shorter than 2048 bytes, the rest of First2K stays zero, and
            // FirstLines ends in NUL characters.
            fbin.Read(First2K, 0, 2048);
            // Rewinds the stream so a filter reading through fbin starts at byte 0.
            fbin.Seek(0, SeekOrigin.Begin);

            FileSize = fbin.Length;
            FirstLines = Encoding.ASCII.GetString(First2K);
            time = File.GetLastWriteTime(Path);

            //RelativePath

            Uri pathUri = new Uri(Path);
            // The trailing backslash makes the Uri treat the current directory as a folder.
            // Without it the last folder name would drop out of the relative path.
            Uri folderUri = new Uri(Environment.CurrentDirectory + "\\");
            Uri relativeUri = folderUri.MakeRelativeUri(pathUri);
            // MakeRelativeUri escapes characters and uses forward slashes. Unescaping and swapping
            // the slashes gives a Windows-style relative path. A file on another drive has none:
            // its absolute path stands instead.
            RelativePath = relativeUri.IsAbsoluteUri ? Path : Uri.UnescapeDataString(relativeUri.ToString()).Replace("/", "\\").ToLower();


            GuiAllowed = true;
        }

        /// <summary>
        /// Закрывает дескрипторы файлов
        /// </summary>
        public void CloseHandles()
        {
            // Both handles from Generate have to be closed to release the file.
            f.Close();
            fbin.Close();
        }


        /// <summary>
        /// Rebuilds the probe from the path alone by calling Generate, so the file must still exist
        /// and be readable where the object is deserialized.
        /// </summary>
        protected FileProbe(SerializationInfo info, StreamingContext context)
        {
            Generate(info.GetString("path"));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the path is serialized, not the open streams or the buffered bytes.
            info.AddValue("path", _filePath);
        }
    }
}
