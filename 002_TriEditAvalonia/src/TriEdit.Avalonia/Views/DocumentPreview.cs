using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Lays a rich document out as a page-sized visual card.
///
/// The layout is a stack of paragraphs: each becomes a text block
/// that wraps in its column. Runs keep their font face, size, weight,
/// style, colours and highlighting; lists get a bullet or number
/// marker. Adjacent bordered or shaded paragraphs with the same frame
/// render as one framed region.
/// </summary>
internal static class DocumentPreview
{
	/// <summary>
	/// Page width in points (A4 portrait).
	/// </summary>
	public const double PageWidthPoints = 595.3;

	public const double PageHeightPoints = 841.9;

	public static double PageWidth => Px(PageWidthPoints);

	public static Border Build(RichDocument document)
	{
		var theme = DocumentThemes.Find(document.ThemeName);
		var overrides = document.StyleOverrides;
		var stack = new StackPanel();
		var paragraphs = document.Paragraphs;
		// The loop has no step. Each pass moves index past one paragraph or one whole framed
		// group.
		for (var index = 0; index < paragraphs.Count;)
		{
			var format = paragraphs[index].Format;
			var framed = format.Shading is not null || format.Borders?.Any == true;
			var end = index + 1;
			// Grows the group until the first paragraph whose frame or indents differ. Unframed
			// paragraphs never group.
			while (framed && end < paragraphs.Count && SameBox(format, paragraphs[end].Format))
				end++;
			if (framed)
			{
				// Adjacent paragraphs with the same frame share a
				// single box rather than one frame each.
				var group = new StackPanel();
				for (var item = index; item < end; item++)
					group.Children.Add(ParagraphView(document, paragraphs[item], theme, overrides,
						item == index, item == end - 1));
				var border = format.Borders;
				// Any border is at least one pixel wide, so a very thin border still shows.
				var width = border is null ? 0 : Math.Max(1, Px(border.Width));
				var box = new Border
				{
					Background = format.Shading is null ? null : Brush(format.Shading),
					BorderBrush = border is null ? null : Brush(border.Color),
					BorderThickness = border is null
						? default
						: new Thickness(
							border.Left ? width : 0, border.Top ? width : 0,
							border.Right ? width : 0, border.Bottom ? width : 0),
					Margin = new Thickness(
						Math.Max(0, Px(format.IndentLeft) - 4),
						Px(ParagraphStyles.SpaceBefore(paragraphs[index].Format, overrides)),
						Math.Max(0, Px(format.IndentRight) - 4),
						Px(ParagraphStyles.SpaceAfter(paragraphs[end - 1].Format, overrides))),
					Padding = new Thickness(4, 1),
					Child = group
				};
				stack.Children.Add(box);
				index = end;
				continue;
			}
			stack.Children.Add(ParagraphView(document, paragraphs[index], theme, overrides, true, true));
			index++;
		}
		var margins = document.Page.Margins;
		// MinHeight keeps a short document a full page tall. A longer one grows past it.
		return new Border
		{
			Width = PageWidth,
			MinHeight = Px(PageHeightPoints),
			Background = document.Page.PageColor is null ? Brushes.White : Brush(document.Page.PageColor),
			Padding = new Thickness(Px(margins.Left), Px(margins.Top), Px(margins.Right), Px(margins.Bottom)),
			BoxShadow = BoxShadows.Parse("0 2 10 0 #40000000"),
			Child = stack
		};
	}

