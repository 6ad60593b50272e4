using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Makes the ribbon builders the templates of the ribbon view-model types.</summary>
    private void ConfigureRibbon()
    {
        // This one provider is shared by every template built below.
        var services = new RootObjectProvider(this);
        RibbonGroupsHost.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildHorizontalItemsPanel());
        RibbonGroupsHost.ItemTemplate = new FuncDataTemplate<RibbonGroupViewModel>((group, _) => BuildRibbonGroup(group));
        // Data templates on the window apply to matching view-model types anywhere beneath it.
        // Each use builds fresh controls.
        DataTemplates.Add(new FuncDataTemplate<RibbonLargeItemViewModel>((_, _) => BuildRibbonLargeButton()));
        DataTemplates.Add(new FuncDataTemplate<RibbonStackItemViewModel>((_, _) => BuildRibbonButtonList()));
        DataTemplates.Add(new FuncDataTemplate<RibbonRowsItemViewModel>((_, _) => (Control)RibbonTemplateBuilders.BuildRowsItem(services)));
        DataTemplates.Add(new FuncDataTemplate<RibbonButtonViewModel>((_, _) => (Control)RibbonTemplateBuilders.BuildMediumButton(services)));
        DataTemplates.Add(new FuncDataTemplate<RibbonStyleGalleryItemViewModel>((_, _) => BuildRibbonStyleBox()));
        DataTemplates.Add(new FuncDataTemplate<RibbonFontFamilyBoxViewModel>((_, _) => BuildRibbonFontFamilyBox()));
        DataTemplates.Add(new FuncDataTemplate<RibbonFontSizeBoxViewModel>((_, _) => BuildRibbonFontSizeBox()));
    }

    /// <summary>Hands the window to the compiled medium-button and row templates.</summary>
    private sealed class RootObjectProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public MainWindow RootObject => window;
        object IRootObjectProvider.RootObject => window;
        object IRootObjectProvider.IntermediateRootObject => window;
        /// <summary>
        /// Only IRootObjectProvider is answered; every other service request gets null.
        /// GetRootObjectProvider depends on this.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private partial class RibbonTemplateBuilders
    {
        /// <summary>The context the compiled templates read their window from.</summary>
        private static RootObjectProvider GetRootObjectProvider(IServiceProvider services) =>
            (RootObjectProvider)services.GetService(typeof(IRootObjectProvider))!;
    }
}
