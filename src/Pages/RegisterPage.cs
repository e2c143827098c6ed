using Patcher.Models;

namespace Patcher.Pages;

/// <summary>
/// Placeholder for in-launcher registration; the sidebar sends players to the portal instead.
/// </summary>
public sealed class RegisterPage : UserControl
{
    public event Action<string>? StatusRequested;

    public void Initialize(SkinConfig skin) => Controls.Add(PageHeading.Create(skin, "Register"));
}
