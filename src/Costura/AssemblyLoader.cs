/*
 * Resolves dependency assemblies that the runtime can't find by loading them from resources
 * embedded in this assembly. Attach hooks ResolveAssembly to the AppDomain's AssemblyResolve
 * event, once. Each request first returns an already loaded assembly with the same name and
 * culture. Otherwise it looks up the lowercase name in assemblyNames, inflates the resource if its
 * name ends in ".compressed", and loads the assembly from bytes. Names that no resource serves are
 * cached, so later requests for them return null at once.
 */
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
        /// <summary>
        /// Guards nullCache, which resolve requests from different threads may read and write.
        /// </summary>
        private static object nullCacheLock = new object();

        /// <summary>
        /// Full requested names, including version and culture, that no resource could serve.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps the lowercase simple name, prefixed with the culture for satellite assemblies, to a
        /// manifest resource name.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        /// <summary>
        /// Keyed like assemblyNames; when a key is present, the symbols are loaded together with
        /// the assembly.
        /// </summary>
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
            // Version and public key are not compared, so any loaded assembly with the same name
            // and culture satisfies the request.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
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
            byte[] buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // The inflated assembly is buffered in memory and rewound, because ReadStream needs a
            // Length that a DeflateStream can't report.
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
            // Returns null when no resource of that name exists.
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
            // Sizes the buffer from Length and fills it with one Read call.
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            string name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                // Example: a request for "LiteDB" with culture "de" looks up "de.litedb". A
                // neutral culture has an empty Name and adds no prefix.
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }
            byte[] rawAssembly;
            using (Stream stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }
                rawAssembly = ReadStream(stream);
            }
            using (Stream symbolStream = LoadStream(symbolNames, name))
            {
                if (symbolStream != null)
                {
                    byte[] rawSymbols = ReadStream(symbolStream);
                    return Assembly.Load(rawAssembly, rawSymbols);
                }
            }
            return Assembly.Load(rawAssembly);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // The cache holds full names, so the same assembly requested with another version
                // is tried again.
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
                // For a retargetable reference, the miss is cached and then the runtime's own load
                // is tried with the original name.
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
            // Example: a request for "Newtonsoft.Json, Culture=neutral" resolves to the resource
            // "costura.newtonsoft.json.dll", which is read uncompressed.
            assemblyNames.Add("litedb", "costura.litedb.dll");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll");
            assemblyNames.Add("system.buffers", "costura.system.buffers.dll");
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so only the first call subscribes the handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
