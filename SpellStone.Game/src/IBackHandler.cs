namespace SpellStone.Game;

/// <summary>
/// A modal or scene that handles Back (Escape, the Android back button) itself; App.Back asks the
/// topmost visible modal first, then the current scene.
/// </summary>
public interface IBackHandler
{
    void Back();
}
