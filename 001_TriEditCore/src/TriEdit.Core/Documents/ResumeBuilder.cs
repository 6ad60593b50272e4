namespace TriEdit.Core.Documents;

/// <summary>
/// Draws a <see cref="ResumeDetails"/> as a styled resume: five layouts, an accent colour and a body
/// font, built out of the document's own format records.
/// </summary>
public static class ResumeBuilder
{
    private const string Muted = "#595959";

    public static RichDocument Build(ResumeDetails details)
    {
        // Only the design and its default accent and font are used from the tuple Find returns.
        var (design, _, _, defaultAccent, defaultFont) = ResumeDesigns.Find(details.Design);

        // The accent: the one the user typed wins (so they can repaint any design); otherwise the
        // design's own accent. Same for the font, which otherwise defaults to the design's.
        var accent = NormalizeColor(details.Accent) ?? defaultAccent;
        var font = string.IsNullOrWhiteSpace(details.Font) ? defaultFont : details.Font.Trim();
        var look = LookFor(details.Design, accent);

        var document = new RichDocument();
        // The with expression keeps every other page setting and replaces only margins and line
        // spacing.
        document.Page = document.Page with { Margins = look.Margins, LineSpacing = look.LineSpacing };
        document.Title = string.IsNullOrWhiteSpace(details.Name) ? "Resume" : details.Name.Trim();

        // Body text lives on the base Normal style, heading and title styles on their own, so the
        // font choice covers the whole resume without touching every run.
        document.StyleOverrides["Normal"] = new StyleDefinition(
            new CharacterFormat
            {
                FontFamily = font,
                FontSize = look.BodySize,
                Color = look.BodyColor,
            },
            SpaceBefore: 0,
            SpaceAfter: look.ParagraphAfter);
        // These with expressions copy the design's formats, so the Look records keep no font of
        // their own.
        document.StyleOverrides["Title"] = new StyleDefinition(look.Name with { FontFamily = font }, SpaceBefore: 0, SpaceAfter: 2);
        document.StyleOverrides["Subtitle"] = new StyleDefinition(look.Headline with { FontFamily = font }, SpaceBefore: 0, SpaceAfter: 4);
        document.StyleOverrides["Heading1"] = new StyleDefinition(
            look.Section with { FontFamily = font }, look.SectionBefore, look.SectionAfter);
        // No space after an entry title, so its dates line or first bullet sits directly under it.
        document.StyleOverrides["Heading2"] = new StyleDefinition(
            look.Entry with { FontFamily = font }, look.EntryBefore, 0);

        Header(document, details, look);

        if (!string.IsNullOrWhiteSpace(details.Summary))
        {
            Section(document, "Summary", look);
            foreach (var line in Lines(details.Summary))
            {
                Add(document, line, "Normal");
            }
        }

        Entries(document, "Experience", details.Experience, look);
        Entries(document, "Projects", details.Projects, look);
        Entries(document, "Education", details.Education, look);
        Skills(document, details.Skills, look, accent);

        // When every field is blank, the document still gets one empty paragraph rather than none.
        if (document.Paragraphs.Count == 0)
        {
            document.Paragraphs.Add(new RichParagraph());
        }
        return document;
    }

