using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The launcher reached as the program itself runs it: Main, its window and its private members by
// reflection, against the site stand-in (stubs/portal) started as a process on a client folder.
static class Launcher
{
    /// <summary>
    /// The test output folder, where L2.exe, Portal.exe, signing-key.xml and ca.pfx are read from.
    /// </summary>
    public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Passing true makes a missing assembly or type throw during type initialisation, so every
    /// test fails at once instead of on a null later.
    /// </summary>
    public static readonly Type Program = Type.GetType("IxreRo, Torririo", true);
    /// <summary>
    /// One flag set that reaches public and private, static and instance members on both IxreRo and
    /// its controls.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public static readonly string PublisherKey;

    static Launcher()
    {
        Environment.SetEnvironmentVariable("TORRIRIO_FEED", "https://localhost:18443/launcher/");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Temporary()).FullName);
        PublisherKey = (string)Program.GetField("Modulus", Any).GetValue(null);
    }

    public static string Temporary()
    {
        // The "N" format gives 32 hex digits without dashes, so each call names a new folder;
        // nothing is created here.
        return Path.Combine(Path.GetTempPath(), "torririo-" + Guid.NewGuid().ToString("N"));
    }

    // Only a test puts the stand-in's key in; with another key the signature is refused.
    public static void UseKey(string modulus)
    {
        // Modulus is static, so the new value stays for every later test until the next UseKey.
        Program.GetField("Modulus", Any).SetValue(null, modulus);
    }

    public static string StandInKey()
    {
        string xml = File.ReadAllText(Path.Combine(Here, "signing-key.xml"));
        byte[] modulus = Convert.FromBase64String(Regex.Match(xml, "<Modulus>(.*?)</Modulus>").Groups[1].Value);
        return BitConverter.ToString(modulus).Replace("-", "");
    }

    public static object Call(string method, object target, params object[] args)
    {
        // A null target calls a static method on IxreRo; otherwise the method is looked up on the
        // target's runtime type. Unwrapping TargetInvocationException lets the test see the
        // program's own exception, though its original stack trace is lost.
        try { return (target == null ? Program : target.GetType()).GetMethod(method, Any).Invoke(target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    public static T Get<T>(object target, string field)
    {
        // GetType().GetField does not find private fields declared on a base class, and a field of
        // another type throws InvalidCastException.
        return (T)target.GetType().GetField(field, Any).GetValue(target);
    }

    /// <summary>
    /// Polls every 100 ms and returns as soon as the condition holds. An exception thrown by the
    /// condition ends the wait at once.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 60, [CallerLineNumber] int line = 0)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting at line " + line);
            Thread.Sleep(100);
        }
    }

    // A tunnel closed first by the launcher leaves its ports in TIME_WAIT, and it binds them exclusively.
    public static void WaitForTunnelPorts()
    {
        WaitUntil(() => new[] { 2106, 7777 }.All(port =>
        {
            TcpListener probe = new TcpListener(IPAddress.Parse("127.0.0.42"), port) { ExclusiveAddressUse = true };
            try { probe.Start(); }
            catch (SocketException) { return false; }
            probe.Stop();
            return true;
        }), 120);
    }

    public static void Write(string path, string text)
    {
        // Creates the parent folders first, so tests can write deep paths in a folder that does
        // not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
}

// The site stand-in on 127.0.0.1:18443 (and the game server on 22106/27777) publishing Published.
sealed class Site : IDisposable
{
    /// <summary>
    /// A new root for each Site; the client folder under it is not created here and starts empty.
    /// </summary>
    public readonly string Root = Launcher.Temporary();
    public string Published { get { return Path.Combine(Root, "published"); } }
    public string Client { get { return Path.Combine(Root, "client"); } }
    public string FeedFile { get { return Path.Combine(Root, "feed.json"); } }
    public string Flags { get { return Path.Combine(Root, "flags.json"); } }
    readonly Process process;

    public Site()
    {
        Launcher.UseKey(Launcher.StandInKey());
        // Three files are published (L2.exe, connect.ini and a 70000-byte giran.unr), which is
        // where checked=3 and the Bytes cases in the tests come from.
        Directory.CreateDirectory(Path.Combine(Published, "system"));
        File.Copy(Path.Combine(Launcher.Here, "L2.exe"), Path.Combine(Published, "system", "L2.exe"));
        Launcher.Write(Path.Combine(Published, "system", "connect.ini"), "[Server]\nAddress=127.0.0.42\n");
        Launcher.Write(Path.Combine(Published, "maps", "giran.unr"), new string('g', 70000));
        // flags.json is not written here, so Portal adds no fields until a test writes it; Portal
        // re-reads both files on every request.
        Launcher.Write(FeedFile, "{\"server\":{\"state\":\"online\",\"players\":42},\"news\":[]}");
        // Port 18443 matches TORRIRIO_FEED. Each path is quoted so folders with spaces stay a
        // single argument.
        process = Process.Start(new ProcessStartInfo(Path.Combine(Launcher.Here, "Portal.exe"),
            "18443 \"" + Published + "\" \"" + FeedFile + "\" \"" + Flags + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // Blocks until Portal has bound all three ports. If Portal dies first, ReadLine gives null
        // and the assertion fails.
        Assert.Equal("ready", process.StandardOutput.ReadLine());
    }

    /// <summary>
    /// Can be called twice: the second call finds the process exited and Root already gone. A test
    /// relies on this when it disposes its Site early.
    /// </summary>
    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}

// The launcher's window as Main creates it. Under Mono a window on a later UI thread never sees its
// awaits finish, so all windows run one after another on one UI thread.
sealed class Window : IDisposable
{
    /// <summary>
    /// Each queued action is one run of Main, and the next run starts only after the previous one
    /// returns.
    /// </summary>
    static readonly BlockingCollection<Action> Windows = new BlockingCollection<Action>();
    public Form Form;
    readonly ManualResetEventSlim closed = new ManualResetEventSlim();

    static Window()
    {
        // Background, so a window left open does not keep the test process alive; STA, as Windows
        // Forms requires.
        Thread thread = new Thread(() => { foreach (Action run in Windows.GetConsumingEnumerable()) run(); });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Window()
    {
        Windows.Add(() =>
        {
            // closed is set even if Main throws, so Dispose does not wait its full 20 seconds on a
            // window that failed.
            try { Launcher.Call("Main", null, new object[] { new string[0] }); }
            finally { closed.Set(); }
        });
        // Main is queued, not called, so the wait must poll until the IxreRo form exists and has a
        // handle.
        Launcher.WaitUntil(() => (Form = Opened(Launcher.Program)) != null && Form.IsHandleCreated);
    }

    public static Form Opened(Type type)
    {
        return Application.OpenForms.Cast<Form>().FirstOrDefault(form => type.IsInstanceOfType(form));
    }

    public T Control<T>(string field) where T : Control
    {
        // Looks the control up by its private field name on the form, not through Controls; touch
        // it only inside Run or Post.
        return Launcher.Get<T>(Form, field);
    }

    public string Text(string field)
    {
        return Run(() => Control<Control>(field).Text);
    }

    public T Run<T>(Func<T> action)
    {
        // Invoke blocks until the UI thread has run the action, so the result is current.
        return (T)Form.Invoke(action);
    }

    public void Post(Action action)
    {
        // BeginInvoke returns at once. It is needed wherever the action opens a modal message box,
        // because Invoke would block the test before Dialog could close the box.
        Form.BeginInvoke(action);
    }

    public void Click(string button)
    {
        // Posted, so a message box opened by the click handler does not block the test.
        Post(() => Control<Button>(button).PerformClick());
    }

    // Waits for the launcher's message box (Mono's MessageBoxForm), closes it and gives its text.
    public string Dialog()
    {
        Form dialog = null;
        // MessageBoxForm is Mono's private nested type, so it is found by name through reflection.
        Launcher.WaitUntil(() => (dialog = Opened(typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic))) != null
            && dialog.IsHandleCreated);
        string text = Launcher.Get<string>(dialog, "msgbox_text");
        // Closed on the dialog's own UI thread by posting.
        dialog.BeginInvoke(new Action(dialog.Close));
        // Waiting for the box to go away stops the next Dialog call from finding the same box.
        Launcher.WaitUntil(() => dialog.IsDisposed || !dialog.Visible);
        return text;
    }

    public void Dispose()
    {
        // A close that gets cancelled never sets closed, and the failure then reports the status
        // line.
        Post(Form.Close);
        if (!closed.Wait(20000)) Assert.Fail("the window did not close: " + Text("status"));
    }
}
