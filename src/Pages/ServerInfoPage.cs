using Patcher.Models;

namespace Patcher.Pages;

/// <summary>
/// Placeholder for server details; the sidebar sends players to the portal instead.
/// </summary>
public sealed class ServerInfoPage : UserControl
{
    public void Initialize(SkinConfig skin, string gameRoot) => Controls.Add(PageHeading.Create(skin, "Server Information"));
}
