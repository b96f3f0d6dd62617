using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        private static object nullCacheLock = new object();

        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        private static int isAttached;

        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            Assembly[] assemblies = currentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                AssemblyName assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            byte[] array = new byte[81920];
            int num;
            while ((num = source.Read(array, 0, array.Length)) != 0)
            {
                destination.Write(array, 0, num);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            if (fullName.EndsWith(".compressed"))
            {
                using (Stream stream = executingAssembly.GetManifestResourceStream(fullName))
                {
                    using (DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        MemoryStream memoryStream = new MemoryStream();
                        CopyTo(deflateStream, memoryStream);
                        memoryStream.Position = 0L;
                        return memoryStream;
                    }
                }
            }
            return executingAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string fullName;
            if (resourceNames.TryGetValue(name, out fullName))
            {
                return LoadStream(fullName);
            }
            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            byte[] array = new byte[stream.Length];
            stream.Read(array, 0, array.Length);
            return array;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            string text = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                text = requestedAssemblyName.CultureInfo.Name + "." + text;
            }
            byte[] array;
            using (Stream stream = LoadStream(assemblyNames, text))
            {
                if (stream == null)
                {
                    return null;
                }
                array = ReadStream(stream);
            }
            using (Stream stream2 = LoadStream(symbolNames, text))
            {
                if (stream2 != null)
                {
                    byte[] rawSymbols = ReadStream(stream2);
                    return Assembly.Load(array, rawSymbols);
                }
            }
            return Assembly.Load(array);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }
            AssemblyName assemblyName = new AssemblyName(e.Name);
            Assembly existingAssembly = ReadExistingAssembly(assemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }
            existingAssembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, assemblyName);
            if (existingAssembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }
                if ((assemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    return Assembly.Load(assemblyName);
                }
                return null;
            }
            return existingAssembly;
        }

        static AssemblyLoader()
        {
            assemblyNames.Add("litedb", "costura.litedb.dll");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll");
            assemblyNames.Add("system.buffers", "costura.system.buffers.dll");
        }

        public static void Attach()
        {
            bool flag = Interlocked.Exchange(ref isAttached, 1) == 1;
            if (flag)
            {
                return;
            }
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
