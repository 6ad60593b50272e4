namespace TriEdit.Core.Presentations;

using TriEdit.Core.Documents;

/// <summary>
/// The central presentation model. Holds a slide size, the name of the active
/// theme, and an ordered list of slides in drawing order. Each
/// slide is composed of absolutely-positioned elements (text placeholders,
/// pictures, shapes, tables, charts) sized in editor-space points — the
/// coordinate system used throughout the rest of TriEdit.
/// </summary>
public sealed class PresentationDocument
{
    /// <summary>The standard widescreen slide size (16:9), in editor points.</summary>
    public const double WideWidth = 960;

    /// <summary>The standard widescreen slide height (16:9), in editor points.</summary>
    public const double WideHeight = 540;

    /// <summary>The classic 4:3 slide size, in editor points.</summary>
    public const double StandardWidth = 720;

    /// <summary>The classic 4:3 slide height, in editor points.</summary>
    public const double StandardHeight = 540;

    /// <summary>The presentation's title.</summary>
    public string? Title { get; set; }

    /// <summary>A non-blocking note about fidelity limits (e.g. a legacy .ppt input).</summary>
    public string? ImportNotice { get; set; }

    /// <summary>Gets the slides in drawing order.</summary>
    public List<Slide> Slides { get; } = [];

    /// <summary>Gets or sets the slide width, in editor points.</summary>
    public double SlideWidth { get; set; } = WideWidth;

    /// <summary>Gets or sets the slide height, in editor points.</summary>
    public double SlideHeight { get; set; } = WideHeight;

    /// <summary>Gets or sets the name of the active theme.</summary>
    public string ThemeName { get; set; } = PresentationThemes.Default.Name;

    /// <summary>Gets the resolved theme for <see cref="ThemeName"/>.</summary>
    public PresentationTheme Theme => PresentationThemes.Find(ThemeName);

    /// <summary>Creates a presentation holding a single Title Slide.</summary>
    public static PresentationDocument CreateBlank()
    {
        var presentation = new PresentationDocument();
        // The placeholders are laid out for 960 × 540, because the new document's SlideWidth and
        // SlideHeight still hold WideWidth and WideHeight at this point.
        presentation.Slides.Add(Slide.Create(SlideLayouts.TitleSlide, presentation));
        return presentation;
    }

    /// <summary>Returns a deep copy of the whole presentation.</summary>
    public PresentationDocument Clone()
    {
        // Only ThemeName needs copying. Theme is resolved through PresentationThemes.Find on every
        // read and falls back to Office for an unknown name.
        var copy = new PresentationDocument
        {
            SlideWidth = SlideWidth,
            SlideHeight = SlideHeight,
            ThemeName = ThemeName,
            Title = Title,
            ImportNotice = ImportNotice,
        };
        // Each slide is cloned one by one, so the copy gets its own slide list and element lists.
        // Adding, removing or reordering slides on one document leaves the other unchanged.
        copy.Slides.AddRange(Slides.Select(slide => slide.Clone()));
        return copy;
    }

    /// <summary>Concatenates every slide's text, separated by a blank line.</summary>
    public string PlainText => string.Join("\n\n", Slides.Select(slide => slide.PlainText));
}

/// <summary>One slide: a layout name, an ordered set of elements, and other properties.</summary>
public sealed class Slide
{
    /// <summary>Gets or sets the name of the slide layout (e.g. <see cref="SlideLayouts.TitleAndContent"/>).</summary>
    public string Layout { get; set; } = SlideLayouts.TitleAndContent;

    /// <summary>Gets or sets the background fill color, or <see langword="null"/> for the theme background.</summary>
    public string? Background { get; set; }

    /// <summary>Gets the elements in drawing order (the last element is drawn on top).</summary>
    public List<SlideElement> Elements { get; } = [];

    /// <summary>Gets or sets the slide's transition into this slide.</summary>
    public SlideTransition Transition { get; set; } = SlideTransition.None;

    /// <summary>Gets or sets the slide's speaker notes, as plain text.</summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether the slide is hidden during a slideshow.</summary>
    public bool Hidden { get; set; }

    /// <summary>Gets or sets a value indicating whether the layout's example placeholder text is hidden.</summary>
    public bool HideExample { get; set; }

    /// <summary>Gets or sets the title of the section this slide starts, or an empty string.</summary>
    public string Section { get; set; } = string.Empty;

    /// <summary>The trimmed text of the first title or centered-title element, or an empty string.</summary>
    public string Title =>
        Elements.OfType<SlideTextElement>().FirstOrDefault(element =>
            element.Placeholder is PlaceholderKind.Title or PlaceholderKind.CenteredTitle)?.PlainText.Trim() ?? string.Empty;

    /// <summary>Every non-empty text element's text, joined by a line break.</summary>
    public string PlainText => string.Join("\n", Elements.OfType<SlideTextElement>()
        .Select(element => element.PlainText)
        .Where(text => text.Length > 0));

    /// <summary>
    /// Creates a slide with the placeholders that match <paramref name="layout"/>/<paramref name="presentation"/>'s
    /// slide size, positioned the PowerPoint-default way.
    /// </summary>
    /// <param name="layout">The layout name. See <see cref="SlideLayouts.All"/>.</param>
    /// <param name="presentation">The presentation the slide will belong to (its slide size drives the geometry).</param>
    public static Slide Create(string layout, PresentationDocument presentation)
    {
        // Layout keeps the given string even when it is not a known name. For such a name, the
        // placeholders fall back to the Title and Content geometry.
        var slide = new Slide { Layout = layout };
        // Placeholder positions are fixed numbers worked out from the presentation's size at this
        // moment. Changing SlideWidth or SlideHeight later does not move or resize them.
        slide.Elements.AddRange(SlideLayouts.Placeholders(layout, presentation.SlideWidth, presentation.SlideHeight));
        return slide;
    }

    /// <summary>Returns a deep copy of the slide and its elements.</summary>
    public Slide Clone()
    {
        // Transition is a positional record with init-only properties, so the copy can hold the
        // same instance.
        var copy = new Slide
        {
            Layout = Layout,
            Background = Background,
            Transition = Transition,
            Notes = Notes,
            Hidden = Hidden,
            HideExample = HideExample,
            Section = Section,
        };
        // Elements go through the virtual Clone, so each concrete element type copies its own
        // fields on top of the shared geometry.
        copy.Elements.AddRange(Elements.Select(element => element.Clone()));
        return copy;
    }
}

/// <summary>How a slide transitions in during a slideshow.</summary>
public sealed record SlideTransition(TransitionEffect Effect, double DurationSeconds = 0.7)
{
    /// <summary>No transition.</summary>
    public static readonly SlideTransition None = new(TransitionEffect.None);
}

/// <summary>An animation applied to a single element during a slideshow.</summary>
public sealed record SlideAnimation(AnimationEffect Effect, int Order, double DurationSeconds = 0.5);
