using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BrasaVia.ViewModels;
using BrasaVia.Views;

namespace BrasaVia
{
    public partial class App : Application
    {
      public override void Initialize()
      {
          // Applies the theme, styles and brushes from App.axaml to this application.
          AvaloniaXamlLoader.Load(this);
      }
    }
}
