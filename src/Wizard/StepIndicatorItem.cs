using System.Windows;
using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard;

/// <summary>
/// Un paso del indicador del asistente.
/// </summary>
public sealed record StepIndicatorItem(string Label, bool IsActive, bool IsDone);
