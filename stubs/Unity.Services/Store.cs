// Stand-in for the Unity Gaming Services back end: JSON tables in one folder that the processes on this machine share.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using UnityEngine;

namespace Unity.Services.Core
{
    internal static class Store
    {
        /// <summary>Overrides the folder (tests use their own); else the temp folder's graphite-ugs.</summary>
        internal const string DirVariable = "GRAPHITE_UGS_DIR";

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>One folder per cloud project and environment, as the services keep them apart.</summary>
        internal static string Folder
        {
            get
            {
                var root = Environment.GetEnvironmentVariable(DirVariable);
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "graphite-ugs");
                return Path.Combine(root, Application.cloudProjectId + "-" + UnityServices.Environment);
            }
        }

        /// <summary>Loads a table under the folder's lock, lets work read or change it, and writes it back.</summary>
        internal static R Update<T, R>(string table, Func<T, R> work) where T : new()
        {
            var dir = Folder;
            Directory.CreateDirectory(dir);
            using (Lock(dir))
            {
                var path = Path.Combine(dir, table + ".json");
                var data = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : new T();
                var result = work(data);
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(data, Json));
                File.Move(path + ".tmp", path, true);
                return result;
            }
        }

        /// <summary>An exclusive handle on the folder's lock file (an OS file lock, so it holds across processes).</summary>
        static FileStream Lock(string dir)
        {
            for (int i = 0; ; i++)
            {
                try { return new FileStream(Path.Combine(dir, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (i < 1000) { Thread.Sleep(5); }
            }
        }

        internal static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json);

        internal static string NewId(int length, string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789")
        {
            var c = new char[length];
            for (int i = 0; i < length; i++) c[i] = alphabet[System.Random.Shared.Next(alphabet.Length)];
            return new string(c);
        }
    }
}
