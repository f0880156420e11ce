/*
 * Makes sure the native SQLite library e_sqlite3.dll sits directly in the application's base
 * folder, which the code treats as the Microsoft.Data.Sqlite search folder. If the file is already
 * there, nothing is done. Otherwise a copy matching the process bitness is looked up, first in an
 * x64/x86 subfolder and then under runtimes\win-x64|win-x86\native, and copied up into the base
 * folder. Failures never escape as exceptions: the public method returns false and explains why in
 * ErrMessage.
 */
using System;
using System.IO;

namespace ElveBex.DraroTro
{
    public static class SQLiteLibraryHelper
    {
        private const string NativeLibraryName = "e_sqlite3.dll";

        /// <summary>
        /// Returns true only when the library is present in the base folder once the call ends;
        /// every failure path sets ErrMessage and returns false.
        /// </summary>
        public static bool EnsureESqlite3(out string ErrMessage)
        {
            ErrMessage = null;

            try
            {
                string SearchFolder = GetMicrosoftDataSqliteSearchFolder();

                if (string.IsNullOrWhiteSpace(SearchFolder))
                {
                    ErrMessage = "Не определена основная папка поиска e_sqlite3.dll";
                    return false;
                }

                string TargetPath = Path.Combine(SearchFolder, NativeLibraryName);

                // Once a copy has succeeded, later calls stop here and repeated calls cost only
                // this existence check.
                if (File.Exists(TargetPath))
                {
                    return true;
                }

                // Example: a 64-bit process with base folder C:\App\ first looks for
                // C:\App\x64\e_sqlite3.dll.
                string Arch = Environment.Is64BitProcess ? "x64" : "x86";
                string SourcePath = Path.Combine(SearchFolder, Arch, NativeLibraryName);

                // Fallback to the runtimes layout. If that file is also missing, SourcePath keeps
                // the arch-subfolder path, so the next check fails.
                if (!File.Exists(SourcePath))
                {
                    string Runtime = Environment.Is64BitProcess ? "win-x64" : "win-x86";
                    string RuntimeSourcePath = Path.Combine(
                        SearchFolder,
                        "runtimes",
                        Runtime,
                        "native",
                        NativeLibraryName);

                    if (File.Exists(RuntimeSourcePath))
                    {
                        SourcePath = RuntimeSourcePath;
                    }
                }

                if (!File.Exists(SourcePath))
                {
                    // The message names only the arch-subfolder path, even when the runtimes path
                    // was also tried.
                    ErrMessage =
                        "Не найдена нативная библиотека SQLite для текущей разрядности процесса." + Environment.NewLine +
                        "Папка поиска Microsoft.Data.Sqlite: " + SearchFolder + Environment.NewLine +
                        "Разрядность процесса: " + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                        "Ожидался файл: " + Path.Combine(SearchFolder, Arch, NativeLibraryName);

                    return false;
                }

                // overwrite is false, so a target that appears between the existence check and
                // this copy makes File.Copy throw IOException, which the handler below examines.
                File.Copy(
                    SourcePath,
                    TargetPath,
                    false);

                // A copy that returns without error but leaves no file is still treated as
                // failure.
                if (!File.Exists(TargetPath))
                {
                    ErrMessage = "Не удалось скопировать e_sqlite3.dll в папку поиска Microsoft.Data.Sqlite: " + TargetPath;
                    return false;
                }

                return true;
            }
            catch (IOException Ex)
            {
                // The try-block locals are out of scope here, so the folder is resolved again. If
                // the target now exists, for example because it was copied concurrently, the
                // IOException counts as success.
                string SearchFolder = GetMicrosoftDataSqliteSearchFolder();
                string TargetPath = string.IsNullOrWhiteSpace(SearchFolder)
                    ? null
                    : Path.Combine(SearchFolder, NativeLibraryName);

                if (!string.IsNullOrWhiteSpace(TargetPath) && File.Exists(TargetPath))
                {
                    return true;
                }

                ErrMessage = "Ошибка копирования e_sqlite3.dll: " + Ex.Message;
                return false;
            }
            catch (Exception Ex)
            {
                ErrMessage = "Ошибка подготовки e_sqlite3.dll: " + Ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Prefers AppDomain.CurrentDomain.BaseDirectory and falls back to AppContext.BaseDirectory
        /// when the first is blank or throws. It can return null or a blank string, which the
        /// caller checks.
        /// </summary>
        private static string GetMicrosoftDataSqliteSearchFolder()
        {
            string Folder = null;

            try
            {
                Folder = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                Folder = null;
            }

            if (!string.IsNullOrWhiteSpace(Folder))
            {
                return Folder;
            }

            try
            {
                Folder = AppContext.BaseDirectory;
            }
            catch
            {
                Folder = null;
            }

            return Folder;
        }
    }
}
