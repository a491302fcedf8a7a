/*
 * Appends timestamped lines to one dated log file. The file starts in the temp folder when the
 * install root does not exist yet, and Relocate moves it to the install folder later. One lock
 * guards both writing and relocating, so a line is never appended while Path is being moved.
 * IOException in either is swallowed so logging does not stop the install.
 */
namespace Lanvonex.Setup.Engine
{
    /// <summary>
    /// Kurulumun tek günlüğü.
    /// </summary>
    /// <remarks>
    /// Kurulum klasörü henüz yoksa günlük <see cref="System.IO.Path.GetTempPath()"/> içinde başlar;
    /// klasör oluşunca <see cref="Relocate"/> dosyayı oraya taşır ve önceki satırlar kaybolmaz.
    /// </remarks>
    public sealed class SetupLog
    {
        private readonly object Gate_ = new();
        /// <summary>
        /// The date is fixed at construction, so a run past midnight keeps one file, and Relocate
        /// reuses this name.
        /// </summary>
        private readonly string FileName_ = $"setup-{DateTime.Now:yyyy-MM-dd}.log";

        public SetupLog(SetupPaths Paths)
        {
            // Paths.Log is used only when the root already exists.
            var Directory_ = System.IO.Directory.Exists(Paths.Root) ? Paths.Log : System.IO.Path.GetTempPath();
            try
            {
                System.IO.Directory.CreateDirectory(Directory_);
            }
            catch (Exception)
            {
                // Any failure here falls back to temp, so construction does not throw for that.
                Directory_ = System.IO.Path.GetTempPath();
            }
            Path = System.IO.Path.Combine(Directory_, FileName_);
        }

        public string Path { get; private set; }

        public void Info(string Message) => Write("", Message);

        public void Error(string Message) => Write("HATA: ", Message);

        public void Error(string Message, Exception Exception)
            => Write("HATA: ", $"{Message} — {Exception.GetType().Name}: {Exception.Message}");

        /// <summary>Kurulum klasörü oluşunca günlüğü oraya taşır; yazılmış satırlar kaybolmaz.</summary>
        public void Relocate(string Folder)
        {
            lock (Gate_)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(Folder);
                    var Target = System.IO.Path.Combine(Folder, FileName_);
                    // Relocating to the current location does nothing.
                    if (!string.Equals(Target, Path, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(Path))
                        {
                            // Lines already in a target file of this name stay first, and earlier
                            // lines follow them.
                            File.AppendAllText(Target, File.ReadAllText(Path));
                            File.Delete(Path);
                        }
                        // Path changes only after the copy, so if copying throws, logging
                        // continues at the old place.
                        Path = Target;
                    }
                }
                catch (IOException)
                {
                    // Kilitli dosya kurulumu durdurmaz; günlük eski yerde kalır.
                }
            }
        }

        private void Write(string Prefix, string Message)
        {
            lock (Gate_)
            {
                try
                {
                    // A line reads like "[14:05:09] HATA: message" for errors, with no prefix for
                    // Info.
                    File.AppendAllText(Path, $"[{DateTime.Now:HH:mm:ss}] {Prefix}{Message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // Günlük yazılamasa da kurulum sürer.
                }
            }
        }
    }
}
