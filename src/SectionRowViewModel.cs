/*
 * Presents a Section as a list row: its name, a glyph looked up from its icon key, and an item
 * count left blank for search sections. Values are read live, so Refresh must be called after the
 * section changes.
 */
using System.ComponentModel;

namespace TrayBar;

/// <summary>One row of the section list.</summary>
public sealed class SectionRowViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public SectionRowViewModel(Section section) { Section = section; }
    public Section Section { get; }
    public string Name => Section.Name;
    public string Glyph => IconGlyphs.GlyphFor(Section.IconKey);
    public string CountText => Section.Kind == SectionKind.Search ? "" : Section.Items.Count.ToString();
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Glyph)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountText)));
    }
}
