/*
 * Detects a running instance through a lock file in the user's temp folder. Check turns the given
 * text into a file name, and InstanceFound creates that file if needed and then tries to open it.
 * Any exception on that open is taken to mean another process holds the file. The opened stream
 * and the path are kept in static fields so Close can release the stream and delete the file.
 * Close swallows every exception.
 */
using System.IO;

namespace MacroWin_Launcher
{
    public static class Instance
    {
        #region Variables

        #region Private Variables

        static FileStream fs = null;
        static string lockFile;

        #endregion

        #endregion

        #region Methods

        #region Public Methods

        #region Public Bool Methods

        public static bool Check(string text)
        {
            return InstanceFound(UniqueLock(text));
        }

        #endregion

        #region Public Void Methods

        public static void Close()
        {
            try
            {
                fs.Close();
                File.Delete(lockFile);
            }
            catch { }
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Concatenates the decimal code of each character, so "AB" becomes "6566".
        /// </summary>
        static string UniqueLock(string text)
        {
            string result = "";
            foreach (char c in text)
            {
                result += (int)c;
            }
            return result;
        }

        static bool InstanceFound(string lockName)
        {
            lockFile = Path.GetTempPath() + lockName + ".lock";

            if (!File.Exists(lockFile))
            {
                using (FileStream fs = new FileStream(lockFile, FileMode.Create))
                {
                    // successfully created lockFile
                }
            }

            try
            {
                // The open may fail, for example while another process has the file open, and that
                // counts as an instance found. On success, Close releases and deletes the file
                // before false is returned.
                fs = new FileStream(lockFile, FileMode.Open);
                // successfully accessed lockFile, indicating first process/instance of program
                Close();
                return false;
            }
            catch
            {
                // failed to access lockFile, indicating second+ process/instance of program
                return true;
            }
        }
    }
}
