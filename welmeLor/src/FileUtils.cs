/*
 * Reports whether a path names an existing file with exactly matching case by listing its
 * directory; any exception, such as a null path or missing directory, yields false.
 */
using System;
using System.IO;
using System.Linq;

namespace welmeLor {
    public class FileUtils {

        public static bool CheckCaseSensitiveFilePath(string partialPath) {
            bool rval = false;
            try {

                string  compareFilePath = Path.GetFullPath(partialPath.Replace('/', Path.DirectorySeparatorChar));
                DirectoryInfo dirInfo   = new DirectoryInfo(Path.GetDirectoryName(compareFilePath));
                
                foreach (FileInfo fileInfo in dirInfo.EnumerateFiles()) {
                    // The comparison is ordinal, so "data/Map.txt" misses a disk file named
                    // map.txt even on a case-insensitive file system.
                    if (fileInfo.FullName == compareFilePath) {
                        rval = true;
                        break;
                    }
                }

            } catch (Exception ex) {
            }
            return rval;
        }

    }
}
