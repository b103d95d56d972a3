/*
 * Appends timestamped lines to a text file per day in a configured folder, creating the folder
 * first when needed.
 */
using System;
using System.IO;
namespace Interface_Actualiza_Inventario
{
    public class Log
    {
        private readonly string Path;

        public Log(string Path)
        {
            this.Path = Path;
        }

        /// <summary>
        /// Each call reopens the file in append mode and closes it again. Entries therefore build
        /// up across calls and across runs on the same day, and the file is created on the first
        /// write.
        /// </summary>
        public void Add(string sLog)
        {
            CreateDirectory();
            string sFileName = GetNameFile();

            string data = "";
            data += DateTime.Now.ToString() + " - " + sLog + Environment.NewLine;

            StreamWriter sw = new StreamWriter(Path + "/" + sFileName, true);
            sw.Write(data);
            sw.Close();
        }

        private string GetNameFile()
        {
            // Month and day are not zero-padded, so month 3 and day 5 give a name ending
            // "_3_5.txt".
            string nameFile = "log_ActualizaInventario_" + DateTime.Now.Year.ToString()
                + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Day.ToString() + ".txt";

            return nameFile;
        }

        private void CreateDirectory()
        {
            try
            {
                if (!Directory.Exists(Path))
                    Directory.CreateDirectory(Path);
            }
            catch (DirectoryNotFoundException ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
