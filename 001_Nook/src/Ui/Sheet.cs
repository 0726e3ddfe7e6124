/*
 * Presents a Border hosted inside an owner Window as a window-like surface. Content goes into the
 * frame, while storage, launcher and activation come from the owner. Close calls the remove
 * callback, raises Closed, then completes WhenClosed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Nook.Ui;

public sealed class Sheet
{
    public Window Owner { get; }
    private readonly Border frame;
    private readonly Action remove;
    private readonly TaskCompletionSource done = new();

    public bool IsOpen { get; private set; } = true;
    public event Action? Closed;

    internal Sheet(Window owner, Border frame, Action remove)
    { Owner = owner; this.frame = frame; this.remove = remove; }

    public object? Content
    {
        get => frame.Child;
        // A value that is not a Control clears the frame.
        set => frame.Child = value as Control;
    }

    public IStorageProvider StorageProvider => Owner.StorageProvider;
    public ILauncher Launcher => Owner.Launcher;

    public event EventHandler? Activated
    {
        add => Owner.Activated += value;
        remove => Owner.Activated -= value;
    }
    public event EventHandler<KeyEventArgs>? KeyDown
    {
        add => frame.KeyDown += value;
        remove => frame.KeyDown -= value;
    }

    public Task WhenClosed => done.Task;

    public void Close()
    {
        // Later calls return early, so removal and Closed happen once.
        if (!IsOpen) return;
        IsOpen = false;
        remove();
        Closed?.Invoke();
        done.TrySetResult();
    }

    public static implicit operator Window(Sheet s) => s.Owner;
}
