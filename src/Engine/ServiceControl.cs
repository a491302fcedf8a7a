/*
 * Installs, reconfigures, starts, stops and removes a Windows service by name. It reads state
 * through ServiceController and changes configuration by running sc.exe through the injected
 * runner. Every sc.exe call goes through Run, which throws on failure unless told to ignore it.
 * Names are checked for spaces and quotes before they go unquoted into an sc command line. Stop
 * and Delete return quietly when the service is absent, and Delete stops the service first.
 */
using System.ServiceProcess;

namespace Lanvonex.Setup.Engine
{
    /// <summary>
    /// Windows hizmetini kuran, yapılandıran ve denetleyen ince katman; işini <c>sc.exe</c> ve
    /// <c>ServiceController</c> ile görür.
    /// </summary>
    public sealed class ServiceControl(SetupLog Log_, ProcessRunner Runner_)
    {
        /// <summary>
        /// Upper bound for the Start and Stop waits. If the state is not reached by then,
        /// WaitForStatus throws a System.ServiceProcess.TimeoutException.
        /// </summary>
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(60);

        public bool Exists(string Name)
        {
            try
            {
                using var Controller = new System.ServiceProcess.ServiceController(Name);
                // Reading Status is what queries the service manager. For an unknown name it
                // throws InvalidOperationException, which becomes false below.
                _ = Controller.Status;
                return true;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }

        public ServiceControllerStatus? Status(string Name)
        {
            try
            {
                using var Controller = new System.ServiceProcess.ServiceController(Name);
                return Controller.Status;
            }
            catch (System.InvalidOperationException)
            {
                // A missing service yields null, so IsRunning is simply false for it.
                return null;
            }
        }

        public bool IsRunning(string Name) => Status(Name) == ServiceControllerStatus.Running;

        /// <summary>
        /// <c>sc.exe</c> <c>key= value</c> biçimini ister. <c>sc</c> bir argüman vektörü değil,
        /// komut satırı aldığından tırnaklar yolun kendisine işlenir.
        /// </summary>
        public void Create(string Name, string DisplayName, string Description, string BinPath, string Arguments = "")
        {
            // The name goes unquoted into the sc command line, so a space or quote would split or
            // break the arguments.
            CheckName(Name);
            // The path is wrapped in escaped quotes inside an outer quoted argument, so a path
            // with spaces stays one token when the service starts, e.g. C:\Lanvonex Files\app.exe
            // becomes "\"C:\Lanvonex Files\app.exe\"".
            var Command = Arguments.Length == 0 ? $"\"\\\"{BinPath}\\\"\"" : $"\"\\\"{BinPath}\\\" {Arguments}\"";
            // Only this step throws on failure. Quotes are stripped from the display name so it
            // cannot end its own quoted argument.
            Run($"create {Name} binPath= {Command} start= delayed-auto DisplayName= \"{NoQuotes(DisplayName)}\"");
            // The description, recovery actions and flag are best effort: a failure here leaves
            // the created service in place.
            Run($"description {Name} \"{NoQuotes(Description)}\"", Throw: false);
            // Art arda çökmelerde artan sürelerle yeniden başlat; sayaç günde bir sıfırlanır.
            Run($"failure {Name} reset= 86400 actions= restart/1000/restart/5000/restart/30000", Throw: false);
            // Flag 1 makes the recovery actions also apply when the service stops with an error,
            // not only when it crashes.
            Run($"failureflag {Name} 1", Throw: false);
        }

        public void SetBinPath(string Name, string BinPath, string Arguments = "")
        {
            CheckName(Name);
            var Command = Arguments.Length == 0 ? $"\"\\\"{BinPath}\\\"\"" : $"\"\\\"{BinPath}\\\" {Arguments}\"";
            Run($"config {Name} binPath= {Command}");
        }

        /// <summary>
        /// Servise ait Windows kayıt anahtarındaki <c>Environment</c> değerini yazar. Bu değer çok
        /// dizili (<see cref="Microsoft.Win32.RegistryValueKind.MultiString"/>) ve
        /// <c>HKLM\SYSTEM\CurrentControlSet\Services\<i>isim</i></c> altındadır. Boş sözlük değeri siler.
        /// </summary>
        public void SetEnvironment(string Name, IReadOnlyDictionary<string, string> Variables)
        {
            // A missing key means the service does not exist, and this is reported as
            // InvalidOperationException.
            using var Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                $"SYSTEM\\CurrentControlSet\\Services\\{Name}", writable: true)
                    ?? throw new InvalidOperationException($"Servis kayıt anahtarı bulunamadı: {Name}");
            if (Variables.Count == 0)
            {
                Key.DeleteValue("Environment", throwOnMissingValue: false);
                return;
            }
            // Each pair becomes one KEY=VALUE entry, e.g. {PORT: 80} gives PORT=80.
            Key.SetValue("Environment", Variables.Select(X => $"{X.Key}={X.Value}").ToArray(),
                Microsoft.Win32.RegistryValueKind.MultiString);
            Log_.Info($"{Name} ortam değişkenleri yazıldı: {string.Join(", ", Variables.Keys)}");
        }

        public void Start(string Name)
        {
            using var Controller = new System.ServiceProcess.ServiceController(Name);
            // Start does not check Exists, so a missing service throws InvalidOperationException
            // here.
            if (Controller.Status == ServiceControllerStatus.Running)
            {
                return;
            }
            Log_.Info($"{Name} başlatılıyor");
            Controller.Start();
            Controller.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
        }

        public void Stop(string Name)
        {
            if (!Exists(Name))
            {
                return;
            }
            using var Controller = new System.ServiceProcess.ServiceController(Name);
            if (Controller.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }
            Log_.Info($"{Name} durduruluyor");
            // When CanStop is false, no stop request is sent, but the wait below still runs up to
            // the 60-second limit.
            if (Controller.CanStop)
            {
                Controller.Stop();
            }
            Controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
        }

        public void Delete(string Name)
        {
            if (!Exists(Name))
            {
                return;
            }
            // Stopping first keeps sc delete from leaving a running service merely marked for
            // deletion.
            Stop(Name);
            CheckName(Name);
            Run($"delete {Name}");
        }

        private static void CheckName(string Name)
        {
            // A null name passes this check, because the null result does not equal true.
            if (Name?.Any(X => char.IsWhiteSpace(X) || X == '"') == true)
            {
                throw new ArgumentException($"Geçersiz servis adı: {Name}", nameof(Name));
            }
        }

        private static string? NoQuotes(string? Text) => Text?.Replace("\"", "");

        private void Run(string Arguments, bool Throw = true)
        {
            var Result = Runner_.Run("sc.exe", Arguments);
            if (!Result.Ok && Throw)
            {
                // Only the first word of the arguments, e.g. create, is reported with the exit
                // code and output.
                throw new InvalidOperationException($"sc {Arguments.Split(' ')[0]} başarısız ({Result.ExitCode}): {Result.Output}");
            }
        }
    }
}
