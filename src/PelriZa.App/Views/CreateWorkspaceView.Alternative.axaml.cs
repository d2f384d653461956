using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class CreateWorkspaceView : UserControl
{
}
