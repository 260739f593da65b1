/*
 * On iOS, starts a native store bridge and then polls it every quarter second for a JSON snapshot.
 * It copies the owned, busy, product-ready, price and status values from that snapshot into
 * properties, and raises Changed only when the snapshot text differs from the last one accepted.
 * Purchase and Restore set Busy locally and raise Changed before calling the native side; a later
 * snapshot then overwrites Busy. CanPlay hands the ownership flag to GameAccess. Off iOS, or when
 * the bridge cannot be bound, processing stops and only Status explains why.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game;

/// Bridges the native StoreKit layer and copies its transaction state into
/// the managed layer.
public partial class FullGameStore : Node
{
    public bool IsIos => OS.GetName() == "iOS";
    public bool Owned { get; private set; }
    public bool Busy { get; private set; }
    public bool ProductReady { get; private set; }
    public string Price { get; private set; } = "";
    public string Status { get; private set; } = "Connecting to the App Store…";
    public bool Available => available;

    /// <summary>
    /// poll counts down the seconds to the next fetch. lastState keeps the last JSON text that
    /// parsed, so repeated snapshots are skipped.
    /// </summary>
    private bool available; private double poll; private string lastState = "";

    [DllImport("SpellStoneStore", EntryPoint = "ss_store_start", CallingConvention = CallingConvention.Cdecl)] private static extern void StartNative();
    [DllImport("SpellStoneStore", EntryPoint = "ss_store_refresh", CallingConvention = CallingConvention.Cdecl)] private static extern void RefreshNative();
    [DllImport("SpellStoneStore", EntryPoint = "ss_store_purchase", CallingConvention = CallingConvention.Cdecl)] private static extern void PurchaseNative();
    [DllImport("SpellStoneStore", EntryPoint = "ss_store_restore", CallingConvention = CallingConvention.Cdecl)] private static extern void RestoreNative();
    [DllImport("SpellStoneStore", EntryPoint = "ss_store_copy_state", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr CopyStateNative();
    [DllImport("SpellStoneStore", EntryPoint = "ss_store_free_state", CallingConvention = CallingConvention.Cdecl)] private static extern void FreeStateNative(IntPtr state);

    public override void _Ready()
    {
        // Always keeps polling running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        if (!IsIos) { Status = "Purchases are only available in the iOS app."; SetProcess(false); return; }
        try
        {
            // The store bridge is resolved from the main executable.
            NativeLibrary.SetDllImportResolver(typeof(FullGameStore).Assembly, (name, assembly, path) => name == "SpellStoneStore" ? NativeLibrary.GetMainProgramHandle() : IntPtr.Zero);
            // The first native call is where a failed binding throws, which the filtered catch
            // below turns into a disabled store.
            StartNative();
            available = true;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or NotSupportedException)
        {
            Status = "Purchases are unavailable in this build. You can still play the first four maps.";
            GD.PushError("StoreKit bridge unavailable: " + error.Message);
            SetProcess(false);
        }
    }

    public override void _Process(double delta)
    {
        poll -= delta;
        if (poll > 0 || !available) return;
        // With a 0.25 s interval at 60 fps, the native state is copied about once every 15 frames.
        poll = .25;
        IntPtr raw = CopyStateNative(); if (raw == IntPtr.Zero) return;
        // The string is copied before the native buffer is released, and finally frees the buffer
        // even if conversion throws.
        string json; try { json = Marshal.PtrToStringUTF8(raw) ?? ""; } finally { FreeStateNative(raw); }
        if (json == lastState) return;
        // lastState only changes after a dictionary parses, so malformed text is parsed again each
        // time it is returned.
        Variant parsed = Json.ParseString(json); if (parsed.VariantType != Variant.Type.Dictionary) return;
        lastState = json; var d = parsed.AsGodotDictionary();
        Owned = d["owned"].AsBool(); Busy = d["busy"].AsBool(); ProductReady = d["productReady"].AsBool();
        Price = d["price"].AsString(); Status = d["status"].AsString(); Changed?.Invoke();
    }

    public event Action Changed;
    /// <summary>
    /// The catalog's level count is passed so GameAccess can judge the level against the full
    /// range.
    /// </summary>
    public bool CanPlay(int level, Mission mission = Mission.Campaign) => GameAccess.CanPlay(IsIos, Owned, level, App.I.Catalog.Levels.Count, mission);
    public void Refresh() { if (available) RefreshNative(); }
    /// <summary>
    /// Busy is set before the native call so listeners can lock their buttons at once; it stays
    /// true until a changed snapshot reports otherwise.
    /// </summary>
    public void Purchase() { if (!available || Busy || !ProductReady || Owned) return; Busy = true; Changed?.Invoke(); PurchaseNative(); }
    public void Restore() { if (!available || Busy) return; Busy = true; Changed?.Invoke(); RestoreNative(); }
}
