using System;
using System.Collections.Generic;
using System.IO;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
    /// <summary>
    ///     Reads the demo screens' CSV files: a fixed set of files (names mirror the screen
    ///     order) under [app data folder]/Demo. Files are read whole -- a real CSV has quoted
    ///     multi-line cells, so per-line reading is not an option -- and the text goes through the
    ///     parser in one go. Not found is an outcome, never an exception; everything else is
    ///     contained per file.
    /// </summary>
    public sealed class DemoScreenLoader
    {
        /// <summary>The demo files folder, relative to the data path (app data folder in builds).</summary>
        public const string FolderName = "Demo";

        /// <summary>The fixed file set, one per screen in screen order.</summary>
        private readonly string[] _fileNames =
        {
            "demo-screen-1.csv",
            "demo-screen-2.csv",
            "demo-screen-3.csv"
        };

        private readonly IDemoTableParser _parser;
        private readonly DemoTableLimits _limits;

        public DemoScreenLoader(string dataPath, IDemoTableParser parser, DemoTableLimits limits)
        {
            // A null data path falls back to an empty string, making the folder the relative
            // "Demo".
            Folder = Path.Combine(dataPath ?? string.Empty, FolderName);
            _parser = parser;
            _limits = limits;
        }

        public string Folder { get; }

        /// <summary>The fixed file set: index 0 is screen 1. The count is the screen count.</summary>
        public IReadOnlyList<string> FileNames => _fileNames;

        /// <summary>
        /// Does not check the index; callers pass indices within FileNames.
        /// </summary>
        public string PathFor(int index) => Path.Combine(Folder, _fileNames[index]);

        /// <summary>The screen's table: loaded, missing (screen shows empty) or failed (screen shows empty).</summary>
        public DemoTable Load(int index)
        {
            // A bad index is reported as Missing and never throws, matching the not-found rule.
            if (index < 0 || index >= _fileNames.Length)
            {
                return DemoTable.Empty(string.Empty, DemoTableStatus.Missing,
                                       $"No demo file for screen {index + 1}; there are {_fileNames.Length}.");
            }
            string path = PathFor(index);
            // The file name without its extension, e.g. "demo-screen-1", titles the screen when
            // the file is missing or failed.
            string fallbackTitle = Path.GetFileNameWithoutExtension(_fileNames[index]);
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                {
                    // Not an error (a product may ship without the screens): file name and
                    // looked-in folder, no exception.
                    return DemoTable.Empty(fallbackTitle, DemoTableStatus.Missing,
                                           $"{_fileNames[index]} not found in {Folder}.");
                }
                // Size, then content: a stream longer than its announced size, or a file that grows
                // between the two checks, is cut off by the read cap and rejected too.
                if (info.Length > _limits.MaxFileBytes) return TooLarge(fallbackTitle, path);
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
                {
                    // One char past the cap, so hitting it proves the content is too long. With
                    // the default 256 KiB, the buffer is 262145 chars and reading all of them
                    // means rejection. The cap counts decoded chars, not bytes.
                    char[] buffer = new char[_limits.MaxFileBytes + 1];
                    int read = reader.ReadBlock(buffer, 0, buffer.Length);
                    if (read > _limits.MaxFileBytes) return TooLarge(fallbackTitle, path);
                    using (StringReader text = new StringReader(new string(buffer, 0, read)))
                        return _parser.Parse(text, fallbackTitle, _limits);
                }
            }
            catch (Exception e)
            {
                return DemoTable.Empty(fallbackTitle, DemoTableStatus.Failed,
                                       $"Could not read {path}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// The message shows the cap in KiB using integer division. Example: 262144 / 1024 = 256.
        /// </summary>
        private DemoTable TooLarge(string fallbackTitle, string path)
        {
            return DemoTable.Empty(fallbackTitle, DemoTableStatus.Failed,
                                   $"{path} is larger than {_limits.MaxFileBytes / 1024} KiB.");
        }
    }
}
