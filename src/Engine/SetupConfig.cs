using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanvonex.Setup.Engine.Monitor;

namespace Lanvonex.Setup.Engine
{
    /// <summary>
    /// Kurulumun tuttuğu ayarlar: kip, klasör, port, sertifika, kurulum kodu ve IIS adları.
    /// </summary>
    /// <remarks>
    /// Şifreler DPAPI <c>CurrentUser</c> kapsamıyla saklanır; dosya kurulumu çalıştıran hesaba
    /// bağlıdır ve başka bir hesapta ya da makinede açılamaz.
    /// </remarks>
    public sealed class SetupConfig
    {
        /// <summary>Bu dosyayı yazan kurulum sürümü.</summary>
        [JsonPropertyName("surum")]
        public string Version { get; set; } = "";

        [JsonPropertyName("kip")]
        public HostingMode Mode { get; set; }

        [JsonPropertyName("klasor")]
        public string Folder { get; set; } = SetupPaths.DefaultRoot;

        [JsonPropertyName("port")]
        public int Port { get; set; } = 80;

        [JsonPropertyName("pfxYol")]
        public string? PfxPath { get; set; }

        /// <summary>Benimsenen site yalnız https ile bağlı; sertifikası IIS'te kalır, PfxPath boştur.</summary>
        [JsonPropertyName("iisHttps")]
        public bool IisHttps { get; set; }

        [JsonPropertyName("pfxSifre")]
        public string? PfxPasswordProtected { get; set; }

        [JsonPropertyName("kurulumKodu")]
        public string? InstallationCodeProtected { get; set; }

        [JsonPropertyName("iisSite")]
        public string IisSiteName { get; set; } = "SyvaLor";

        [JsonPropertyName("iisHavuz")]
        public string IisAppPoolName { get; set; } = "SyvaLor";

        /// <summary>Son güncellemenin zamanı.</summary>
        [JsonPropertyName("sonGuncelleme")]
        public DateTimeOffset? LastUpdated { get; set; }

        /// <summary>Bekçi'nin ayarları.</summary>
        [JsonPropertyName("monitor")]
        public MonitorSettings? Monitor { get; set; }

        /// <summary>
        /// Only the protected form is serialized; reading gives null when the stored value cannot
        /// be decrypted.
        /// </summary>
        [JsonIgnore]
        public string? InstallationCode { get => Unprotect(InstallationCodeProtected); set => InstallationCodeProtected = Protect(value); }

        [JsonIgnore]
        public string? PfxPassword { get => Unprotect(PfxPasswordProtected); set => PfxPasswordProtected = Protect(value); }

        /// <summary>
        /// The entropy must stay the same, or every file saved earlier can no longer be decrypted.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TormeRia.kurulum.json");

        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Returns null when the file is absent; invalid JSON throws.
        /// </summary>
        public static SetupConfig? Load(SetupPaths Paths)
            => File.Exists(Paths.SettingsFile)
                ? JsonSerializer.Deserialize<SetupConfig>(File.ReadAllText(Paths.SettingsFile), Json)
                : null;

        public void Save(SetupPaths Paths)
        {
            // The settings folder may not exist yet on a first install.
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllText(Paths.SettingsFile, JsonSerializer.Serialize(this, Json));
            // Readers look under DefaultRoot and follow Folder from there, so a record kept in
            // another root is written there as well.
            if (Paths.Root != SetupPaths.DefaultRoot) Save(SetupPaths.Default);
        }

        /// <summary>
        /// Empty and null are both stored as null, so an empty password reads back as null.
        /// </summary>
        private static string? Protect(string? Value) => string.IsNullOrEmpty(Value)
            ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Value), Entropy, DataProtectionScope.CurrentUser));

        private static string? Unprotect(string? Value)
        {
            if (string.IsNullOrEmpty(Value))
            {
                return null;
            }
            try
            {
                // Invalid Base64 throws FormatException, which is not caught here.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Value), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // Başka bir hesapta ya da makinede yazılmış dosya; değer okunamaz.
                return null;
            }
        }
    }
}