    private static Look LookFor(ResumeDesign design, string accent) => design switch
    {
        // A classic serif resume: centred header, hairline rules under the section titles.
        ResumeDesign.Classic => new Look
        {
            Margins = PageMargins.Moderate,
            Name = new CharacterFormat { FontSize = 26, SmallCaps = true, Color = "#1A1A1A" },
            Headline = new CharacterFormat { FontSize = 12, Italic = true, Color = Muted },
            Section = new CharacterFormat { FontSize = 12, Bold = true, SmallCaps = true, Color = accent },
            Entry = new CharacterFormat { FontSize = 11, Bold = true, Color = "#1A1A1A" },
            HeaderAlignment = ParagraphAlignment.Center,
            ContactBorder = ParagraphBorders.BottomOnly with { Color = "#7F7F7F", Width = 1.5 },
            SectionBorder = ParagraphBorders.BottomOnly with { Color = "#A6A6A6" },
        },

        // A band across the top carrying the name: the header paragraphs are shaded in the accent
        // colour with white runs on top.
        ResumeDesign.Banner => new Look
        {
            Margins = new PageMargins(48, 40, 48, 48),
            Name = new CharacterFormat { FontSize = 28, Bold = true, Color = "#FFFFFF" },
            Headline = new CharacterFormat { FontSize = 13, Color = "#FFFFFF" },
            Section = new CharacterFormat { FontSize = 11.5, Bold = true, AllCaps = true, Color = accent },
            Entry = new CharacterFormat { FontSize = 11, Bold = true, Color = "#262626" },
            HeaderShading = accent,
            ContactColor = "#FFFFFF",
            ContactSeparator = "   |   ",
            SectionShading = Tint(accent, 0.87),
            SectionBorder = new ParagraphBorders(false, false, true, false, accent, 4.5),
            SectionBefore = 16,
            CompanyColor = accent,
            CompanySeparator = "  ·  ",
        },

        // No rules at all: white space, a light name and small all-caps section titles.
        ResumeDesign.Minimal => new Look
        {
            Margins = PageMargins.Normal,
            LineSpacing = 1.2,
            BodySize = 10,
            BodyColor = "#333333",
            Name = new CharacterFormat { FontSize = 24, Color = "#111111" },
            Headline = new CharacterFormat { FontSize = 11, Color = "#777777" },
            Section = new CharacterFormat { FontSize = 9.5, Bold = true, AllCaps = true, Color = accent == "#222222" ? "#777777" : accent },
            Entry = new CharacterFormat { FontSize = 10.5, Bold = true, Color = "#111111" },
            ContactColor = "#777777",
            ContactSize = 9,
            ContactSeparator = "     ",
            SectionBefore = 20,
            SectionAfter = 6,
            DateColor = "#777777",
            SkillSeparator = ",  ",
        },

        // A single-page resume: tight spacing, tinted rules under the section titles, the dates on
        // the title line and the company set off by a long dash.
        ResumeDesign.Compact => new Look
        {
            Margins = PageMargins.Narrow,
            LineSpacing = 1.0,
            BodySize = 9.5,
            Name = new CharacterFormat { FontSize = 20, Bold = true, Color = accent },
            Headline = new CharacterFormat { FontSize = 11, Color = Muted },
            Section = new CharacterFormat { FontSize = 10.5, Bold = true, AllCaps = true, Color = accent },
            Entry = new CharacterFormat { FontSize = 10, Bold = true, Color = "#1A1A1A" },
            ContactSize = 9,
            ContactBorder = ParagraphBorders.BottomOnly with { Color = accent },
            SectionBorder = ParagraphBorders.BottomOnly with { Color = Tint(accent, 0.55) },
            SectionBefore = 8,
            SectionAfter = 3,
            EntryBefore = 4,
            ParagraphAfter = 3,
            BulletAfter = 0,
            DatesOnTitleLine = true,
            CompanySeparator = " — ",
            SkillSeparator = "  ·  ",
        },

        // The default: a header in the accent colour, a dot-set company line, and the skills
        // set out as highlighted tags.
        _ => new Look
        {
            Margins = PageMargins.Moderate,
            Name = new CharacterFormat { FontSize = 28, Bold = true, Color = accent },
            Headline = new CharacterFormat { FontSize = 13, Color = Muted },
            Section = new CharacterFormat { FontSize = 12, Bold = true, AllCaps = true, Color = accent },
            Entry = new CharacterFormat { FontSize = 11.5, Bold = true, Color = "#262626" },
            ContactSeparator = "   |   ",
            SectionBorder = ParagraphBorders.BottomOnly with { Color = accent, Width = 1.5 },
            CompanyColor = accent,
            CompanySeparator = "  ·  ",
            SkillTags = true,
        },
    };

    /// <summary>
    /// The name, the headline, and a line of contact details. In a banner design the header
    /// paragraphs are shaded the accent colour, with white runs on top; elsewhere they are plain.
    /// </summary>
    private static void Header(RichDocument document, ResumeDetails details, Look look)
    {
        var band = look.HeaderShading;
        // Only a shaded band indents the header, by 10 on each side, so the text stays off the
        // band's edges.
        var inset = band is null ? 0 : 10;
        var parts = new[] { details.Email, details.Phone, details.Location, details.Website }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim())
            .ToArray();
        var hasHeadline = !string.IsNullOrWhiteSpace(details.Headline);

        // A shaded band breathes above and below the text.
        if (band is not null)
        {
            Spacer();
        }

        if (!string.IsNullOrWhiteSpace(details.Name))
        {
            // Null spacing leaves the Title style's own spacing in place.
            document.Paragraphs.Add(RichParagraph.FromText(details.Name.Trim(), format: At("Title", null, null)));
        }

        if (hasHeadline)
        {
            document.Paragraphs.Add(RichParagraph.FromText(
                details.Headline.Trim(), format: At("Subtitle", null, parts.Length == 0 ? null : 2)));
        }

        if (parts.Length > 0)
        {
            // Without a band, the contact line carries 10 after it. Inside a band it keeps 2,
            // because the closing spacer supplies the room.
            var paragraph = At("Normal", 2, band is null ? 10 : 2) with { Borders = look.ContactBorder };
            document.Paragraphs.Add(RichParagraph.FromText(
                string.Join(look.ContactSeparator, parts),
                new CharacterFormat { FontSize = look.ContactSize, Color = look.ContactColor },
                paragraph));
        }

