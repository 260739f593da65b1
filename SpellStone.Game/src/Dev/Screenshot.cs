/*
 * Saves viewport screenshots as PNG files after a delay, either once or as a numbered series, then
 * shuts the app down. Both methods are async void, so callers start them and do not wait for them.
 */
using Godot;
namespace SpellStone.Game.Dev;
public static class Screenshot{
 public static async void CaptureAfter(Node node,float seconds){
  var tree=node.GetTree();
  await node.ToSignal(tree.CreateTimer(seconds),SceneTreeTimer.SignalName.Timeout);
  // Waiting for the frame to finish drawing makes the texture hold a complete frame.
  await node.ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
  var image=node.GetViewport().GetTexture().GetImage();
  var path=App.I.Dev.ShotOut;
  string dir=path.GetBaseDir();
  // A path with no folder part skips folder creation.
  if(!string.IsNullOrEmpty(dir))DirAccess.MakeDirRecursiveAbsolute(dir);
  var error=image.SavePng(path);
  GD.Print($"screenshot {image.GetWidth()}x{image.GetHeight()} → {path} ({error})");
  App.I.ShutDown();
 }
 public static async void CaptureSequence(Node node,float delay,int count,float interval){
  var tree=node.GetTree();
  await node.ToSignal(tree.CreateTimer(delay),SceneTreeTimer.SignalName.Timeout);
  var path=App.I.Dev.ShotOut;
  var dir=path.GetBaseDir();
  if(!string.IsNullOrEmpty(dir))DirAccess.MakeDirRecursiveAbsolute(dir);
  for(int i=0;i<count;i++){
   await node.ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
   var image=node.GetViewport().GetTexture().GetImage();
   // The extension is replaced by a two-digit counter, so "shots/a.png" becomes "shots/a_00.png",
   // "shots/a_01.png" and so on.
   string shotPath=$"{path.GetBaseName()}_{i:00}.png";
   image.SavePng(shotPath);
   await node.ToSignal(tree.CreateTimer(interval),SceneTreeTimer.SignalName.Timeout);
  }
  GD.Print($"screenshot sequence {count} → {path.GetBaseName()}_NN.png");
  App.I.ShutDown();
 }
}
