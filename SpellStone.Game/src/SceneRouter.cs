/*
 * Keeps an overlay on canvas layer 100 that covers the screen with an iris shader while Go swaps
 * scenes. Go refuses while a transition runs, and refuses battles the store does not allow.
 * Otherwise it starts a threaded load, closes the iris, waits frame by frame for the load to
 * finish and changes scene. It then unpauses, waits two frames, runs the callback and opens the
 * iris. Go is async void, so callers cannot await it and must check Busy instead.
 */
using System;
using System.Threading.Tasks;
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Meta;

namespace SpellStone.Game;

/// Moves between scenes with an iris wipe.  ResourceLoader streaming keeps
/// the load on its own thread; we only begin swapping once the packed scene
/// is ready.
public partial class SceneRouter : CanvasLayer
{
    private ColorRect cover;
    private ShaderMaterial material;
    private bool busy;

    public bool Busy => busy;

    public const string Home = "res://scenes/Home.tscn";
    public const string WorldMap = "res://scenes/WorldMap.tscn";
    public const string Battle = "res://scenes/Battle.tscn";

    public override void _Ready()
    {
        Layer = 100;
        ProcessMode = ProcessModeEnum.Always;
        material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/iris_wipe.gdshader") };
        cover = new ColorRect { Material = material, MouseFilter = Control.MouseFilterEnum.Ignore };
        cover.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(cover);
        // Starting at zero leaves the cover hidden and click-through.
        SetProgress(0);
    }

    private void SetProgress(float p)
    {
        material.SetShaderParameter("progress", p);
        var size = GetViewport().GetVisibleRect().Size;
        // Math.Max guards against a zero height; a 1920×1080 viewport gives about 1.78.
        material.SetShaderParameter("aspect", size.X / Math.Max(1, size.Y));
        cover.Visible = p > .001f;
        // While any cover shows, Stop blocks clicks from reaching the outgoing scene.
        cover.MouseFilter = p > .001f ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
    }

    public async void Go(string scenePath, Action<Node> onLoaded = null)
    {
        // A call made during a transition is dropped, not queued.
        if (busy) return;
        // A direct route into battle checks the same entitlement: the unpaid
        // app cannot load out-of-range levels at all.
        if (scenePath == Battle && !App.I.Store.CanPlay(App.I.PendingLevel, App.I.PendingMission))
        {
            FullGamePanel.Show(GetTree().CurrentScene);
            return;
        }
        busy = true;
        try
        {
            bool requested = ResourceLoader.LoadThreadedRequest(scenePath) == Error.Ok;
            // The load runs while the iris closes, so part of its time is hidden.
            await Animate(0, 1, .45f);
            var status = requested ? ResourceLoader.LoadThreadedGetStatus(scenePath) : ResourceLoader.ThreadLoadStatus.Failed;
            while (status == ResourceLoader.ThreadLoadStatus.InProgress) { await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); status = ResourceLoader.LoadThreadedGetStatus(scenePath); }
            var packed = status == ResourceLoader.ThreadLoadStatus.Loaded ? ResourceLoader.LoadThreadedGet(scenePath) as PackedScene : null;
            if (packed == null || GetTree().ChangeSceneToPacked(packed) != Error.Ok)
            {
                GD.PushError($"Couldn't load {scenePath} ({status})");
                Notice.Show("Something went wrong opening that screen. Please try again.", 6f);
                await Animate(1, 0, .35f);
                return;
            }
            // The previous scene may have left the tree paused; the router itself keeps running
            // because its mode is Always.
            GetTree().Paused = false;
            // The scene swap is deferred, so frames pass before onLoaded reads CurrentScene.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            try { onLoaded?.Invoke(GetTree().CurrentScene); }
            catch (Exception e) { GD.PushError($"After loading {scenePath}: {e}"); }
            await Animate(1, 0, .55f);
        }
        finally { busy = false; }
    }

    private async Task Animate(float from, float to, float seconds)
    {
        var t = CreateTween();
        // Process mode keeps the tween running while the tree is paused.
        t.SetPauseMode(Tween.TweenPauseMode.Process);
        t.TweenMethod(Callable.From<float>(SetProgress), from, to, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(to > from ? Tween.EaseType.In : Tween.EaseType.Out);
        await ToSignal(t, Tween.SignalName.Finished);
    }
}
