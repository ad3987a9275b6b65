/*
 * Loads a class from an assembly file through reflection and calls its methods late-bound; it also
 * compares four-part file versions. The two-argument constructor checks its inputs and the file,
 * loads the named type, and creates an instance unless the type is static. The one-argument
 * constructor only stores the path, so InitType must run before Invoke. On that path Class stays
 * null, which leaves only static methods callable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Lannetra.Components.ElsterUtilities
{
    public class AssemblyHelper
    {
        protected Type Type { get; set; }

        protected object Class { get; set; }

        protected string FileName { get; set; }

        protected string ClassName { get; set; }

        public AssemblyHelper(string fileName, string className)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (string.IsNullOrEmpty(className))
            {
                throw new ArgumentNullException("className");
            }

            // Only this constructor checks that the file exists.
            if (!File.Exists(fileName))
            {
                throw new IOException(fileName + " does not exist.");
            }

            this.FileName = fileName;
            this.ClassName = className;

            this.Initialize();
        }

        public AssemblyHelper(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            this.FileName = fileName;
            this.ClassName = null;
        }

        public object Invoke(string methodName, ref object[] arguments)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentException("Parameter must not be null or empty.", "methodName");
            }

            if (Type == null)
            {
                throw new InvalidOperationException("Type must not be null.");
            }

            // A null Class invokes static members; ref and out values written by the target come
            // back in the elements of arguments.
            return Type.InvokeMember(methodName, BindingFlags.InvokeMethod, null, this.Class, arguments);
        }

        public Type GetTypeByName(string typeName)
        {
            Assembly asm = Assembly.LoadFrom(this.FileName);

            // Returns null when the assembly has no such type.
            return asm.GetType(typeName);
        }

        public object GetEnumObject(string enumTypeName, string enumValueName)
        {
            Type type = this.GetTypeByName(enumTypeName);

            object value = null;
            // Name matching is case-sensitive, and an undefined name yields null. enumTypeName
            // must name a type in the assembly.
            if (Enum.IsDefined(type, enumValueName))
            {
                value = Enum.Parse(type, enumValueName);
            }

            return value;
        }

        public void InitType(string TypeName)
        {
            Assembly asm = Assembly.LoadFrom(this.FileName);

            // Replaces Type only; Class keeps whatever instance the constructor created, or null.
            Type = asm.GetType(TypeName);
        }

        private void Initialize()
        {
            // Load, next, get the type info
            Assembly asm = Assembly.LoadFrom(this.FileName);
            this.Type = asm.GetType(this.ClassName);

            // create instance, unless type is static..
            if (this.Type != null)
            {
                // A C# static class is compiled as abstract and sealed, which is what IsTypeStatic
                // tests, and Activator cannot instantiate it.
                if (this.IsTypeStatic())
                {
                    this.Class = null;
                }
                else
                {
                    // nicht statische Klasse
                    // und das wollen wir
                    this.Class = Activator.CreateInstance(this.Type);
                }
            }
            else
            {
                // A missing type ends construction with this exception.
                throw new InvalidOperationException("Cannot find " + this.ClassName);
            }
        }

        private bool IsTypeStatic()
        {
            return (this.Type.IsAbstract) && (this.Type.IsSealed);
        }

        public static int CompareFileVersionTo(string fileName, int majorPart, int minorPart, int buildPart, int privatePart)
        {
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(fileName);
            return CompareFileVersionTo(fileInfo, majorPart, minorPart, buildPart, privatePart);
        }

        /// <summary>
        /// Uses the file version parts, not the product version.
        /// </summary>
        public static int CompareFileVersionTo(FileVersionInfo fileVersionInfo, int majorPart, int minorPart, int buildPart, int privatePart)
        {
            int fileMajorPart = fileVersionInfo.FileMajorPart;
            int fileMinorPart = fileVersionInfo.FileMinorPart;
            int fileBuildPart = fileVersionInfo.FileBuildPart;
            int filePrivatePart = fileVersionInfo.FilePrivatePart;

            return AssemblyHelper.CompareFileVersionTo(fileMajorPart, fileMinorPart, fileBuildPart, filePrivatePart, majorPart, minorPart, buildPart, privatePart);
        }

        public static int CompareFileVersionTo(int majorPartA, int minorPartA, int buildPartA, int privatePartA, int majorPartB, int minorPartB, int buildPartB, int privatePartB)
        {
            if (majorPartA > majorPartB)
            {
                return 1;
            }

            if (majorPartA != majorPartB)
            {
                return -1;
            }

            if (minorPartA > minorPartB)
            {
                return 1;
            }

            if (minorPartA != minorPartB)
            {
                return -1;
            }

            if (buildPartA > buildPartB)
            {
                return 1;
            }

            if (buildPartA != buildPartB)
            {
                return -1;
            }

            if (privatePartA > privatePartB)
            {
                return 1;
            }

            if (privatePartA != privatePartB)
            {
                return -1;
            }

            return 0;
        }
    }
}
