/*
 * Refill variant that leaves a falling block behind on the player's next dash. Collecting it while
 * short on dashes or stamina records it for that player in a static dictionary shared by all
 * instances. The DashBegin hook consumes that entry and spawns a block of the configured tile type
 * and size at the player's position.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.Linja
{
	[CustomEntityAttribute("Linja/SandRefill")]
	public class SandRefill : Refill
	{
		public char tiletype;
		public int sandWidth, sandHeight;

		public static Dictionary<Player, SandRefill> pendingRefills = new Dictionary<Player, SandRefill>();

		public SandRefill(EntityData data, Vector2 offset) : base(data, offset)
		{
			this.tiletype = data.Char("tiletype", '3');
			this.sandWidth = data.Int("sandWidth", 16);
			this.sandHeight = data.Int("sandHeight", 16);
			this.sprite.Color = new Color(204, 128, 0);
		}

		public static void Load()
		{
			On.Celeste.Refill.OnPlayer += OnPlayer;
			On.Celeste.Player.DashBegin += OnDashBegin;
		}

		public static void Unload()
		{
			On.Celeste.Refill.OnPlayer -= OnPlayer;
			On.Celeste.Player.DashBegin -= OnDashBegin;
		}


		private static void OnPlayer(On.Celeste.Refill.orig_OnPlayer orig, Refill refill, Player player)
		{
			// The hook sees every Refill, so only SandRefill instances are recorded; a later sand
			// refill replaces an earlier pending one, and the original pickup always runs.
			if (refill is SandRefill)
			{
				if (player.Dashes < player.MaxDashes || player.Stamina < 20)
				{
					pendingRefills[player] = refill as SandRefill;
				}
			}
			orig(refill, player);
		}

		private static void OnDashBegin(On.Celeste.Player.orig_DashBegin orig, Player player)
		{
			// The block is added after the original dash start has run, and the entry is removed
			// so one pickup yields one block.
			orig(player);
			
			if (pendingRefills == null) {
				pendingRefills = new Dictionary<Player, SandRefill>();
			}
			if (pendingRefills.ContainsKey(player)) {
				SandRefill refill = pendingRefills[player];

				//spawn a falling block
				FallingBlock block = new FallingBlock(player.Position, refill.tiletype, refill.sandWidth, refill.sandHeight, false, false, true);
				player.Scene.Add(block);
				pendingRefills.Remove(player);
			}
		}
	}
}
