using System.Collections.Generic;

namespace Lanvonex.Setup.Engine.Hosting;

/// <summary>IIS site snapshot.</summary>
public sealed record IisSite(
    string Name,
    string State,
    string PhysicalPath,
    IReadOnlyList<string> Bindings,
    string AppPool);
