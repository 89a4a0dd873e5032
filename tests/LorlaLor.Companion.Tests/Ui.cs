using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LorlaLor.Companion.Tests;

/// <summary>
/// The test run's UI thread, as Main's is in the app: one message loop for the whole run, and the
/// process's first WinForms context, made before any test, so the forms' awaits come back to it
/// (Mono's context posts to the thread that made the first one). Desks and panels run on it.
/// </summary>
internal static class Ui
{
    private static Control _loop = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _loop = new Control();
            _loop.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    /// <summary>Runs the steps on the UI thread and waits for them; what they throw is thrown here.</summary>
    public static void On(Action steps) => On<object?>(() => { steps(); return null; });

    public static T On<T>(Func<T> steps)
    {
        Exception? fault = null;
        var result = (T)_loop.Invoke(new Func<T>(() =>
        {
            try { return steps(); }
            catch (Exception ex) { fault = ex; return default!; }
        }));
        if (fault is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fault).Throw();
        return result;
    }

    /// <summary>On the UI thread: lets its loop run (timers, posted awaits) until done holds or the time is up.</summary>
    public static bool PumpUntil(Func<bool> done, int ms = 15_000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    /// <summary>On the UI thread: the task's result, the loop running while it is awaited.</summary>
    public static T Wait<T>(Task<T> task)
    {
        Assert.True(PumpUntil(() => task.IsCompleted));
        return task.GetAwaiter().GetResult();
    }

    public static void Wait(Task task)
    {
        Assert.True(PumpUntil(() => task.IsCompleted));
        task.GetAwaiter().GetResult();
    }

    /// <summary>Main's desk: a new HudForm, shown as Application.Run shows it, its first-run guide already seen.</summary>
    public static HudForm Desk()
    {
        var placement = HudPlacement.Load();
        placement.GuideSeen = true;
        Directory.CreateDirectory(Path.GetDirectoryName(HudPlacement.FilePath)!);
        File.WriteAllText(HudPlacement.FilePath, System.Text.Json.JsonSerializer.Serialize(placement));
        var hud = new HudForm();
        hud.Show();
        return hud;
    }

    /// <summary>The desk's Exit, and its window gone: its timers and snip hotkey go with it.</summary>
    public static void Exit(HudForm hud)
    {
        hud.ExitApp();
        Assert.True(PumpUntil(() => hud.IsDisposed));
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control => All(root).OfType<T>().FirstOrDefault(match ?? (_ => true));

    /// <summary>What a user's click, key or mouse raises on the control.</summary>
    public static void Raise(Control c, string what, EventArgs e) =>
        typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });

    public static void Click(Control c) => Raise(c, "OnClick", EventArgs.Empty);
}
