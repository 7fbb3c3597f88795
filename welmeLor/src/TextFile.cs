/*
 * Reads a text file into an array of its non-empty lines and writes an array of strings as lines,
 * creating the target directory when needed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace welmeLor {
    public class TextFile {
        /// <summary>
        /// The constructor is private, so the class is used only through its static methods.
        /// </summary>
        private TextFile() { }

        public static string[] ReadFile(string fileName) {
            TextReader tr = null;
            string[] rval = null;
            try {
                tr = File.OpenText(fileName);
                List<string> temp = new List<string>();
                string line = null;
                while ((line = tr.ReadLine()) != null) {
                    // Only zero-length lines are dropped; a line of spaces is kept.
                    if (line.Length > 0) {
                        temp.Add(line);
                    }
                }
                rval = new string[temp.Count];
                temp.CopyTo(rval);
            } catch (Exception ex) {
            } finally { 
                if (tr != null) {
                    tr.Close();
                    tr.Dispose();
                    tr = null;
                }
            }
            // Returns null when the file cannot be opened or read, and an empty array when it has
            // no non-empty lines.
            return rval;
        }

        public static void WriteFile(string[] data, string fileName) {
            TextWriter tw = null;
            // There is no catch here, so failures reach the caller, but finally still closes the
            // writer.
            try {
                string dir = Path.GetDirectoryName(fileName);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                tw = File.CreateText(fileName);
                foreach (string str in data) {
                    tw.WriteLine(str);
                }
            } finally {
                if (tw != null) {
                    tw.Close();
                    tw.Dispose();
                    tw = null;
                }
            }
        }
    }
}
