/*
 * Pairs a schematic format identifier with the label shown for it.
 */
namespace BririRo.App.ViewModels;

public sealed record SchematicFormatChoice(string Id, string Label);
