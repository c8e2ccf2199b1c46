// Does MediaPortal's part: loads the plug-in, opens its window and clicks the control ids
// given on the command line ("3 4": reconnect, then show status).
using System;
using System.IO;
using System.Threading;
using MediaPortal.Dialogs;
using MediaPortal.GUI.Library;
using NetworkDriveReconnector;

class Program
{
    static void Main(string[] args)
    {
        ReconnectorPlugin plugin = new ReconnectorPlugin();
        string buttonText, buttonImage, buttonImageFocus, pictureImage;
        plugin.GetHome(out buttonText, out buttonImage, out buttonImageFocus, out pictureImage);
        Console.WriteLine("{0}: {1} (by {2}), window {3}, home button \"{4}\"",
            plugin.PluginName(), plugin.Description(), plugin.Author(), plugin.GetWindowId(), buttonText);

        GUIGraphicsContext.Skin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skin");
        GUIWindowManager.Add(new GUIDialogOK());
        GUIWindowManager.Add(new GUIDialogText());
        GUIWindowManager.Add(plugin);
        Console.WriteLine("Init: {0}", plugin.Init());
        Thread.Sleep(1000); // the start-up reconnect runs before the user opens the window

        GUIWindowManager.ActivateWindow(plugin.GetWindowId());
        foreach (string controlId in args)
        {
            GUIWindowManager.SendClick(int.Parse(controlId));
        }
    }
}
