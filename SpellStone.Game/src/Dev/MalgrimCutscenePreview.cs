/*
 * Previews the story interludes one at a time, sorted by the map they follow. Each is shown as a
 * VillainCard with a control panel added on top. Every switch closes the current card, and the
 * callback given to VillainCard.Show then moves index to next and rebuilds the card and panel.
 * Music stays muted and only the SFX bus plays during the preview; when the node leaves the tree,
 * the saved settings are reapplied.
 */
using System;
using System.Linq;
using Godot;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
namespace SpellStone.Game.Dev;
public partial class MalgrimCutscenePreview : Control, IBackHandler{
 VillainCard card;
 OptionButton selector; Label sound, volume;
 int index, next;
 /// <summary>
 /// Set by Switch to ignore further requests until ShowCard runs again for the new card.
 /// </summary>
 bool switching;
 StoryData.Interlude[] scenes=Array.Empty<StoryData.Interlude>();
 double previewVolume=90;
 public override void _Ready(){
  Name="MalgrimCutscenePreview";
  ProcessMode=ProcessModeEnum.Always;
  Theme=UiKit.Theme;
  SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
  scenes=App.I.Story.Interludes.OrderBy(s=>s.After).ToArray();
  // FindIndex returns -1 when no interlude follows the dev level, so the preview falls back to the
  // first scene.
  index=Math.Max(0,Array.FindIndex(scenes,s=>s.After==App.I.Dev.Level));
  App.I.Audio.Silence();
  AudioServer.SetBusMute(AudioServer.GetBusIndex("Music"),true);
  AudioServer.SetBusMute(AudioServer.GetBusIndex("SFX"),false);
  ShowCard();
 }
 void ShowCard(){
  switching=false;
  // By default the following scene plays next, wrapping at the end: with 5 scenes, index 4 gives
  // next 0.
  next=(index+1)%scenes.Length;
  card=VillainCard.Show(this,scenes[index],()=>{index=next;ShowCard();},true);
  var panel=UiKit.Panel(PanelStyle.Dark);
  panel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
  panel.CustomMinimumSize=new Vector2(0,112);panel.OffsetBottom=112;
  card.AddChild(panel);
  panel.Position=new Vector2(0,-112);
  var box=UiKit.VBox(5);panel.AddChild(box);
  var row=UiKit.HBox(10,BoxContainer.AlignmentMode.Center);box.AddChild(row);
  selector=new OptionButton{CustomMinimumSize=new Vector2(360,40)};
  selector.AddThemeFontSizeOverride("font_size",21);
  foreach(string color in new[]{"font_color","font_hover_color","font_pressed_color","font_focus_color"})selector.AddThemeColorOverride(color,UiKit.Cream);
  for(int i=0;i<scenes.Length;i++)selector.AddItem($"{i+1}/{scenes.Length} · Map {scenes[i].After}: {scenes[i].Title}");
  // The panel is rebuilt for every card, so the dropdown is refilled and reselected here each
  // time.
  selector.Selected=index;selector.ItemSelected+=selected=>Switch((int)selected);
  KeyboardFocus.Enable(selector);
  row.AddChild(selector);
  row.AddChild(UiKit.Button("Previous",ButtonStyle.Stone,new Vector2(120,40),()=>Switch(index-1),21));
  row.AddChild(UiKit.Button("Replay",ButtonStyle.Gold,new Vector2(105,40),()=>Switch(index),21));
  row.AddChild(UiKit.Button("Next",ButtonStyle.Stone,new Vector2(95,40),()=>Switch(index+1),21));
  row.AddChild(UiKit.Button("Exit",ButtonStyle.Red,new Vector2(85,40),Back,21));
  var meta=UiKit.HBox(14,BoxContainer.AlignmentMode.Center);box.AddChild(meta);
  sound=UiKit.Label("Starting cue…",20,UiKit.Cream);sound.CustomMinimumSize=new Vector2(470,0);meta.AddChild(sound);
  volume=UiKit.Label("Preview volume 90%",20,UiKit.Cream);meta.AddChild(volume);
  var slider=new HSlider{MinValue=0,MaxValue=100,Step=1,Value=previewVolume,CustomMinimumSize=new Vector2(180,30)};
  slider.ValueChanged+=SetVolume;
  KeyboardFocus.Enable(slider);
  meta.AddChild(slider);
  SetVolume(previewVolume);
 }
 /// <summary>
 /// Values under 0.01% are raised to 0.0001 linear, so 0% gives about -80 dB instead of negative
 /// infinity, and 90 gives about -0.9 dB.
 /// </summary>
 void SetVolume(double value){
  previewVolume=value;
  volume.Text=$"Preview volume {value:0}%";
  // The preview is SFX-only: game music remains muted for the entire session.
  AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("SFX"),Mathf.LinearToDb(Math.Max(.0001f,(float)value/100f)));
 }
 void Switch(int destination){
  if(switching)return;
  // Adding the length lets Previous wrap: with 5 scenes, index 0 gives destination -1, then
  // (−1+5)%5 = 4.
  switching=true;next=(destination+scenes.Length)%scenes.Length;
  card.Close(); // the close handler schedules the requested scene
 }
 public override void _Process(double delta){
  var player=card.GetNodeOrNull<AudioStreamPlayer>("SceneCue");
  var cue=player?.Stream;
  if(cue==null)return;
  // The track label is chosen only from the cue's file name prefix.
  var track=cue.ResourcePath.GetFile().StartsWith("malgrim_biodynamic")?"Biodynamic":"Dark Mystery Intro";
  string time=player.Playing?$"{player.GetPlaybackPosition():0.0}":"Finished";
  sound.Text=$"{track} · {time} / {cue.GetLength():0.0}s · SFX";
 }
 public void Back()=>App.I.ShutDown();
 public override void _ExitTree(){
  // The audio node is checked first because it may already be freed during shutdown.
  if(GodotObject.IsInstanceValid(App.I.Audio))App.I.Audio.Apply(App.I.Settings);
 }
}
