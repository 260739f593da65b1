/*
 * Draws a procedural achievement emblem and builds the badge rows that show it. Badge puts a crest
 * beside the achievement's title, and in full mode also the difficulty. The crest paints itself in
 * _Draw from its current Size and Kind: a laurel, crossed swords, a shield, a star and a crown.
 * The PerfectGuardian kind gets brighter colours, a larger centre star and three extra stars.
 */
using System;
using System.Linq;
using Godot;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Ui;

public partial class AchievementCrest : Control
{
	public AchievementKind Kind { get; set; }
	/// <summary>
	/// Compact mode shrinks the spacing, crest size and title font, and leaves out the difficulty
	/// line. The tooltip carries both title and difficulty, so a compact badge still shows the
	/// difficulty on hover.
	/// </summary>
	public static Control Badge(AchievementKind kind, Difficulty difficulty, bool compact = false)
	{
		var row=UiKit.HBox(compact?6:10);row.MouseFilter=MouseFilterEnum.Ignore;row.TooltipText=$"{Achievements.Title(kind)} · {difficulty}";row.AddChild(new AchievementCrest{Kind=kind,CustomMinimumSize=Vector2.One*(compact?30:48)});
		var text=UiKit.VBox(0);text.MouseFilter=MouseFilterEnum.Ignore;text.AddChild(UiKit.Label(Achievements.Title(kind),compact?17:21,UiKit.Gold,UiKit.HeavyFont,0,null,HorizontalAlignment.Left));
		if(!compact)text.AddChild(UiKit.Label(difficulty.ToString(),16,UiKit.Cream,null,0,null,HorizontalAlignment.Left));row.AddChild(text);return row;
	}

	public AchievementCrest(){MouseFilter=MouseFilterEnum.Ignore;}
	/// <summary>
	/// The drawing is scaled from Size, so a resize must trigger a redraw or the crest keeps its
	/// old scale.
	/// </summary>
	public override void _Ready(){Resized+=QueueRedraw;}
		public override void _Draw()
	{
		// All shapes use a 240-unit design space centred on the control. A 48 px crest gives unit
		// = 48 / 240 = 0.2, so the 108-unit disc is drawn about 21.6 px wide.
		bool perfect=Kind==AchievementKind.PerfectGuardian;float unit=Mathf.Min(Size.X,Size.Y)/240f;
		DrawSetTransform(Size/2,0,Vector2.One*unit);var gold=new Color("#e8b957");var light=new Color(perfect?"#fff0ba":"#ffe1a0");
		DrawCircle(Vector2.Zero,108,new Color(gold,.07f));DrawArc(Vector2.Zero,100,0,Mathf.Tau,96,new Color(gold,.30f),1.5f,true);
		// Each pass draws one half of the laurel. side flips the x sign, so the two halves mirror
		// each other. The ten leaves step from 34° to 151° on a circle of radius 89, and every
		// other leaf is darkened.
		for(int side=-1;side<=1;side+=2)
		{
			var points=new List<Vector2>();
			for(int i=0;i<10;i++)
			{
				float angle=Mathf.DegToRad(34+i*13);
				var p=new Vector2(side*MathF.Sin(angle)*89,MathF.Cos(angle)*89);
				points.Add(p);
				var tip=p+new Vector2(side*17,-14);
				DrawColoredPolygon([p+new Vector2(-5,3),p+new Vector2(side*4,-12),tip,p+new Vector2(side*12,6)],gold.Darkened(i%2==0?0:.15f));
			}
			DrawPolyline(points.ToArray(),gold,2.5f,true);
		}
		// Each sword is a dark 10 px line with a 5 px light blade on top, which leaves a dark
		// outline. The short gold stroke near the lower end is the hilt.
		foreach(int d in new[]{-1,1}){DrawLine(new Vector2(d*69,65),new Vector2(-d*60,-78),new Color("#241b1b"),10,true);DrawLine(new Vector2(d*69,65),new Vector2(-d*60,-78),new Color("#aabac3"),5,true);DrawLine(new Vector2(d*46,58),new Vector2(d*70,38),gold,6,true);}
		var shield=new[]{new Vector2(-57,-56),new Vector2(57,-56),new Vector2(55,26),new Vector2(37,61),new Vector2(0,87),new Vector2(-37,61),new Vector2(-55,26)};
		DrawColoredPolygon(shield,new Color("#261d1b"));DrawPolyline([..shield,shield[0]],gold,8,true);
		var inner=new[]{new Vector2(-46,-46),new Vector2(46,-46),new Vector2(44,22),new Vector2(29,51),new Vector2(0,73),new Vector2(-29,51),new Vector2(-44,22)};
		DrawColoredPolygon(inner,perfect?new Color("#123c43"):new Color("#26374c"));DrawPolyline([..inner,inner[0]],light.Darkened(.18f),1.5f,true);
		// A faint white fill over the left half of the inner shield acts as a highlight.
		DrawColoredPolygon([new Vector2(-44,-44),new Vector2(0,-44),new Vector2(0,72),new Vector2(-29,50),new Vector2(-43,22)],new Color(1,1,1,.06f));
		Star(new Vector2(0,9),perfect?31:27,light,gold);DrawColoredPolygon([new Vector2(0,-10),new Vector2(10,8),new Vector2(0,28),new Vector2(-10,8)],perfect?new Color("#85e7e4"):new Color("#68bcd0"));
		DrawLine(new Vector2(0,-8),new Vector2(0,26),new Color("#e8ffff"),1.5f,true);
		if(perfect)
		{
			Star(new Vector2(-28,-29),9,light,gold);Star(new Vector2(0,-33),10,light,gold);Star(new Vector2(28,-29),9,light,gold);
		}
		var band=new[]{new Vector2(-43,-69),new Vector2(-49,-96),new Vector2(-24,-82),new Vector2(-18,-104),new Vector2(0,-85),new Vector2(18,-104),new Vector2(24,-82),new Vector2(49,-96),new Vector2(43,-69)};
		DrawColoredPolygon(band,gold);DrawPolyline([..band,band[0]],light,2,true);
		DrawLine(new Vector2(-41,-72),new Vector2(41,-72),gold.Darkened(.4f),5,true);DrawColoredPolygon([new Vector2(0,-83),new Vector2(5,-77),new Vector2(0,-71),new Vector2(-5,-77)],perfect?new Color("#85e7e4"):new Color("#68bcd0"));
		// The tick ring is drawn only when the crest is at least 100 px wide. Badge's 30 px and 48
		// px crests never show it.
		if(Size.X>=100)foreach(int i in Enumerable.Range(0,12)){float a=i*Mathf.Tau/12;var p=Vector2.FromAngle(a)*109;DrawLine(p-Vector2.FromAngle(a)*3,p+Vector2.FromAngle(a)*3,new Color(light,.65f),1.5f,true);}
	}
	/// <summary>
	/// The ten points alternate between the full radius and 45% of it, starting straight up at
	/// -π/2, which gives a five-pointed star.
	/// </summary>
	private void Star(Vector2 center,float radius,Color light,Color gold){var points=Enumerable.Range(0,10).Select(i=>center+Vector2.FromAngle(-Mathf.Pi/2+i*Mathf.Pi/5)*radius*(i%2==0?1:.45f)).ToArray();DrawColoredPolygon(points,gold);DrawPolyline([..points,points[0]],light,1.5f,true);}
}
