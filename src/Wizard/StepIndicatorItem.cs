using System.Windows;
using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard;

/// <summary>
/// Sihirbazın adım göstergesindeki bir adım.
/// </summary>
public sealed record StepIndicatorItem(string Label, bool IsActive, bool IsDone);
