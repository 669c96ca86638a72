/*
 * Creates directories and resolves relative paths against the application's base directory rather
 * than the current working directory.
 */
using System;
using System.IO;

namespace ALNOVIK.Framework.Utility
{
    public static class PathHelper
    {
        public static void EnsurePath(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
