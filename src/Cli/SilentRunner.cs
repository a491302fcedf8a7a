/*
 * Runs setup without the wizard. It inspects the current installation and builds a SetupPlan from
 * that inspection and the command-line options. It then runs the plan through the engine, printing
 * each step, and turns the outcome into a process exit code. A first install needs a code that the
 * engine validates first, while update and repair rely on the stored code still being valid.
 */
using System.Collections.Generic;
using Lanvonex.Setup.Engine;

namespace Lanvonex.Setup.Cli
{
    /// <summary>
    /// sessiz: (ilk kurulum) --kod=... --mode=service|iis --port=80 --klasor=C:\Lanvonex
    /// sessiz --onar        : güncel kurulumu onarır (kayıtlı kodla)
    /// Çıkış kodu: 0 başarı · 1 başarısız · 2 geri alındı · 3 iniş yapılamadı.
    /// </summary>
    public static class SilentRunner
    {
        /// <summary>
        /// Options are looked up by bare names such as kod, klasor, port, mode and onar, and onar
        /// is only checked for presence, never for its value.
        /// </summary>
        public static async Task<int> RunAsync(ISetupEngine Engine, IReadOnlyDictionary<string, string> Options)
        {
            var Inspection = await Engine.InspectAsync(CancellationToken.None);
            // This check comes before the switch, so even an up-to-date installation exits with 3
            // when the package source cannot be reached.
            if (!Inspection.PackageReachable)
            {
                await Console.Error.WriteLineAsync(
                    "surum.telnonex.example'a ulaşılamadı; sunucunun internet/proxy erişimini denetleyip yeniden deneyin.");
                return 3;
            }

            SetupPlan Plan;
            switch (Inspection.Action)
            {
                // Switch arms are tried in order, so an Install with a non-empty kod takes this
                // arm and an Install without one falls to the next arm and exits 1.
                case SetupAction.Install when Options.TryGetValue("kod", out var Code) && Code.Length > 0:
                    var Check = await Engine.ValidateCodeAsync(Code, CancellationToken.None);
                    if (!Check.Valid) { await Console.Error.WriteLineAsync(Check.Message); return 3; }
                    // Defaults: folder C:\Lanvonex, port 80, and any "mode" other than exactly "iis"
                    // (case-sensitive) means Windows service.
                    Plan = new SetupPlan(SetupAction.Install, Inspection.PackageVersion, new InstallSettings(
                        Folder: Options.GetValueOrDefault("klasor", SetupPaths.DefaultRoot),
                        Port: int.TryParse(Options.GetValueOrDefault("port"), out var P) ? P : 80,
                        Mode: Options.GetValueOrDefault("mode") == "iis" ? HostingMode.Iis : HostingMode.WindowsService,
                        PfxPath: null, PfxPassword: null, InstallationCode: Code));
                    break;
                case SetupAction.Install:
                    await Console.Error.WriteLineAsync("İlk kurulum için --kod=LANVONEX-XXXXX-XXXXX gerekli.");
                    return 1;
                // UpToDate without onar only prints the version and exits 0, while UpToDate with
                // onar falls through to default along with Update and Repair.
                case SetupAction.UpToDate when !Options.ContainsKey("onar"):
                    await Console.Out.WriteLineAsync(Inspection.PackageVersion.ToString(3) + " kurulu ve güncel.");
                    return 0;
                default:
                    if (!Inspection.StoredCodeValid)
                    {
                        await Console.Error.WriteLineAsync("Kayıtlı kurulum kodu tanınmadı; pencereli kurulumla yeni kodu girin.");
                        return 3;
                    }
                    // An up-to-date install asked to onar becomes Repair and every other action
                    // reaching here becomes Update, with no InstallSettings, unlike the install
                    // plan.
                    Plan = new SetupPlan(
                        Inspection.Action == SetupAction.UpToDate ? SetupAction.Repair : SetupAction.Update,
                        Inspection.PackageVersion, null);
                    break;
            }

            // Done steps print with a check mark and all other states with an arrow, as in "✓
            // Title · Detail", and the detail part is added only when Detail is non-null.
            var Progress = new Progress<SetupStepProgress>(Item =>
                Console.WriteLine((Item.State == StepState.Done ? "✓" : "▸") + " " + Item.Title +
                                  (Item.Detail is null ? "" : " · " + Item.Detail)));
            var Result = await Engine.RunAsync(Plan, Progress, CancellationToken.None);
            // Downtime is printed as whole seconds, and a null Downtime leaves the number blank;
            // Cancelled falls into the last arm together with Failed.
            var Line = Result.Outcome switch
            {
                SetupOutcome.Installed => "SyvaLor kuruldu: " + Result.Address,
                SetupOutcome.Updated => $"{Result.RunningVersion.ToString(3)}'a güncellendi; kesinti {Result.Downtime?.TotalSeconds:0} sn.",
                SetupOutcome.RolledBack => $"Güncelleme tamamlanamadı; {Result.RunningVersion.ToString(3)} geri getirildi. " + Result.WhatHappened,
                _ => $"Başarısız: {Result.WhatHappened} (günlük: {Result.LogPath})"
            };
            await Console.Out.WriteLineAsync(Line);
            // Installed and Updated give 0, RolledBack gives 2, and Cancelled and Failed give 1.
            return Result.Outcome is SetupOutcome.Installed or SetupOutcome.Updated ? 0 : Result.Outcome == SetupOutcome.RolledBack ? 2 : 1;
        }
    }
}
