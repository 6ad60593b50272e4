/*
 * Collects resume details in a dialog and shows a live, scaled page preview of the resume they
 * would produce. Text and font edits rebuild the preview through a 120 ms timer, while design and
 * accent clicks rebuild it at once. Each rebuild fills blank fields from a fixed sample record,
 * runs ResumeBuilder and DocumentPreview, then fits the page to the preview column. Design, accent
 * and font are kept in fields, and two flags record whether the user picked the accent or the
 * font, so a later design change keeps those picks. Only Accept stores a result, built from the
 * typed text without any sample values, and AskAsync returns it after the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// The guided resume form. Fields left empty are previewed with editable sample data, so the chosen design can be
/// judged before anything is typed.
/// </summary>
internal sealed class ResumeWindow : Window
{
    /// <summary>
    /// Fallback values shown in the preview for any field that is blank or only whitespace; they
    /// never reach the accepted result, since Accept reads the controls directly.
    /// </summary>
    private static readonly ResumeDetails Sample = new()
    {
        Name = "Alex Morgan",
        Headline = "Product Designer",
        Email = "alex@example.com",
        Phone = "+1 555 0100",
        Location = "Kansas City, MO",
        Website = "alexmorgan.design",
        Summary = "Designer who turns rough ideas into clear, friendly products, from the first sketch to the shipped app.",
        Experience = "Senior Designer | Northwind Studio | 2022 – Present\n- Led the redesign of the booking app; sign-ups rose 38%\n- Built the design system used by four teams\n\nDesigner | Contoso Labs | 2019 – 2022\n- Shipped twelve features with engineering and research",
        Projects = "Pocket Planner | Side project | 2024\n- A budgeting app with 5,000 monthly users",
        Education = "BA Interaction Design | State University | 2019",
        Skills = "Figma, User research, Prototyping, HTML & CSS, Accessibility",
    };

    /// <summary>
    /// Single-line inputs for the contact grid; the argument is only placeholder text.
    /// </summary>
    private readonly TextBox _name = Field("Full name");
    private readonly TextBox _headline = Field("Your job title");
    private readonly TextBox _email = Field("Email");
    private readonly TextBox _phone = Field("Phone");
    private readonly TextBox _location = Field("City, region");
    private readonly TextBox _website = Field("Website or portfolio");
    /// <summary>
    /// Multi-line inputs; the second argument is the minimum height, so an empty box still leaves
    /// room for several lines.
    /// </summary>
    private readonly TextBox _summary = Area("What you do best, and for whom", 70);
    private readonly TextBox _experience = Area("Company | Role | Dates, then bullets starting with -", 150);
    private readonly TextBox _projects = Area("Project | Role or link | Year, then bullets", 80);
    private readonly TextBox _education = Area("School | Degree | Year", 60);
    private readonly TextBox _skills = Area("Comma separated", 56);
    /// <summary>
    /// Validation message shown under the style choices, hidden until Accept rejects a blank name.
    /// </summary>
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.IndianRed,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
    };
    private readonly ComboBox _font;
    private readonly WrapPanel _designs;
    private readonly WrapPanel _accents;
    /// <summary>
    /// Holds the rendered page; its Content is replaced on every refresh.
    /// </summary>
    private readonly ContentControl _preview;
    /// <summary>
    /// Scales the page to the preview column's width without changing the page's own layout width.
    /// </summary>
    private readonly LayoutTransformControl _previewScale;
    /// <summary>
    /// Debounce timer for text and font edits.
    /// </summary>
    private readonly DispatcherTimer _refresh;

    /// <summary>
    /// Current choices; the two flags below record whether the accent or font came from the user
    /// rather than from the design's defaults.
    /// </summary>
    private ResumeDesign _design;
    private string _accent;
    private bool _accentChosen;
    private bool _fontChosen;
    /// <summary>
    /// Stays null unless Accept succeeds, which is how cancel, Escape and closing the window all
    /// report no result.
    /// </summary>
    private ResumeDetails? _result;

    /// <summary>
    /// Shows the form over the owner window and returns the details the user accepted, or null when cancelled.
    /// </summary>
    public static async Task<ResumeDetails?> AskAsync(Window owner)
    {
        // Matching the owner's actual theme keeps the dialog light or dark along with the main
        // window.
        ResumeWindow window = new() { RequestedThemeVariant = owner.ActualThemeVariant };
        await window.ShowDialog(owner);
        return window._result;
    }

    internal ResumeWindow()
    {
        (_, _, _, string defaultAccent, string defaultFont) = ResumeDesigns.Find(_design);
        _accent = defaultAccent;

        _font = new ComboBox
        {
            ItemsSource = ResumeDesigns.Fonts,
            MaxDropDownHeight = 300,
            SelectedItem = defaultFont,
        };
        // Clearing the selection leaves the flag alone, but every change still schedules a preview
        // rebuild.
        _font.SelectionChanged += (_, _) =>
        {
            if (_font.SelectedItem is string)
            {
                _fontChosen = true;
            }

            ScheduleRefresh();
        };

        _designs = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each card shows the design name in the design's own font; the Tag keeps the design so
        // UpdateChoices can find the selected card.
        foreach ((ResumeDesign design, string name, string summary, string _, string font) in ResumeDesigns.All)
        {
            Button card = new()
            {
                Tag = design,
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 0, 8, 8),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Content = new StackPanel
                {
                    Spacing = 1,
                    Width = 108,
                    Children =
                    {
                        new TextBlock { Text = name, FontFamily = new FontFamily(font), FontSize = 13, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = summary, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap },
                    },
                },
            };
            card.Click += (_, _) => ChooseDesign(design);
            _designs.Children.Add(card);
        }

        _accents = new WrapPanel { Orientation = Orientation.Horizontal };
        // Swatches carry their color string in Tag, which UpdateChoices compares with _accent.
        foreach ((_, string color) in ResumeDesigns.Accents)
        {
            Button swatch = new()
            {
                Tag = color,
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Background = new SolidColorBrush(Color.Parse(color)),
            };
            swatch.Click += (_, _) => ChooseAccent(color);
            _accents.Children.Add(swatch);
        }

        // Starts with an empty document's preview until the RefreshPreview call at the end of the
        // constructor replaces it.
        _preview = new ContentControl
        {
            Content = DocumentPreview.Build(new RichDocument()),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Border page = new()
        {
            Child = _preview,
            Width = DocumentPreview.PageWidth,
            Background = Brushes.White,
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            BorderBrush = Brush.Parse("#CCD0D5"),
        };
        _previewScale = new LayoutTransformControl { Child = page, HorizontalAlignment = HorizontalAlignment.Center };

        // The tick stops the timer first so it fires once per burst; because ScheduleRefresh
        // restarts it on each edit, three letters typed 50 ms apart give a single rebuild 120 ms
        // after the last one.
        _refresh = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) =>
        {
            _refresh.Stop();
            RefreshPreview();
        });

        foreach (TextBox input in new[] { _name, _headline, _email, _phone, _location, _website, _summary, _experience, _projects, _education, _skills })
        {
            input.TextChanged += (_, _) => ScheduleRefresh();
        }

        StackPanel fields = new()
        {
            Spacing = 4,
            Children =
            {
                Label("Introduction"),
                _summary,
                Label("Experience"),
                _experience,
                Label("Projects"),
                _projects,
                Label("Education"),
                _education,
                Label("Skills"),
                _skills,
            },
        };

        Grid contact = new() { RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("*,*") };
        // Places a labelled input in one cell of the two-column, three-row contact grid.
        void dim(string label, Control input, int row, int column)
        {
            StackPanel cell = new() { Spacing = 3, Children = { Label(label), input } };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            contact.Children.Add(cell);
        }

        dim("Full name", _name, 0, 0);
        dim("Job title", _headline, 0, 1);
        dim("Email", _email, 1, 0);
        dim("Phone", _phone, 1, 1);
        dim("Location", _location, 2, 0);
        dim("Website", _website, 2, 1);

        StackPanel direction = new()
        {
            Spacing = 4,
            Children =
            {
                Label("Design"),
                _designs,
                Label("Accent"),
                _accents,
                Label("Font"),
                _font,
                _error,
            },
        };

        DockPanel form = new();
        Button done = new() { Content = "Create resume" };
        done.Click += (_, _) => Accept();
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => Close();
        Border footer = new()
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Brush.Parse("#ECEFF2"),
            Padding = new Thickness(24, 10),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children = { cancel, done },
            },
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        form.Children.Add(footer);
        Border header = new()
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Brush.Parse("#ECEFF2"),
            Padding = new Thickness(24, 10),
            Child = new TextBlock { Text = "Guided resume form", FontSize = 16, FontWeight = FontWeight.SemiBold },
        };
        DockPanel.SetDock(header, Dock.Top);
        form.Children.Add(header);

        // Three equal columns: long text fields on the left, contact and style choices in the
        // middle, the preview on the right.
        Grid body = new() { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        ScrollViewer left = new() { Content = fields, Padding = new Thickness(24, 16) };
        StackPanel right = new()
        {
            Spacing = 4,
            Children =
            {
                contact,
                new Border { Height = 16 },
                new TextBlock { Text = "Style", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) },
                new TextBlock
                {
                    Text = "Choose a design, an accent color and a font.",
                    FontSize = 12,
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap,
                },
                new Border { Height = 6 },
                direction,
            },
        };
        ScrollViewer center = new() { Content = right, Padding = new Thickness(24, 16) };

        // The preview sits in a padded frame inside the scroller, which is the width the page is fitted to.
        ScrollViewer paper = new()
        {
            Content = new Border { Child = _previewScale, Padding = new Thickness(20) },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Transparent,
        };
        // Refits the page whenever the preview column is resized, without rebuilding the document.
        paper.SizeChanged += (_, e) => FitPreview(e.NewSize.Width);

        Grid.SetColumn(left, 0);
        Grid.SetColumn(center, 1);
        Grid.SetColumn(paper, 2);
        body.Children.Add(left);
        body.Children.Add(center);
        body.Children.Add(paper);
        // The body is added after the docked footer and header, so as the DockPanel's last child
        // it fills the space left between them.
        form.Children.Add(body);

        Title = "Resume";
        Width = 1140;
        Height = 760;
        MinWidth = 600;
        MinHeight = 420;
        Content = form;
        // Marks the default design and accent before the first preview is built.
        UpdateChoices();
        RefreshPreview();

        Opened += (_, _) => _name.Focus();
        // Stops a pending tick so no rebuild runs after the dialog has closed.
        Closed += (_, _) => _refresh.Stop();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }

    /// <summary>
    /// Takes the new design's accent unless the user has already clicked a swatch.
    /// </summary>
    internal void ChooseDesign(ResumeDesign design)
    {
        _design = design;
        (_, _, _, string accent, string font) = ResumeDesigns.Find(design);
        if (!_accentChosen)
        {
            _accent = accent;
        }

        // A font the user picked survives a change of design; otherwise the design's own font is shown, and choosing
        // it here does not count as the user's choice.
        if (!_fontChosen)
        {
            _font.SelectedItem = font;
            // Assigning SelectedItem above raises SelectionChanged, whose handler sets this flag,
            // so it is cleared again here.
            _fontChosen = false;
        }

        UpdateChoices();
        RefreshPreview();
    }

    /// <summary>
    /// Once a swatch is clicked, later design changes keep this accent.
    /// </summary>
    internal void ChooseAccent(string color)
    {
        _accent = color;
        _accentChosen = true;
        UpdateChoices();
        RefreshPreview();
    }

    private void UpdateChoices()
    {
        // The selected design card is outlined in the current accent color, so the cards also
        // preview the accent.
        IBrush selected = new SolidColorBrush(Color.Parse(_accent));
        foreach (Button card in _designs.Children.OfType<Button>())
        {
            card.BorderBrush = card.Tag is ResumeDesign design && design == _design ? selected : Brushes.Transparent;
        }

        foreach (Button swatch in _accents.Children.OfType<Button>())
        {
            // Ignoring case lets a hex string match its swatch whatever letter case it was stored
            // in.
            bool current = string.Equals(swatch.Tag as string, _accent, StringComparison.OrdinalIgnoreCase);
            swatch.BorderBrush = current ? new SolidColorBrush(Color.Parse("#808080")) : Brushes.Transparent;
            if (swatch.Content is TextBlock mark)
            {
                mark.IsVisible = current;
            }
        }
    }

    /// <summary>
    /// Restarting pushes the rebuild back to 120 ms after the latest edit.
    /// </summary>
    private void ScheduleRefresh()
    {
        _refresh.Stop();
        _refresh.Start();
    }

    internal void RefreshPreview()
    {
        // Whitespace-only input counts as blank and shows the sample value.
        static string Or(string value, string sample) => string.IsNullOrWhiteSpace(value) ? sample : value;

        ResumeDetails details = Details();
        // Only the text fields are replaced; design, accent and font are passed on from the
        // controls unchanged.
        ResumeDetails sheet = details with
        {
            Name = Or(details.Name, Sample.Name),
            Headline = Or(details.Headline, Sample.Headline),
            Email = Or(details.Email, Sample.Email),
            Phone = Or(details.Phone, Sample.Phone),
            Location = Or(details.Location, Sample.Location),
            Website = Or(details.Website, Sample.Website),
            Summary = Or(details.Summary, Sample.Summary),
            Experience = Or(details.Experience, Sample.Experience),
            Projects = Or(details.Projects, Sample.Projects),
            Education = Or(details.Education, Sample.Education),
            Skills = Or(details.Skills, Sample.Skills),
        };
        _preview.Content = DocumentPreview.Build(ResumeBuilder.Build(sheet));

        // The scroller is two levels up, above the padded frame; before layout, or outside that
        // frame, the width is 0 and FitPreview uses its fallback.
        double available = _previewScale.Parent is Control frame && frame.Parent is ScrollViewer scroll
            ? scroll.Bounds.Width : 0;
        FitPreview(available);
    }

    private void FitPreview(double width)
    {
        // The 40 removes the frame's 20 padding on each side, and 560 is used when there is no
        // width yet; a 440-wide column gives 400 / PageWidth, clamped so the page is never
        // enlarged past full size or shrunk below 30%.
        double scale = Math.Clamp((width > 0 ? width - 40 : 560) / DocumentPreview.PageWidth, 0.3, 1);
        _previewScale.LayoutTransform = new ScaleTransform(scale, scale);
    }

    /// <summary>
    /// Reads the controls as they are, with null text turned into empty strings; Font is null when
    /// no font is selected.
    /// </summary>
    private ResumeDetails Details() => new()
    {
        Name = _name.Text ?? string.Empty,
        Headline = _headline.Text ?? string.Empty,
        Email = _email.Text ?? string.Empty,
        Phone = _phone.Text ?? string.Empty,
        Location = _location.Text ?? string.Empty,
        Website = _website.Text ?? string.Empty,
        Summary = _summary.Text ?? string.Empty,
        Experience = _experience.Text ?? string.Empty,
        Projects = _projects.Text ?? string.Empty,
        Education = _education.Text ?? string.Empty,
        Skills = _skills.Text ?? string.Empty,
        Design = _design,
        Accent = _accent,
        Font = _font.SelectedItem as string,
    };

    private static string ShortDescription(ResumeDesign design)
    {
        // The default arm keeps this working if a design is ever added, instead of crashing a preview.
        return design switch
        {
            ResumeDesign.Classic => "Serif, centred",
            ResumeDesign.Modern => "Colour, tags",
            ResumeDesign.Banner => "Coloured band",
            ResumeDesign.Minimal => "Quiet, airy",
            _ => "Fits one page",
        };
    }

    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };

    private static TextBox Field(string hint) => new() { PlaceholderText = hint };

    private static TextBox Area(string hint, double height) => new()
    {
        PlaceholderText = hint,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = height,
    };

    /// <summary>
    /// Only the name is required; whitespace alone counts as missing, shows the message and keeps
    /// the dialog open.
    /// </summary>
    private void Accept()
    {
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            _error.Text = "Type your name first.";
            _error.IsVisible = true;
            _name.Focus();
            return;
        }

        // Taken without sample values, so blank fields stay blank in the resume.
        _result = Details();
        Close();
    }
}
