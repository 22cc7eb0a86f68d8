// Stand-in for the host CAD program that loads the plug-in; the real host is not part of this
// project. It does the host's part only: a main window holding the open job where ActiveJob looks
// for it, and one command that calls PlugInControl as the host does, keeping its settings between
// calls.
using System.Windows.Forms;
using MCPlugIn;

namespace Host;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainWindow(args.Length > 0 ? Path.GetFullPath(args[0]) : null));
    }
}

/// <summary>The open job's document: its .mcd path.</summary>
public class Document
{
    public string? FileName { get; set; }
}

/// <summary>The drawing area of the main window, which holds the document.</summary>
public class DrawArea
{
    public Document DocMng = new Document();
}

public class MainWindow : Form
{
    private readonly DrawArea drawArea = new DrawArea();
    private string[]? settings;     // what GetData() gave back from the last call

    public MainWindow(string? job)
    {
        drawArea.DocMng.FileName = job;
        Text = (job ?? "(no job)") + " - survey CAD host (stand-in)";
        Width = 640; Height = 420;
        var command = new Button { Text = PlugInControl.GetDescription() + " " + PlugInControl.GetVersion(), AutoSize = true, Location = new System.Drawing.Point(12, 12) };
        command.Click += delegate { RunPlugIn(); };
        Controls.Add(command);
    }

    private void RunPlugIn()
    {
        var data = new List<string> { "title", PlugInControl.GetVersion() };
        for (int i = 0; settings != null && i < settings.Length; i++) { data.Add("set" + (i + 1).ToString("00")); data.Add(settings[i]); }
        PlugInControl.Start(data.ToArray());
        PlugInControl.DisplayDialog();
        settings = PlugInControl.GetData();
        foreach (string s in settings) Console.WriteLine(s);
    }
}
