/*
 * Builds the game's shared Godot look: a color palette, fonts and a theme loaded or built lazily
 * on first access and then cached in static fields, and factory methods that return styled panels,
 * labels, buttons, icons and containers, plus small scale tweens. Flat is the base for the rounded
 * boxes; Box and StyleButton layer panel and button presets over it. Button and IconButton combine
 * StyleButton, Touch sizing, a sound on press-down and AddPressJuice. Icon sizing reads natural
 * sizes, tints and scaled textures through App.I.Art.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace SpellStone.Game.Ui;

public enum PanelStyle { Parchment, Wood, Dark, SoftPanel }
/// <summary>
/// Ink has no arm of its own in ButtonColors and takes the default arm.
/// </summary>
public enum ButtonStyle { Gold, Stone, Green, Red, Wood, Ink }

public static class UiKit
{
	public static readonly Color Ink = new("2b1d14");
	public static readonly Color Parchment = new("f3e6c8");
	public static readonly Color ParchmentDark = new("e0cba0");
	public static readonly Color Brown = new("6d4626");
	public static readonly Color Gold = new("f2c14e");
	public static readonly Color GoldDark = new("c98a1a");
	public static readonly Color Cream = new("fff6e0");
	public static readonly Color Red = new("e8434a");
	public static readonly Color Green = new("7ad06a");
	public static readonly Color Blue = new("6fb1e8");
	public static readonly Color Gem = new("5fd8e8");
	public static readonly Color Dim = new("8a7a66");

	/// <summary>
	/// Null until the matching property is first read; the ??= in each property loads once and
	/// later reads return the same Font object.
	/// </summary>
	static Font title, titleBlack;
	public static Font TitleFont => title ??= TitleVariant("res://fonts/CinzelDecorative-Bold.ttf");
	public static Font TitleBlackFont => titleBlack ??= TitleVariant("res://fonts/CinzelDecorative-Black.ttf");
	/// <summary>
	/// Wraps the font file in a FontVariation that sets the OpenType "kern" feature to 0 and adds 2
	/// pixels of extra spacing after each glyph.
	/// </summary>
	private static Font TitleVariant(string path)
	{
		var server = TextServerManager.GetPrimaryInterface();
		var features = new Godot.Collections.Dictionary { [server.NameToTag("kern")] = 0 };
		var variation = new FontVariation { BaseFont = GD.Load<FontFile>(path), OpentypeFeatures = features };
		variation.SetSpacing(TextServer.SpacingType.Glyph, 2);
		return variation;
	}
	static FontFile body, bodyBold;
	public static FontFile BodyFont => body ??= GD.Load<FontFile>("res://fonts/AlegreyaSans-Bold.ttf");
	public static FontFile HeavyFont => bodyBold ??= GD.Load<FontFile>("res://fonts/AlegreyaSans-ExtraBold.ttf");

	static Theme theme;
	public static Theme Theme => theme ??= BuildTheme();
	/// <summary>
	/// Raises a design size to at least 44 points converted through UnitsPerPoint; with
	/// UnitsPerPoint at 2, Touch(72) gives max(72, 88) = 88.
	/// </summary>
	public static float Touch(float designUnits) => MathF.Max(designUnits, 44f * App.I.UnitsPerPoint);

	static Theme BuildTheme()
	{
		var t = new Theme { DefaultFont = BodyFont, DefaultFontSize = 26 };
		t.SetColor("font_color", "Label", Ink);
		t.SetConstant("outline_size", "Label", 0);
		t.SetColor("font_color", "Button", Ink);
		t.SetFontSize("font_size", "Button", 30);
		t.SetFont("font", "Button", HeavyFont);
		// The scroll track is a translucent dark rounded box under the grabber.
		t.SetStylebox("scroll", "VScrollBar", new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.15f), CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 });
		// One grabber box is shared by the normal, highlight and pressed states, so the grabber
		// looks the same while hovered or dragged.
		var grab = new StyleBoxFlat { BgColor = Brown, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 };
		t.SetStylebox("grabber", "VScrollBar", grab);
		t.SetStylebox("grabber_highlight", "VScrollBar", grab);
		t.SetStylebox("grabber_pressed", "VScrollBar", grab);
		// Unstyled PanelContainers get the parchment box, and tooltips get the dark box with cream
		// text.
		t.SetStylebox("panel", "PanelContainer", Box(PanelStyle.Parchment));
		t.SetStylebox("panel", "TooltipPanel", Box(PanelStyle.Dark));
		t.SetColor("font_color", "TooltipLabel", Cream);
		return t;
	}

	/// <summary>
	/// Every side gets borderWidth, and the bottom gets bottomExtra on top of it for a thicker
	/// lower lip; Flat(..., 6, 26, 2) gives a bottom border of 8. shadowSize and shadowOffset are
	/// read only when shadow has a value, and the offset then defaults to (0, 6).
	/// </summary>
	public static StyleBoxFlat Flat(Color bg, Color border, int borderWidth = 0, int radius = 18, int bottomExtra = 0,
		Color? shadow = null, int shadowSize = 0, Vector2? shadowOffset = null)
	{
		var box = new StyleBoxFlat
		{
			BgColor = bg,
			BorderColor = border,
			BorderWidthLeft = borderWidth, BorderWidthRight = borderWidth, BorderWidthTop = borderWidth,
			BorderWidthBottom = borderWidth + bottomExtra,
			CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
			AntiAliasing = true, CornerDetail = 10,
		};
		if (shadow.HasValue)
		{
			box.ShadowColor = shadow.Value;
			box.ShadowSize = shadowSize;
			box.ShadowOffset = shadowOffset ?? new Vector2(0, 6);
		}
		return box;
	}

	public static StyleBox Box(PanelStyle style)
	{
		// SoftPanel and any unlisted value fall to the last arm, a translucent white box with no
		// shadow.
		var box = style switch
		{
			PanelStyle.Parchment => Flat(Parchment, Brown, 6, 26, 2, new Color(0, 0, 0, 0.45f), 18),
			PanelStyle.Wood => Flat(new Color("6e4528"), Ink, 6, 22, 4, new Color(0, 0, 0, 0.5f), 16),
			PanelStyle.Dark => Flat(new Color(0.07f, 0.05f, 0.04f, 0.88f), new Color("c9a24a"), 3, 20, 0, new Color(0, 0, 0, 0.35f), 10),
			_ => Flat(new Color(1, 1, 1, 0.12f), new Color(1, 1, 1, 0.35f), 2, 20)
		};
		// Content margins are set after the switch, so every style pads 26 left and right and 20
		// top and bottom.
		box.ContentMarginLeft = box.ContentMarginRight = 26;
		box.ContentMarginTop = box.ContentMarginBottom = 20;
		return box;
	}

	/// <summary>
	/// Returns background, border and text color; Ink style and any unlisted value fall to the last
	/// arm.
	/// </summary>
	static (Color bg, Color border, Color ink) ButtonColors(ButtonStyle style) => style switch
	{
		ButtonStyle.Gold => (new("f5b942"), new("4a2e10"), Ink),
		ButtonStyle.Stone => (new("c7bfb0"), new("3a332c"), Ink),
		ButtonStyle.Green => (new("6cc25a"), new("1a3414"), Cream),
		ButtonStyle.Red => (new("de5048"), new("3a1010"), Cream),
		ButtonStyle.Wood => (new("8a5a32"), Ink, Cream),
		_ => (new Color(0.12f, 0.09f, 0.07f, 0.92f), new Color("c9a24a"), Cream)
	};

	public static void StyleButton(Button b, ButtonStyle style, int radius = 22, int fontSize = 30)
	{
		var (bg, border, ink) = ButtonColors(style);
		// Each state box has a 5-pixel border, a small shadow and fixed side and bottom margins;
		// only the fill, the extra bottom border and the top margin vary.
		StyleBoxFlat Make(Color c, int bottom, float top)
		{
			var s = Flat(c, border, 5, radius, bottom, new Color(0, 0, 0, 0.35f), 6, new Vector2(0, 4));
			s.ContentMarginTop = top; s.ContentMarginBottom = 8; s.ContentMarginLeft = s.ContentMarginRight = 18;
			return s;
		}
		b.AddThemeStyleboxOverride("normal", Make(bg, 7, 6));
		b.AddThemeStyleboxOverride("hover", Make(bg.Lightened(0.08f), 7, 6));
		// Normal has bottom 5+7=12 and top margin 6, and pressed has 5+2=7 and 11, so both total
		// 18 and the height stays the same while the label drops 5 pixels.
		b.AddThemeStyleboxOverride("pressed", Make(bg.Darkened(0.12f), 2, 11));
		// Darkened slightly, then blended 60% toward a grey.
		b.AddThemeStyleboxOverride("disabled", Make(bg.Darkened(0.05f).Lerp(new Color("7a7066"), 0.6f), 7, 6));
		// An empty focus box draws no focus outline.
		b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		b.AddThemeColorOverride("font_color", ink);
		b.AddThemeColorOverride("font_hover_color", ink);
		b.AddThemeColorOverride("font_pressed_color", ink);
		// All states share the style's text color except disabled, which is 30% darker.
		b.AddThemeColorOverride("font_disabled_color", ink.Darkened(0.3f));
		b.AddThemeFontOverride("font", HeavyFont);
		b.AddThemeFontSizeOverride("font_size", fontSize);
	}

	public static Label Label(string text, int size = 26, Color? color = null, Font font = null,
		int outline = 0, Color? outlineColor = null, HorizontalAlignment align = HorizontalAlignment.Left)
	{
		var l = new Label { Text = text, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center };
		l.AddThemeFontOverride("font", font ?? BodyFont);
		l.AddThemeFontSizeOverride("font_size", size);
		l.AddThemeColorOverride("font_color", color ?? Ink);
		// The outline and its color are set only when outline is positive, and the color then
		// defaults to Ink.
		if (outline > 0)
		{
			l.AddThemeConstantOverride("outline_size", outline);
			l.AddThemeColorOverride("font_outline_color", outlineColor ?? Ink);
		}
		return l;
	}

	public static Label Title(string text, int size = 54, Color? color = null)
	{
		// Outline and shadow grow with size, using integer division: size 54 gives outline max(6,
		// 9) = 9 and shadow offset max(3, 3) = 3, and size 84 gives 14 and 6.
		var l = Label(text, size, color ?? Gold, TitleBlackFont, Math.Max(6, size / 6), Ink, HorizontalAlignment.Center);
		l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.55f));
		l.AddThemeConstantOverride("shadow_offset_x", 0);
		l.AddThemeConstantOverride("shadow_offset_y", Math.Max(3, size / 14));
		return l;
	}

	public static Label HudLabel(string text, int size = 30, Color? color = null)
		=> Label(text, size, color ?? Cream, font: HeavyFont, outline: 8, outlineColor: Ink);

	// ---------- controls ----------

	public static Button Button(string text, ButtonStyle style = ButtonStyle.Gold, Vector2? minSize = null,
		Action onPressed = null, int fontSize = 30, string sound = "click")
	{
		var b = new Button { Text = text };
		StyleButton(b, style, fontSize: fontSize);
		KeyboardFocus.Enable(b);
		var size = minSize ?? new Vector2(200, 72);
		// The width is used as given; only the height is raised to the touch minimum.
		b.CustomMinimumSize = new Vector2(size.X, Touch(size.Y));
		// Sound and handler are wired only when onPressed is given. The sound plays on ButtonDown,
		// at press time, and the handler runs on Pressed.
		if (onPressed != null)
		{
			b.ButtonDown += () => App.I.Audio.Play(sound);
			b.Pressed += onPressed;
		}
		AddPressJuice(b);
		return b;
	}

	public static Button IconButton(string icon, float size = 88, ButtonStyle style = ButtonStyle.Wood,
		Action onPressed = null, string tooltip = null, bool portrait = false, bool framed = false, float iconScale = 1)
	{
		// Touch is applied before the square size is used, so width, height, corner radius (half
		// the size, which makes the buttons round) and the icon placement all use the raised
		// value.
		size = Touch(size);
		var b = new Button { CustomMinimumSize = new Vector2(size, size), TooltipText = tooltip ?? "" };
		StyleButton(b, style, (int)(size / 2), 30);
		// Framed buttons replace every state box with an empty one, so only the art is drawn;
		// StyleButton's color and font overrides remain.
		if (framed)
			foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
				b.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
		KeyboardFocus.Enable(b, size / 2);
		// Framed art fills the button; otherwise it takes 0.8 of the size for portraits or 0.62
		// for icons, then iconScale. An unframed 88 icon gets inner 54.56 at (16.72, 13.72),
		// centered and lifted 3.
		var inner = (framed ? size : size * (portrait ? 0.8f : 0.62f)) * iconScale;
		var tex = portrait ? Portrait(icon, inner) : Icon(icon, inner);
		tex.Position = new Vector2((size - inner) / 2, (size - inner) / 2 - (framed ? 0 : 3));
		// The art ignores the mouse so clicks reach the button beneath it.
		tex.MouseFilter = Control.MouseFilterEnum.Ignore;
		b.AddChild(tex);
		if (framed)
		{
			// Modulate above 1 brightens the art while hovered; MouseExited restores white.
			b.MouseEntered += () => tex.Modulate = new Color(1.12f, 1.12f, 1.12f, 1);
			b.MouseExited += () => tex.Modulate = Colors.White;
		}
		if (onPressed != null)
		{
			b.ButtonDown += () => App.I.Audio.Play("click");
			b.Pressed += onPressed;
		}
		AddPressJuice(b);
		return b;
	}

	public static TextureRect Icon(string name, float size)
	{
		// An "icon_" key is used when the art set has one; otherwise the name is looked up as
		// given.
		var key = App.I.Art.Has("icon_" + name) ? "icon_" + name : name;
		var natural = App.I.Art.Size(key);
		return new TextureRect
		{
			Texture = App.I.Art.Figure(key, Math.Max(1f, App.I.PixelsPerUnit) * size / Math.Max(natural.X, natural.Y)),
			Modulate = App.I.Art.Tint(key),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			TextureFilter = CanvasItem.TextureFilterEnum.Linear,
			CustomMinimumSize = new Vector2(size, size),
			Size = new Vector2(size, size),
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
	}

	/// <summary>
	/// Like <see cref="Icon"/>, but crops the source art to its used (non-transparent) area.
	/// </summary>
	public static TextureRect Portrait(string art, float size)
	{
		var icon = Icon(art, size);
		if (icon.Texture is Texture2D t)
		{
			var image = t.GetImage();
			// Compressed images are decompressed first so GetUsedRect can scan their pixels.
			if (image.IsCompressed()) image.Decompress();
			var used = image.GetUsedRect();
			// A fully transparent image has an empty used area and keeps the uncropped texture;
			// otherwise an AtlasTexture shows only the used region of the original.
			if (used.HasArea()) icon.Texture = new AtlasTexture { Atlas = t, Region = used };
		}
		return icon;
	}

	/// <summary>Full artwork, fitted to a height.</summary>
	public static TextureRect Picture(string art, float height)
	{
		var n = App.I.Art.Size(art);
		// Width follows the artwork's aspect ratio; a 300x200 piece at height 100 becomes 150
		// wide.
		var width = n.X / n.Y * height;
		return new TextureRect
		{
			Texture = App.I.Art.Figure(art, App.I.Art.UiScale * height / n.Y),
			Modulate = App.I.Art.Tint(art),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(width, height),
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
	}

	/// <summary>Skeuomorphic parchment/wood/glass panel.</summary>
	public static PanelContainer Panel(PanelStyle style = PanelStyle.Parchment)
	{
		var p = new PanelContainer();
		// The override is on this instance, so a non-parchment style replaces the theme's default
		// parchment box.
		p.AddThemeStyleboxOverride("panel", Box(style));
		return p;
	}

	public static HBoxContainer HBox(int separation = 12, BoxContainer.AlignmentMode align = BoxContainer.AlignmentMode.Begin)
	{
		var c = new HBoxContainer { Alignment = align, };
		c.AddThemeConstantOverride("separation", separation);
		return c;
	}
	public static VBoxContainer VBox(int separation = 12, BoxContainer.AlignmentMode align = BoxContainer.AlignmentMode.Begin)
	{
		var c = new VBoxContainer { Alignment = align, };
		c.AddThemeConstantOverride("separation", separation);
		return c;
	}

	public static Control Spacer(float w = 0, float h = 0, bool expand = false)
	{
		var c = new Control { CustomMinimumSize = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Ignore };
		// Without expand the spacer holds only its minimum size; with expand it also absorbs spare
		// space along both axes.
		if (expand) c.SizeFlagsHorizontal = c.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		return c;
	}

	/// <summary>
	/// The label is handed back through out so callers can update the text later; the icon is drawn
	/// at 1.35 times the text size.
	/// </summary>
	public static HBoxContainer Counter(string icon, string text, out Label label, int size = 30, Color? color = null)
	{
		var box = HBox(6);
		box.AddChild(Icon(icon, size * 1.35f));
		label = HudLabel(text, size, color);
		box.AddChild(label);
		return box;
	}

	/// <summary>A compact red skull badge reading "Expert".</summary>
	public static PanelContainer ExpertBadge(int size = 22)
	{
		// ShrinkCenter keeps the badge at its own height in a taller row, and the panel and margin
		// ignore the mouse.
		var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		panel.AddThemeStyleboxOverride("panel", Flat(new Color(0.55f, 0.1f, 0.08f), new Color(1f, 0.55f, 0.35f), 2, 14));
		var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		margin.AddThemeConstantOverride("margin_left", 8);
		margin.AddThemeConstantOverride("margin_right", 12);
		var row = HBox(4);
		row.AddChild(Icon("skull", size * 1.35f));
		row.AddChild(HudLabel("Expert", size));
		margin.AddChild(row);
		panel.AddChild(margin);
		return panel;
	}

	public static void AddPressJuice(Control c)
	{
		// Non-button controls are left unchanged. Press-down shrinks to 92% and release returns to
		// full scale.
		if (c is BaseButton b)
		{
			b.ButtonDown += () => Squash(c, 0.92f);
			b.ButtonUp += () => Squash(c, 1f);
		}
	}

	static void Squash(Control c, float scale)
	{
		// Returns early if the control has already been freed.
		if (!GodotObject.IsInstanceValid(c)) return;
		// The pivot is recentered on each call so the scale runs around the current center; the
		// Process pause mode keeps the tween running while the tree is paused.
		c.PivotOffset = c.Size / 2;
		c.CreateTween().SetPauseMode(Tween.TweenPauseMode.Process).TweenProperty(c, "scale", Vector2.One * scale, 0.08)
			.SetTrans(Tween.TransitionType.Quad);
	}

	public static Tween PopIn(CanvasItem node, float delay = 0, float duration = 0.45f)
	{
		// Only Controls get a centered pivot; a Node2D scales around its own origin.
		if (node is Control c) c.PivotOffset = c.Size / 2;
		// Starts at 1% rather than zero, and the Back ease overshoots past full size before
		// settling at 1.
		SetScale(node, Vector2.One * 0.01f);
		var t = node.CreateTween().SetPauseMode(Tween.TweenPauseMode.Process);
		if (delay > 0) t.TweenInterval(delay);
		t.TweenProperty(node, "scale", Vector2.One, duration).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		return t;
	}

	/// <summary>
	/// CanvasItems that are neither Control nor Node2D are left unchanged.
	/// </summary>
	public static void SetScale(CanvasItem node, Vector2 s) { if (node is Control c) c.Scale = s; else if (node is Node2D n) n.Scale = s; }

	public static Tween Pulse(CanvasItem node, float amount = 0.06f, float period = 1.2f)
	{
		if (node is Control c) c.PivotOffset = c.Size / 2;
		// SetLoops() with no count repeats without end; each half of the period is one leg, so the
		// defaults grow to 1.06 over 0.6 s and shrink back over 0.6 s. The returned tween lets the
		// caller stop it.
		var t = node.CreateTween().SetLoops().SetPauseMode(Tween.TweenPauseMode.Process);
		t.TweenProperty(node, "scale", Vector2.One * (1 + amount), period / 2).SetTrans(Tween.TransitionType.Sine);
		t.TweenProperty(node, "scale", Vector2.One, period / 2).SetTrans(Tween.TransitionType.Sine);
		return t;
	}

	public static ColorRect Dimmer(float alpha = 0.6f)
	{
		// The Stop mouse filter catches clicks so they do not reach controls under the dimmer.
		var r = new ColorRect { Color = new Color(0.05f, 0.03f, 0.02f, alpha), MouseFilter = Control.MouseFilterEnum.Stop };
		r.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize, 0);
		return r;
	}

	/// <summary>
	/// The invariant culture keeps comma grouping in every locale, so 1234567 becomes "1,234,567".
	/// </summary>
	public static string Thousands(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
