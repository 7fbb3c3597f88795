/*
 * Loads and saves object graphs to files as XML, binary or SOAP. Every Load method returns null
 * and every Save method returns false on any exception, so callers see failure only through those
 * results. The Save methods can create the target's directory first. Binary loading sends type
 * lookups through a nested binder that swaps one assembly name for another. The binder reads two
 * static fields, and each LoadBinary call overwrites them before deserializing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Serialization;

namespace welmeLor {
    public class Serialization {

        /// <summary>
        /// The result is typed object: on success it holds the deserialized T, and a missing or
        /// malformed file gives null.
        /// </summary>
        public static object LoadXml<T>(string fileName) {
            object rval = null;
            try {
                using (Stream stream = File.OpenRead(fileName)) {
                    XmlSerializer deserializer = new XmlSerializer(typeof(T));
                    rval = (T)deserializer.Deserialize(stream);
                }
            } catch (Exception ex) {
            }
            return rval;
        }

        public static bool SaveXml<T>(T obj, string fileName, bool createDir) {
            try {
                string dir = Path.GetDirectoryName(fileName);
                // A bare name such as "save.xml" has an empty directory and skips creation, while
                // "saves/save.xml" creates "saves" when createDir is true.
                if (createDir && !string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                // File.Create truncates an existing file before the serializer writes.
                using (FileStream fs = File.Create(fileName)) {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    XmlWriter outputStream = new XmlTextWriter(fs, System.Text.Encoding.UTF8);
                    serializer.Serialize(outputStream, obj);
                }
                return true;
            } catch (Exception ex) {
                return false;
            }
        }

        /// <summary>
        /// The binder reads these values, and LoadBinary replaces both on each call, so the
        /// defaults apply only before the first binary load.
        /// </summary>
        private static string SourceAssemblyShort = "Microsoft.Xna";
        private static string DestAssemblyFull    = "ExEnCore, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

        /// <summary>
        /// Redirects types from the source assembly to the destination assembly during deserialization.
        /// Only the destination assembly's types, primitives, strings, and arrays and generic
        /// collections of them are resolved; any other type named in the file stops the load.
        /// </summary>
        private sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                Type returntype = null;

                // This is a substring match, so a name such as "Microsoft.Xna.Framework" contains
                // "Microsoft.Xna" and is rewritten to the full destination name, dropping its
                // original version.
                if (assemblyName.Contains(SourceAssemblyShort)) {
                    assemblyName = DestAssemblyFull;
                }

                // Type.GetType returns null when the type cannot be found in that assembly, and
                // the next check turns that into a SerializationException.
                returntype = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));

                if (returntype == null || !IsAllowedType(returntype)) {
                    throw new SerializationException("Type " + typeName + " is not allowed in " + DestAssemblyFull);
                }
                return returntype;
            }

            private static bool IsAllowedType(Type type) {
                // Arrays are judged by their element type, so int[][] reduces to int and passes.
                if (type.IsArray) {
                    return IsAllowedType(type.GetElementType());
                }
                // Only the type arguments are checked here: List<string> passes, while
                // Dictionary<string, object> fails because object is neither primitive, string nor
                // from the destination assembly.
                if (type.IsGenericType && type.Namespace == "System.Collections.Generic") {
                    foreach (Type argument in type.GetGenericArguments()) {
                        if (!IsAllowedType(argument)) {
                            return false;
                        }
                    }
                    return true;
                }
                // This is an exact string match on the full assembly name, including version and
                // public key token.
                return type.IsPrimitive || type == typeof(string) || type.Assembly.FullName == DestAssemblyFull;
            }
        }

        public static object LoadBinary(string fileName, string sourceAssemblyShort, string destAssemblyFull) {
            // These are set before deserializing because the binder reads the statics during
            // Deserialize.
            SourceAssemblyShort = sourceAssemblyShort;
            DestAssemblyFull    = destAssemblyFull;
            object rval = null;
            try {
                using (FileStream stream = File.OpenRead(fileName)) {
                    BinaryFormatter deserializer = new BinaryFormatter();
                    //Allow all assembly versions during deserialization.
                    deserializer.Binder = new AllowAllAssemblyVersionsDeserializationBinder();
                    // Simple style lets deserialization accept an assembly version different from
                    // the one recorded in the stream.
                    deserializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    rval = deserializer.Deserialize(stream);
                }
            } catch (Exception ex) {
            }
            return rval;
        }

        public static bool SaveBinary(object obj, string fileName, bool createDir) {
            try {
                string dir = Path.GetDirectoryName(fileName);
                if (createDir && !string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                using (FileStream stream = File.Create(fileName)) {
                    BinaryFormatter serializer = new BinaryFormatter();
                    serializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    serializer.Serialize(stream, obj);
                }
                return true;
            } catch (Exception ex) {
                return false;
            }
        }

        /// <summary>
        /// Unlike LoadBinary, no binder is set here, so types are resolved as they are recorded in
        /// the file.
        /// </summary>
        public static object LoadSoap(string fileName) {
            object rval = null;
            FileStream stream = null;
            try {
                stream = File.OpenRead(fileName);
                SoapFormatter deserializer = new SoapFormatter();
                rval = deserializer.Deserialize(stream);
            } catch (Exception ex) {
            } finally {
                // The stream is closed in finally so it is released whether or not deserialization
                // throws.
                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
            }
            return rval;
        }

        public static bool SaveSoap(object obj, string fileName, bool createDir) {
            try {
                string dir = Path.GetDirectoryName(fileName);
                if (createDir && !string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                using (FileStream stream = File.Create(fileName)) {
                    SoapFormatter serializer = new SoapFormatter();
                    serializer.Serialize(stream, obj);
                }
                return true;
            } catch (Exception ex) {
                return false;
            }
        }
    }
}
