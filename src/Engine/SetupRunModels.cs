using System;
using System.Collections.Generic;

namespace Lanvonex.Setup.Engine;

/// <summary>Everything the build-phase needs, as one input record.</summary>
public sealed record InstallSettings(
    string Folder,
    int Port,
    HostingMode Mode,
    string? PfxPath,
    string? PfxPassword,
    string InstallationCode);

/// <summary>What to do plus the inputs for doing it.</summary>
/// <param name="Action">What the installer decided to do.</param>
/// <param name="TargetVersion">Version in the bundle.</param>
/// <param name="Settings">Resolved install inputs.</param>
public sealed record SetupPlan(SetupAction Action, Version TargetVersion, InstallSettings Settings);

/// <summary>One step's state for the stepper UI.</summary>
public sealed record SetupStepProgress(
    SetupPhase Phase,
    string StepId,
    string Title,
    StepState State,
    string? Detail = null,
    double? Percent = null,
    bool Indeterminate = false,
    string? LongNote = null,
    bool Cancellable = true);

/// <summary>Static identity of one step (id + title).</summary>
public sealed record SetupStepDefinition(string StepId, string Title);

/// <summary>The end state of a setup run.</summary>
public sealed record SetupResult(
    SetupOutcome Outcome,
    Version RunningVersion,
    string? Address = null,
    TimeSpan? Downtime = null,
    string? BackupFolder = null,
    string? LogPath = null,
    string? WhatHappened = null,
    IReadOnlyList<string>? RunningServices = null);
