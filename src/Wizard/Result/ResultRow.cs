/*
 * Sealed record pairing a string key and value, with value-based equality.
 */
namespace Lanvonex.Setup.Wizard.Result;

public sealed record ResultRow(string Key, string Value);
