namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public class FilesFeaturesView : Avalonia.Controls.UserControl
    {
        public FilesFeaturesView()
        {
            InitializeComponent();
        }
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
