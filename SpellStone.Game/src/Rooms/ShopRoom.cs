/*
 * Builds the alchemist screen, which shows every consumable in the catalog as a card with its
 * icon, name, owned count, description and a gem-priced buy button. _Ready lays out the frame, gem
 * counter and a scrolling three-column grid once, then calls Refresh to fill the grid. Each
 * successful purchase saves the profile and calls Refresh again, which rebuilds every card so the
 * counts and button states match the new gem balance.
 */
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Rooms;

/// <summary>Item alchemist: consumable items bought with gems.</summary>
public partial class ShopRoom : RoomPanel
{
	private Label gems;
	private GridContainer grid;

	public override void _Ready()
	{
		BuildFrame("Alchemist");
		Header.AddChild(GemCounter(Profile.Gems, out gems));
		// The gem counter was just appended as the header's last child; this moves it to index 2
		// among the header's children.
		Header.MoveChild(Header.GetChild(Header.GetChildCount() - 1), 2);
		var cover = UiKit.Label("Items are spent only when you win. Failed, restarted or abandoned attempts keep them.", 22);
		cover.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		Body.AddChild(cover);
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		var center = new CenterContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid = new GridContainer { Columns = 3 };
		grid.AddThemeConstantOverride("h_separation", 16);
		grid.AddThemeConstantOverride("v_separation", 16);
		center.AddChild(grid);
		scroll.AddChild(center);
		Body.AddChild(scroll);
		Refresh();
	}

	private void Refresh()
	{
		gems.Text = UiKit.Thousands(Profile.Gems);
		// QueueFree defers deletion, so a click handler can rebuild the grid even though its own
		// button is among the cards being removed.
		foreach (Node child in grid.GetChildren()) child.QueueFree();
		foreach (ConsumableDef item in Catalog.Consumables)
		{
			var card = UiKit.Panel(PanelStyle.Wood);
			card.CustomMinimumSize = new Vector2(360, 0);
			var box = UiKit.VBox(6);
			var head = UiKit.HBox(12);
			head.AddChild(UiKit.Icon(item.Id, 64));
			var text = UiKit.VBox();
			text.AddChild(UiKit.Label(item.Name, 28, UiKit.Gold, UiKit.HeavyFont));
			text.AddChild(UiKit.Label($"Owned: {Progression.Owned(Profile, item.Id)}", 22));
			head.AddChild(text);
			box.AddChild(head);
			var desc = UiKit.Label(item.Description, 20);
			desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			desc.CustomMinimumSize = new Vector2(300, 0);
			desc.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
			box.AddChild(desc);
			// The handler looks the item up again by this id when clicked, rather than using the
			// loop's item object.
			string id = item.Id;
			var buy = UiKit.Button($"{item.Price}", ButtonStyle.Gold, new Vector2(300, 60), () =>
			{
				if (Progression.Buy(Profile, Catalog.Consumable(id)))
				{
					App.Audio.Play("gem");
					App.SaveProfile();
					Refresh();
				}
				else App.Audio.Play("error");
			});
			var gem = UiKit.Icon("gem", 36);
			gem.Position = new Vector2(80, 12);
			buy.AddChild(gem);
			// This is only re-evaluated when Refresh rebuilds the cards, such as after a purchase.
			buy.Disabled = !Progression.CanBuy(Profile, item);
			box.AddChild(buy);
			card.AddChild(box);
			grid.AddChild(card);
		}
	}
}
