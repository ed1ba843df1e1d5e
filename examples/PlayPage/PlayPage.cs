// Plays the page: starts the tray manager's window as its Main does, then calls the objects that
// the window handed to the page (through the CefSharp stand-in), by name and from a thread of its
// own as the page does, and prints what comes back. Scripts the bridge sends to the page are
// printed by the stand-in as they come.
using System;
using System.Threading;
using System.Windows.Forms;
using CefSharp;

static class PlayPage
{
    static object Call(string name, string method, params object[] args)
    {
        object target = CEF.JsObjects[name];
        object result = target.GetType().GetMethod(method).Invoke(target, args);
        Console.WriteLine("page> " + name + "." + method + "(" + string.Join(", ", args) + ") = " + (result ?? "(nothing)"));
        return result;
    }

    [STAThread]
    static void Main()
    {
        SytaVex.SytaVex app = null;
        var ready = new ManualResetEvent(false);
        new Thread(() =>
        {
            app = new SytaVex.SytaVex();
            ready.Set();
            Application.Run();
        }) { IsBackground = true }.Start();
        ready.WaitOne();

        Call("file", "writer", "[{\"name\":\"Work\",\"type\":\"sftp\"}]");
        Call("file", "reader");
        Call("settings", "setBool", true, "RevealAfterConnect");
        Call("settings", "getBool", "RevealAfterConnect");
        Call("settings", "platform");
        var secret = (string)Call("keychain", "save", "files.example", "ann", "secret", "sftp", "22");
        Call("keychain", "get", "files.example", "ann", "sftp", "22", secret);
        Call("sytavex", "startDrive", "d1", "{\"type\":\"sftp\",\"server\":\"files.example\",\"username\":\"ann\",\"name\":\"Work\",\"port\":\"22\"}", "");
        Thread.Sleep(2000);
        Call("sytavex", "writeLine", "d1", "hello");
        Thread.Sleep(1000);
        Call("sytavex", "ejectDrive", "d1");
        Thread.Sleep(500);
        Console.WriteLine("page> Quit SytaVex");
        app.Invoke((MethodInvoker)delegate { app.OnExit(null, EventArgs.Empty); });
    }
}
