namespace TriEdit.Core.Presentations;

/// <summary>The layout role of a text element on a slide; <see cref="None"/> for a plain text box.</summary>
public enum PlaceholderKind { None, Title, CenteredTitle, Subtitle, Body }

/// <summary>Where text sits vertically inside its box.</summary>
public enum SlideTextAnchor { Top, Middle, Bottom }

/// <summary>How a slide comes in during a slideshow.</summary>
public enum TransitionEffect { None, Fade, Push, Wipe, Split, Cover, Zoom }

/// <summary>How an element comes in during a slideshow; <see cref="None"/> for no animation.</summary>
public enum AnimationEffect { None, Appear, Fade, FlyIn, Wipe, Zoom }
