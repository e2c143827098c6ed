// Stand-in for the game client (a host program that is not rebuilt here): one window showing how
// the launcher started it and the launch token it left in the game folder.
namespace GameClient;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var folder = Environment.CurrentDirectory;
        var tokenPath = Path.Combine(folder, "launch-token.json");
        var token = File.Exists(tokenPath)
            ? string.Join(Environment.NewLine, File.ReadAllLines(tokenPath))
            : "(no launch-token.json in this folder)";

        var text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 10f),
            Text = "Arguments: " + string.Join(" ", args) + Environment.NewLine +
                   "Working folder: " + folder + Environment.NewLine + Environment.NewLine +
                   "launch-token.json:" + Environment.NewLine + token,
        };
        var form = new Form { Text = "Game client (stand-in)", ClientSize = new Size(640, 320) };
        form.Controls.Add(text);
        Application.Run(form);
    }
}