	private static Control ParagraphView(
		RichDocument document,
		RichParagraph paragraph,
		DocumentTheme theme,
		IReadOnlyDictionary<string, StyleDefinition> overrides,
		bool first,
		bool last)
	{
		var format = paragraph.Format;
		var baseFormat = ParagraphStyles.BaseFormat(format.Style, theme, overrides);
		var content = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = format.Alignment switch
			{
				ParagraphAlignment.Center => TextAlignment.Center,
				ParagraphAlignment.Right => TextAlignment.Right,
				ParagraphAlignment.Justify => TextAlignment.Justify,
				_ => TextAlignment.Left
			},
			FlowDirection = format.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
		};
		// Line height follows the largest run, never below the base size. It is taken before small
		// caps shrink the text.
		var lineHeight = baseFormat.FontSize ?? DocumentUnits.DefaultFontSize;
		foreach (var run in paragraph.Inlines.OfType<TextRun>())
		{
			var rich = baseFormat.Merge(run.Format);
			var size = rich.FontSize ?? DocumentUnits.DefaultFontSize;
			lineHeight = Math.Max(lineHeight, size);
			var text = run.Text;
			if (rich.AllCaps == true || rich.SmallCaps == true)
				text = text.ToUpperInvariant();
			// Small caps are drawn as capitals at 85% size, e.g. 12pt becomes 10.2pt.
			if (rich.SmallCaps == true)
				size *= 0.85;
			var element = new Run(text)
			{
				FontFamily = new FontFamily(rich.FontFamily ?? "Calibri"),
				FontSize = Px(size),
				FontWeight = rich.Bold == true ? FontWeight.Bold : FontWeight.Normal,
				FontStyle = rich.Italic == true ? FontStyle.Italic : FontStyle.Normal,
				Foreground = Brush(rich.Color ?? "#000000"),
				Background = rich.Highlight is null ? null : Brush(rich.Highlight)
			};
			// If both are set, only the underline is drawn.
			if (rich.Underline == true)
				element.TextDecorations = global::Avalonia.Media.TextDecorations.Underline;
			else if (rich.Strikethrough == true)
				element.TextDecorations = global::Avalonia.Media.TextDecorations.Strikethrough;
			content.Inlines.Add(element);
		}
		// An empty paragraph gets a single space so it still takes one line of height.
		if (content.Inlines.Count == 0)
			content.Inlines.Add(new Run(" ")
			{
				FontSize = Px(lineHeight),
				FontFamily = new FontFamily(baseFormat.FontFamily ?? "Calibri")
			});
		var spacing = format.LineSpacing ?? document.Page.LineSpacing;
		// Spacing is clamped to 0.5–3. For example, 12pt text at spacing 1.5 gives Px(12) × 1.83.
		content.LineHeight = Px(lineHeight) * 1.22 * Math.Clamp(spacing, 0.5, 3d);
		// A framed paragraph sits inside its shared box, so it takes a
		// small inset and leaves the outer spacing to the box.
		var framed = format.Shading is not null || format.Borders?.Any == true;
		var spaceBefore = ParagraphStyles.SpaceBefore(format, overrides);
		var spaceAfter = ParagraphStyles.SpaceAfter(format, overrides);
		// Inside a framed group, the first paragraph drops its top spacing and the last drops its
		// bottom spacing. The box margin supplies them instead.
		var margin = new Thickness(
			framed ? Px(4) : Px(format.IndentLeft),
			framed && first ? 0 : Px(spaceBefore),
			framed ? Px(4) : Px(format.IndentRight),
			framed && last ? 0 : Px(spaceAfter));
		if (format.List == ListKind.None)
		{
			content.Margin = margin;
			return content;
		}
		var marker = new TextBlock
		{
			Text = format.List == ListKind.Bulleted ? "•" : $"{ListNumber(document, paragraph)}.",
			Width = Px(18),
			FontSize = Px(baseFormat.FontSize ?? DocumentUnits.DefaultFontSize),
			Foreground = Brush(baseFormat.Color ?? "#000000"),
			LineHeight = content.LineHeight
		};
		// Each list level steps the row in by one marker width.
		var row = new DockPanel
		{
			Margin = new Thickness(
				margin.Left + Px(18 * format.ListLevel), margin.Top, margin.Right, margin.Bottom)
		};
		DockPanel.SetDock(marker, Dock.Left);
		row.Children.Add(marker);
		row.Children.Add(content);
		return row;
	}

	/// <summary>
	/// Adjacent paragraphs can join one framed box only when their
	/// frame and indents match - two different boxes must not merge.
	/// </summary>
	private static bool SameBox(ParagraphFormat first, ParagraphFormat second) =>
		first.Borders == second.Borders
		&& first.Shading == second.Shading
		&& Math.Abs(first.IndentLeft - second.IndentLeft) < 0.1
		&& Math.Abs(first.IndentRight - second.IndentRight) < 0.1;

	/// <summary>
	/// Counts numbered paragraphs at the same level back to the nearest non-list paragraph or
	/// shallower level. Deeper items and same-level bullets are skipped without stopping the count.
	/// For example, numbered, numbered, a deeper item, then numbered gives 3.
	/// </summary>
	private static int ListNumber(RichDocument document, RichParagraph paragraph)
	{
		var paragraphs = document.Paragraphs;
		var level = paragraph.Format.ListLevel;
		var number = 1;
		for (var i = paragraphs.IndexOf(paragraph) - 1; i >= 0; i--)
		{
			var previous = paragraphs[i].Format;
			if (previous.List == ListKind.None || previous.ListLevel < level)
				break;
			if (previous.ListLevel == level && previous.List == ListKind.Numbered)
				number++;
		}
		return number;
	}

	private static double Px(double points) => DocumentUnits.PointsToPixels(points);

	/// <summary>
	/// A colour that fails to parse falls back to black.
	/// </summary>
	private static IBrush Brush(string color) =>
		global::Avalonia.Media.Color.TryParse(color, out var parsed)
			? new SolidColorBrush(parsed)
			: Brushes.Black;
}
