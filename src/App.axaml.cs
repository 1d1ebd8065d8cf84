using Avalonia;
using Avalonia.Markup.Xaml;

namespace IaVideoCutty;

public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
}
