using System.Security.Cryptography.X509Certificates;

namespace Lanvonex.Setup.Engine.Hosting;

/// <summary>PFX'i LocalMachine\My'ye alır ve HTTP.SYS port bağlamasını (netsh http add sslcert) kurar.</summary>
public sealed class CertificateStore
{
    /// <summary>HTTP.SYS uygulama kimliği — port bağlamasının sahibi olarak netsh'e verilir.</summary>
    private const string AppId = "{6f0a1d0e-1d5b-4b8e-9c0f-3e1a2b4c5d6e}";

    private readonly ProcessRunner Runner;
    private readonly SetupLog Log;

    public CertificateStore(ProcessRunner Runner, SetupLog Log) { this.Runner = Runner; this.Log = Log; }

    /// <summary>PFX'i yerel makine deposuna alır (zaten varsa atlar); parmak izini döndürür.</summary>
    public string Import(string PfxPath, string Password)
    {
        // MachineKeySet and PersistKeySet keep the private key in the machine store after this
        // object is disposed, so HTTP.SYS can still use it once the process exits.
        using var cert = X509CertificateLoader.LoadPkcs12FromFile(PfxPath, Password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // The lookup goes by thumbprint, so importing the same PFX again adds nothing and still
        // returns the same thumbprint.
        var existing = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
        if (existing.Count == 0)
        {
            store.Add(cert);
            Log.Info($"Sertifika depoya alındı: {cert.Subject} ({cert.Thumbprint})");
        }
        return cert.Thumbprint;
    }

    /// <summary>Portu sertifikaya bağlar (önce olası eski bağı siler; yoksa hata yok sayılır).</summary>
    public void BindPort(int Port, string Thumbprint)
    {
        // The delete runs without a check because there may be no old binding yet; "add" would
        // fail if one already existed on this port.
        Runner.Run("netsh.exe", $"http delete sslcert ipport=0.0.0.0:{Port}");
        Runner.RunOrThrow("netsh.exe", $"http add sslcert ipport=0.0.0.0:{Port} certhash={Thumbprint} appid={AppId}", "HTTPS port bağlama");
    }

    public void UnbindPort(int Port) => Runner.Run("netsh.exe", $"http delete sslcert ipport=0.0.0.0:{Port}");
}
