/*
 * Ensures a copy of the WebView2 loader DLL sits in a per-user local application data folder and
 * points WebView2 at that folder. EnsureLoaderAvailable creates the folder, runs
 * ExtractLoaderIfNeeded, and only then calls SetLoaderDllFolderPath, so the file is in place
 * first. Extraction prefers an embedded deflate-compressed resource and rewrites the file only
 * when its bytes differ. Without a resource it keeps an existing file or copies one from the
 * application's base directory.
 */
#nullable enable
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace Updater
{
    internal static class WebView2LoaderBootstrap
    {
        private const string LoaderFileName = "WebView2Loader.dll";
        /// <summary>
        /// Tried in order and the first resource found wins, so the x86-specific name takes
        /// precedence.
        /// </summary>
        private static readonly string[] CosturaResourceNames =
        {
            "costura_win_x86.webview2loader.dll.compressed",
            "costura.webview2loader.dll.compressed",
        };

        public static void EnsureLoaderAvailable()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorreLio", "WebView2Loader");
            Directory.CreateDirectory(root);
            string target = Path.Combine(root, LoaderFileName);
            ExtractLoaderIfNeeded(target);
            CoreWebView2Environment.SetLoaderDllFolderPath(root);
        }

        private static void ExtractLoaderIfNeeded(string targetPath)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Stream? stream = null;
            foreach (string name in CosturaResourceNames)
            {
                stream = asm.GetManifestResourceStream(name);
                if (stream != null)
                    break;
            }

            // A using block accepts a null stream and simply skips disposal when no resource was
            // found.
            using (stream)
            {
                byte[] loaderBytes;

                if (stream == null)
                {
                    // With no embedded copy, any existing target is kept as is, even if it is
                    // stale.
                    if (File.Exists(targetPath))
                        return;

                    // Fallback: copy from disk or NuGet layout (repo / dev tree).
                    string alongside = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, LoaderFileName);
                    string repoLayout = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "runtimes", "win-x86", "native", LoaderFileName);
                    if (File.Exists(alongside))
                    {
                        File.Copy(alongside, targetPath, overwrite: true);
                        return;
                    }

                    if (File.Exists(repoLayout))
                    {
                        File.Copy(repoLayout, targetPath, overwrite: true);
                        return;
                    }

                    // Reached only when there is no resource, no existing target and neither
                    // on-disk copy.
                    throw new FileNotFoundException(
                        "WebView2Loader.dll was not embedded in the updater.",
                        LoaderFileName);
                }

                // The resource holds raw deflate data, which is decompressed fully into memory
                // before any comparison.
                using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    deflate.CopyTo(ms);
                    loaderBytes = ms.ToArray();
                }

                if (File.Exists(targetPath))
                {
                    byte[] existing = File.ReadAllBytes(targetPath);
                    // An identical file is left untouched; the length check avoids the byte loop
                    // when sizes differ.
                    if (existing.Length == loaderBytes.Length && BytesEqual(existing, loaderBytes))
                        return;
                }

                // Writing to a sibling temp file first leaves the old target intact if the write
                // fails; the delete is needed because File.Move here throws when the destination
                // exists.
                string tempPath = targetPath + ".tmp";
                File.WriteAllBytes(tempPath, loaderBytes);
                if (File.Exists(targetPath))
                    File.Delete(targetPath);
                File.Move(tempPath, targetPath);
            }
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }
    }
}
