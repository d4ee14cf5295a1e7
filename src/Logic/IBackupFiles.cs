using System.Collections.Generic;
namespace ZaltaVel.Logic {
    public interface IBackupFiles { // the store's file operations, so the backup can be checked without a real folder
        bool Exists(string path);
        /// <summary>
        /// Returns IEnumerable, so an implementation may produce names lazily.
        /// </summary>
        IEnumerable<string> FileNames(string folder);
        void Copy(string from, string to);
        void Delete(string path);
        string ReadAllText(string path);
    }
}
