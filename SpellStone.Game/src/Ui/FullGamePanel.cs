/*
 * Builds the full-game unlock popup as a dark modal that closes from a button, the backdrop or
 * "Not Now", with artwork on the left and sales copy and purchase controls on the right. The Buy
 * and Restore buttons forward to the shared store at App.I.Store. The store reports back through
 * its Changed event, which redraws the button text, enabled states and status line. The handler is
 * attached before the store is asked to refresh, and it is detached when the modal leaves the
 * tree.
 */
using System.Linq;
using Godot;
using SpellStone.Game;

namespace SpellStone.Game.Ui;

public static class FullGamePanel
{
	public static void Show(Node parent)
	{
		FullGameStore store = App.I.Store;
		Modal modal = Modal.Create(parent, null, PanelStyle.Dark, minWidth: 1000, closeButton: true, dismissOnBackdrop: true);

		HBoxContainer row = UiKit.HBox(28, BoxContainer.AlignmentMode.Begin);
		modal.Content.AddChild(row);

		TextureRect art = new()
		{
			Texture = GD.Load<Texture2D>("res://textures/store/full_game.jpg"),
			CustomMinimumSize = new(460, 460),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		row.AddChild(art);

		VBoxContainer copy = UiKit.VBox(14, BoxContainer.AlignmentMode.Center);
		copy.CustomMinimumSize = new Vector2(440, 0);
		row.AddChild(copy);

		copy.AddChild(UiKit.Title("Your adventure\nis just beginning…", 32));
		copy.AddChild(UiKit.Label("Journey beyond the first four maps.\nConquer all 24 maps and 72 missions.\nDiscover eight heroes as you progress.", 25, UiKit.Cream, align: HorizontalAlignment.Center));
		copy.AddChild(UiKit.Label("Campaign · Heroic · Onslaught", 23, UiKit.Gold, align: HorizontalAlignment.Center));
		copy.AddChild(UiKit.Label("One purchase. No subscription.\nFull-game access across every save slot.", 22, UiKit.Cream, align: HorizontalAlignment.Center));

		Label status = UiKit.Label("", 21, UiKit.Cream, align: HorizontalAlignment.Center);
		status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		status.CustomMinimumSize = new Vector2(440, 64);
		copy.AddChild(status);

		Button buy = UiKit.Button("Connecting…", ButtonStyle.Gold, new Vector2(440, 76), () => store.Purchase(), 26);
		copy.AddChild(buy);

		HBoxContainer actions = UiKit.HBox(12, BoxContainer.AlignmentMode.Center);
		Button restore = UiKit.Button("Restore Purchases", ButtonStyle.Ink, new Vector2(214, 56), () => store.Restore(), 22);
		actions.AddChild(restore);
		actions.AddChild(UiKit.Button("Not Now", ButtonStyle.Ink, new Vector2(214, 56), modal.Close, 22));
		copy.AddChild(actions);

		void Refresh()
		{
			// Owned takes priority, then a non-empty price, then a fallback; for example, an
			// unowned product with Price "" reads "Price unavailable".
			buy.Text = store.Owned ? "Full Game Unlocked" : store.Price.Length > 0 ? $"Unlock Full Game · {store.Price}" : "Price unavailable";
			// Buy stays disabled while a request is in flight or the product is not ready, so a
			// second purchase cannot start; Restore needs only an available, idle store.
			buy.Disabled = store.Owned || store.Busy || !store.ProductReady;
			restore.Disabled = store.Busy || !store.Available;
			status.Text = store.Owned ? "Thank you! Continue your adventure from the world map." : store.Status;
		}
		store.Changed += Refresh;
		// Detaching on TreeExiting keeps the long-lived store from calling into buttons and labels
		// freed along with the modal.
		modal.TreeExiting += () => store.Changed -= Refresh;
		// Paints the current state at once, replacing the "Connecting…" placeholder, before
		// store.Refresh runs; any Changed it raises reaches the handler above.
		Refresh();
		store.Refresh();
	}
}