        if (band is not null)
        {
            Spacer();
        }

        // A header paragraph that exists only to carry the shading above and below the text.
        void Spacer() => document.Paragraphs.Add(RichParagraph.FromText(string.Empty,
            new CharacterFormat { FontSize = 6 },
            At("Normal", 0, 0)));

        // A band insets the text from the margins; the alignment is the design's.
        ParagraphFormat At(string style, double? before, double? after) => new()
        {
            Style = style,
            Alignment = look.HeaderAlignment,
            Shading = band,
            IndentLeft = inset,
            IndentRight = inset,
            SpaceBefore = before,
            SpaceAfter = after,
        };
    }

    private static void Section(RichDocument document, string heading, Look look)
        => document.Paragraphs.Add(RichParagraph.FromText(
            heading,
            format: new ParagraphFormat
            {
                Style = "Heading1",
                Borders = look.SectionBorder,
                Shading = look.SectionShading,
                IndentLeft = look.SectionShading is null ? 0 : 6,
            }));

    /// <summary>Experience, projects and education: blank-line separated entries (title, company, dates, bullets).</summary>
    private static void Entries(RichDocument document, string heading, string text, Look look)
    {
        var entries = Blocks(text).ToList();
        if (entries.Count == 0)
        {
            return;
        }

        Section(document, heading, look);
        foreach (var block in entries)
        {
            // Only the first line of a block carries fields. For "Engineer | Acme | 2019 | 2021",
            // the title is Engineer, the company is Acme, and the dates are "2019 | 2021", with
            // the third and later parts joined back together.
            var parts = block[0].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // If the line holds nothing but bars, no parts survive and the raw line becomes the
            // title.
            var title = parts.Length > 0 ? parts[0] : block[0];
            var company = parts.Length > 1 ? parts[1] : string.Empty;
            var dates = parts.Length > 2 ? string.Join(" | ", parts[2..]) : string.Empty;

            var heading2 = new RichParagraph { Format = new ParagraphFormat { Style = "Heading2" } };
            // An empty format lets the title take all its look from the Heading2 style.
            heading2.Inlines.Add(new TextRun(title, CharacterFormat.Empty));
            if (company.Length > 0)
            {
                // Bold = false undoes the Heading2 bold for the company. A null CompanyColor
                // leaves the heading's colour in place.
                heading2.Inlines.Add(new TextRun(look.CompanySeparator + company,
                    new CharacterFormat { Bold = false, Color = look.CompanyColor }));
            }

            if (look.DatesOnTitleLine && dates.Length > 0)
            {
                // The dates trail the title in small italics.
                heading2.Inlines.Add(new TextRun("   " + dates,
                    new CharacterFormat { Bold = false, Italic = true, Color = look.DateColor, FontSize = 9 }));
            }

            document.Paragraphs.Add(heading2);
            if (!look.DatesOnTitleLine && dates.Length > 0)
            {
                document.Paragraphs.Add(RichParagraph.FromText(
                    dates,
                    new CharacterFormat { Italic = true, Color = look.DateColor, FontSize = Math.Min(10, look.BodySize) },
                    new ParagraphFormat { SpaceAfter = 2 }));
            }

            foreach (var bullet in block.Skip(1))
            {
                document.Paragraphs.Add(RichParagraph.FromText(
                    bullet.TrimStart('-', '•', '*', ' ').Trim(),
                    format: new ParagraphFormat { List = ListKind.Bulleted, SpaceAfter = look.BulletAfter }));
            }
        }
    }

    private static void Skills(RichDocument document, string text, Look look, string accent)
    {
        // Skills may be separated by commas, semicolons or line breaks. Markers are stripped after
        // the split, and entries that were only markers are dropped.
        var skills = text
            .Split([',', '\n', '\r', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(skill => skill.TrimStart('-', '•', '*', ' '))
            .Where(skill => skill.Length > 0)
            .ToArray();
        if (skills.Length == 0)
        {
            return;
        }

        Section(document, "Skills", look);
        if (!look.SkillTags)
        {
            Add(document, string.Join(look.SkillSeparator, skills), "Normal");
            return;
        }

        // Each skill on its own little pill of colour, space-padded to keep the chips apart.
        var paragraph = new RichParagraph { Format = new ParagraphFormat { LineSpacing = 1.5 } };
        // Chips are highlighted in a light tint of the accent, with text in a darker shade of it.
        var chip = new CharacterFormat { Highlight = Tint(accent, 0.86), Color = Shade(accent, 0.25) };
        for (var i = 0; i < skills.Length; i++)
        {
            if (i > 0)
            {
                // The gap between chips is an unhighlighted run, so neighbouring highlights never
                // merge.
                paragraph.Inlines.Add(new TextRun("   ", CharacterFormat.Empty));
            }
            // A single padding space on each side stays inside the highlight.
            paragraph.Inlines.Add(new TextRun(" " + skills[i] + " ", chip));
        }
        document.Paragraphs.Add(paragraph);
    }

    private static void Add(RichDocument document, string text, string style)
    {
        // Blank text adds no paragraph at all.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        document.Paragraphs.Add(RichParagraph.FromText(text, format: new ParagraphFormat { Style = style }));
    }

    /// <summary>The non-empty lines of <paramref name="text"/>, whatever their line endings.</summary>
    private static IEnumerable<string> Lines(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Blank-line separated blocks, each a list of its own lines.</summary>
    private static IEnumerable<string[]> Blocks(string text)
    {
        var current = new List<string>();
        // A line that is empty after trimming ends the current block. Runs of blank lines never
        // produce empty blocks.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                if (current.Count > 0)
                {
                    // ToArray copies the lines before Clear empties the list for reuse. Yielding
                    // the list itself would hand out blocks that are later emptied.
                    yield return current.ToArray();
                }
                current.Clear();
                continue;
            }
            current.Add(line);
        }

        // The last block has no blank line after it, so it is flushed here.
        if (current.Count > 0)
        {
            yield return current.ToArray();
        }
    }

    private static string? NormalizeColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return null;
        }
        // Leading '#' characters are stripped, so the value is always returned with exactly one.
        var value = color.Trim().TrimStart('#');
        // HexNumber accepts no sign or prefix, and six hex digits always fit in an int.
        return value.Length == 6
            && int.TryParse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? "#" + value.ToUpperInvariant()
            : null;
    }

    /// <summary>Mixes a colour towards white: 0 gives the colour itself, 1 gives white.</summary>
    public static string Tint(string color, double amount) => Mix(color, 255, amount);

    /// <summary>Mixes a colour towards black: 0 gives the colour itself, 1 gives black.</summary>
    public static string Shade(string color, double amount) => Mix(color, 0, amount);

    /// <summary>
    /// An unreadable colour is mixed as black. Each channel moves the fraction amount of the way
    /// toward the target. For example, Tint("#336699", 0.5) maps 51→153, 102→178.5→178 (Math.Round
    /// rounds halves to even) and 153→204, giving "#99B2CC".
    /// </summary>
    private static string Mix(string color, int toward, double amount)
    {
        var hex = (NormalizeColor(color) ?? "#000000")[1..];
        var source = Enumerable.Range(0, 3)
            .Select(index => int.Parse(hex.Substring(index * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
        // An amount outside 0 to 1 would push a channel beyond 0–255, and the result would no
        // longer be six hex digits.
        var mixed = source.Select(value => (int)Math.Round(value + (toward - value) * amount)).ToArray();
        return $"#{mixed[0]:X2}{mixed[1]:X2}{mixed[2]:X2}";
    }

    /// <summary>
    /// Everything the builder varies between designs. An immutable record with defaults, so each
    /// design states only what it changes with an object initializer.
    /// </summary>
    private sealed record Look
    {
        /// <summary>
        /// The four required members must be set by every design; everything else falls back to the
        /// defaults below.
        /// </summary>
        public required PageMargins Margins { get; init; }
        public double LineSpacing { get; init; } = 1.08;
        public double BodySize { get; init; } = 10.5;
        public string BodyColor { get; init; } = "#262626";
        public required CharacterFormat Name { get; init; }
        public required CharacterFormat Headline { get; init; }
        public required CharacterFormat Section { get; init; }
        public required CharacterFormat Entry { get; init; }

        public ParagraphAlignment HeaderAlignment { get; init; }
        /// <summary>
        /// A non-null shading is what turns a design's header into a band, with spacers and insets
        /// added in Header.
        /// </summary>
        public string? HeaderShading { get; init; }
        public string ContactColor { get; init; } = Muted;
        public double ContactSize { get; init; } = 9.5;
        public string ContactSeparator { get; init; } = "  ·  ";
        public ParagraphBorders ContactBorder { get; init; }

        public ParagraphBorders SectionBorder { get; init; }
        public string? SectionShading { get; init; }
        public double SectionBefore { get; init; } = 14;
        public double SectionAfter { get; init; } = 5;
        public double EntryBefore { get; init; } = 8;
        public double ParagraphAfter { get; init; } = 6;
        public double BulletAfter { get; init; } = 2;

        public bool DatesOnTitleLine { get; init; }
        public string? CompanyColor { get; init; }
        public string CompanySeparator { get; init; } = ", ";
        public string DateColor { get; init; } = Muted;

        public bool SkillTags { get; init; }
        public string SkillSeparator { get; init; } = "  •  ";
    }
}
