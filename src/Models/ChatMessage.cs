/*
 * Role and text of one chat entry, with change notification so the view updates when either
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IaVideoCutty.Models;

public sealed partial class ChatMessage : ObservableObject
{
    [ObservableProperty] private string _role = string.Empty;
    [ObservableProperty] private string _content = string.Empty;
}
