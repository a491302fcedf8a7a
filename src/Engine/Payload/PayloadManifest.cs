namespace Lanvonex.Setup.Engine.Payload;

/// <summary>v1/surum'un bildirdiği paket: sürüm, dosya adı, bayt boyutu ve varsa sha256.</summary>
public sealed record PayloadManifest(Version Version, string FileName, long Size, string? Sha256);
