using Avalonia.Media.Imaging;

namespace TriEdit.Avalonia.Views;

/// <summary>A picture an add-in made: the bitmap shown in its dialog, its PNG, and the size it goes into the document at, in points.</summary>
internal sealed record AddInPicture(Bitmap Image, byte[] Png, double WidthPoints, double HeightPoints);
