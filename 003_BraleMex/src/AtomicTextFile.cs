/*
 * Saves text by writing it to a ".tmp" sibling, flushing that to disk, then swapping it over the
 * target, optionally keeping the old content as ".bak". The optional stage callback is called at
 * each step in order: Written, Flushed, BeforeReplace, Replaced. SaveSession separately holds a
 * file open with no sharing until it is disposed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace BraleMex
{
    public static class AtomicTextFile
    {
        public static void Write(string path, string text, bool preservePrevious,
            Action<AtomicSaveStage> stage = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tempPath = path + ".tmp";
            using (var handle = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
                FileShare.None))
            {
                // UTF-8 without a byte-order mark, so the file bytes match the text exactly.
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                handle.Write(bytes, 0, bytes.Length);
                if (stage != null) stage(AtomicSaveStage.Written);
                // Flush(true) also flushes operating-system buffers, so the data is on disk before
                // the swap.
                handle.Flush(true);
                if (stage != null) stage(AtomicSaveStage.Flushed);
            }

            if (stage != null) stage(AtomicSaveStage.BeforeReplace);
            // Up to five attempts 15 ms apart; an IOException on the fifth is rethrown.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (!File.Exists(tempPath))
                    {
                        // If the temp file is gone and the target already holds exactly this text,
                        // an earlier attempt's swap finished, so the save counts as done.
                        if (File.Exists(path) && File.ReadAllText(path) == text) break;
                        throw new IOException("Geçici kayıt henüz kullanılamıyor.");
                    }
                    if (!File.Exists(path))
                    {
                        File.Move(tempPath, path);
                    }
                    else
                    {
                        File.Replace(tempPath, path, preservePrevious ? path + ".bak" : null);
                    }
                }
                catch (PlatformNotSupportedException)
                {
                    // Mono can reject File.Replace; copy-backup + move preserves the last good state.
                    if (preservePrevious) File.Copy(path, path + ".bak", true);
                    File.Copy(tempPath, path, true);
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                    if (attempt == 4) throw;
                    Thread.Sleep(15);
                    continue;
                }
                break;
            }
            if (stage != null) stage(AtomicSaveStage.Replaced);
        }
    }

    public sealed class SaveSession : IDisposable
    {
        private FileStream handle;

        public SaveSession(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            handle = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
        }

        public void Dispose()
        {
            if (handle == null) return;
            handle.Dispose();
            handle = null;
        }
    }
}
