/*
 * Holds a navigation entry's fixed page id, label and glyph, plus an observable selection flag
 * that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BririRo.App.Models;

public partial class NavigationItem(PageId id, string label, string glyph) : ObservableObject
{
    public PageId Id { get; } = id;
    public string Label { get; } = label;
    public string Glyph { get; } = glyph;
    [ObservableProperty] private bool isSelected;
}
