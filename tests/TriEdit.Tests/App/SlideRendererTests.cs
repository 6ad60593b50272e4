/*
 * Checks that SlideRenderer draws a title's text. InkIn renders the slide into an off-screen
 * bitmap at the deck's slide size, copies the pixels out, and counts those inside the title's
 * bounds that differ from the top-left pixel. The count is taken once on the empty title
 * placeholder and again after a paragraph is added.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using TriEdit.Avalonia.Presentations;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;

namespace TriEdit.Tests.App;

public class SlideRendererTests
{
    [AvaloniaFact]
    public void Draws_a_slide_title_into_a_bitmap()
    {
        var deck = PresentationDocument.CreateBlank();
        var slide = deck.Slides[0];
        var title = slide.Elements.OfType<SlideTextElement>().First(element => element.Placeholder == PlaceholderKind.CenteredTitle);
        var box = SlideRenderer.Bounds(title);
        var before = InkIn(deck, slide, box);

        title.Paragraphs.Add(RichParagraph.FromText("Quarterly results"));

        // The empty placeholder leaves its box the background colour, so the count is 0. The text
        // must then change more than 500 pixels in it.
        Assert.Equal(0, before);
        Assert.True(InkIn(deck, slide, box) > 500);
    }

    /// <summary>How many pixels inside the box differ from the slide's top-left pixel, its background.</summary>
    private static int InkIn(PresentationDocument deck, Slide slide, Rect box)
    {
        var size = SlideRenderer.SlideSize(deck);
        int width = (int)size.Width, height = (int)size.Height;
        using var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
        using (var context = bitmap.CreateDrawingContext())
            SlideRenderer.Draw(context, deck, slide);

        var pixels = new int[width * height];
        // The array is pinned so its address stays fixed while CopyPixels writes into it. Each
        // pixel fills one int, which is 4 bytes, so the buffer size is the pixel count × 4 and the
        // stride is width × 4.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), pixels.Length * 4, width * 4);
        }
        finally
        {
            handle.Free();
        }

        var ink = 0;
        for (var y = (int)box.Top; y < (int)box.Bottom; y++)
            for (var x = (int)box.Left; x < (int)box.Right; x++)
                if (pixels[y * width + x] != pixels[0]) ink++;
        return ink;
    }
}
