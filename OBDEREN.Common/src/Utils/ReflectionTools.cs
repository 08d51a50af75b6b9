/*
 * Loads an assembly by file name, appending .dll when it is missing. It tries the application base
 * directory first, then the directory of the core library that defines int, then the name as
 * given. It returns null when none of these files exists.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;

namespace OBDEREN.Common.Utils
{
    public static class ReflectionTools
    {
        public static Assembly LoadAssembly(string asm)
        {
            string fwDir = Path.GetDirectoryName(typeof(int).Assembly.Location);
            if (fwDir == null) fwDir = "";

            if (!asm.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                asm += ".dll";
            }

            string asmLocalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, asm);
            string asmFrameworkPath = Path.Combine(fwDir, asm);
            Assembly theAssembly = null;
            if (File.Exists(asmLocalPath))
            {
                theAssembly = Assembly.LoadFile(asmLocalPath);
            }
            else if (File.Exists(asmFrameworkPath))
            {
                theAssembly = Assembly.LoadFile(asmFrameworkPath);
            }
            else if (File.Exists(asm))
            {
                // The name as given may be a path relative to the current directory, and it is
                // loaded with LoadFrom rather than LoadFile.
                theAssembly = Assembly.LoadFrom(asm);
            }

            return theAssembly;
        }
    }
}
