using Avalonia;
using Avalonia.Markup.Xaml;

namespace TriEdit.Avalonia;

/// <summary>The TriEdit application: Fluent theme, editor styles and shared resources.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted() => base.OnFrameworkInitializationCompleted();
}
